#!/usr/bin/env bash
# Starts BrivaLio as the README says (installing Mono, Xvfb and dnsmasq and building first where
# they are missing): the vendor's server stand-in on 127.0.0.1:$PORT (portal folder
# out/portal), a local resolver (dnsmasq on 127.0.0.1:53, answering *.localcheck.example), Xvfb on
# :99 when no DISPLAY is set, and the service under mono-service in the foreground. Each start
# writes a fresh out/install/Config.json pointed at this machine. Ctrl-C or SIGTERM stops the service
# (StopAsService) and then what this script started.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
install=$root/out/install
port=${PORT:-8090}
need=()
command -v mono-service >/dev/null || need+=(mono-complete)
command -v Xvfb >/dev/null || need+=(xvfb)
command -v dnsmasq >/dev/null || need+=(dnsmasq)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
[ -f "$install/BrivaLio.exe" ] || dotnet build "$root/Agent.sln" -nologo -v q
pids=()
stop() {
  [ -n "${service:-}" ] && kill -TERM "$service" 2>/dev/null && wait "$service" || true
  for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
}
trap stop EXIT INT TERM

dotnet "$root/out/server/VendorServer.dll" --port "$port" --portal "$root/out/portal" &
pids+=($!)
if ! pgrep -x dnsmasq >/dev/null; then
  dnsmasq --keep-in-foreground --no-resolv --no-hosts --listen-address=127.0.0.1 --bind-interfaces \
    --address=/localcheck.example/127.0.0.1 &
  pids+=($!)
fi
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1024x768x24 &
  pids+=($!)
  export DISPLAY=:99
fi

# the stand-in keeps its state in memory, so each start begins as a fresh install whose config
# sends nothing off this machine
sed -e "s|\"dnsservers\": \"[^\"]*\"|\"dnsservers\": \"127.0.0.1 ::1\"|" \
    -e "s|\"dnsserverv4\": \"[^\"]*\"|\"dnsserverv4\": \"127.0.0.1\"|" \
    -e "s|\"dnsserverv6\": \"[^\"]*\"|\"dnsserverv6\": \"::1\"|" \
    -e "s|^{|{\n  \"override_api_url\": \"http://127.0.0.1:$port\",|" \
    "$root/BrivaLio/Config.json" > "$install/Config.json"
rm -f "$install/Config.json.backup"
sleep 2

# the service ends with Environment.Exit, which leaves mono-service's lock file behind
lock=$root/out/BrivaLio.lock
if [ -f "$lock" ] && ! kill -0 "$(cat "$lock")" 2>/dev/null; then rm -f "$lock"; fi
cd "$install"
MONO_IOMAP=all mono-service --no-daemon -l:"$lock" -m:BrivaLio BrivaLio.exe &
service=$!
wait "$service"
