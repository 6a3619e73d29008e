using BrivaLio.Helper;
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace BrivaLio.Tests
{
    /// <summary>TordaRia against the portal of a stand-in, and the service's timed run of it.</summary>
    public class UpdaterTests
    {
        static string Built(string file) => Path.Combine(Harness.Install, file);

        /// <summary>An install folder with the updater and BrivaLio.exe 1.0.0 as the build made them.</summary>
        static string InstallFolder()
        {
            var folder = Harness.NewFolder();
            foreach (var file in new[] { "TordaRia.exe", "TordaRia.exe.config", "BrivaLio.exe" })
            {
                // Each test works on its own copy, so installing an update never changes the build
                // output.
                File.Copy(Built(file), Path.Combine(folder, file));
            }
            return folder;
        }

        /// <summary>An update zip: the setup stand-in, a BrivaLio.exe of that version and a marker file.</summary>
        static void Package(string zip, string version, string marker)
        {
            var content = Harness.NewFolder();
            File.Copy(Built("setup.exe"), Path.Combine(content, "setup.exe"));
            File.WriteAllText(Path.Combine(content, marker), version);
            var name = new AssemblyName("BrivaLio") { Version = new Version(version) };
            // Saving an empty dynamic assembly gives a BrivaLio.exe whose assembly version is the
            // given one, so Installed can tell which package was applied.
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, content);
            assembly.DefineDynamicModule("BrivaLio", "BrivaLio.exe");
            assembly.Save("BrivaLio.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            ZipFile.CreateFromDirectory(content, zip);
        }

        /// <summary>Puts a version on the portal, "" for the release folder or "rc".</summary>
        static void Publish(StandIn server, string folder, string version)
        {
            var dir = Path.Combine(server.Portal, folder);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "version.txt"), version + "\n");
            // The zip name carries the version with dots as underscores, e.g. "1.0.1" gives
            // Minedex_1_0_1.zip.
            Package(Path.Combine(dir, "Minedex_" + version.Replace(".", "_") + ".zip"), version, "marker.txt");
        }

        static string Installed(string folder) =>
            AssemblyName.GetAssemblyName(Path.Combine(folder, "BrivaLio.exe")).Version.ToString(3);

        /// <summary>
        /// The install folder is both the first argument and the working directory, and further
        /// arguments follow it.
        /// </summary>
        static (int, string) TordaRia(string folder, string args) =>
            Harness.Run("mono", $"TordaRia.exe \"{folder}\" {args}", folder);

        [Fact]
        public void ANewerVersionIsInstalledAndThenIgnored()
        {
            using (var server = new StandIn())
            {
                var folder = InstallFolder();
                Publish(server, "", "1.0.1");

                var (code, output) = TordaRia(folder, server.Url);

                Assert.True(code == 0, output);
                Assert.Contains("Check url overrided:" + server.Url + "/download/windows\n", output);
                Assert.Contains("update process finished: 0", output);
                Assert.Equal("1.0.1", Installed(folder));
                Assert.Equal("1.0.1", File.ReadAllText(Path.Combine(folder, "marker.txt")));

                (code, output) = TordaRia(folder, server.Url);

                Assert.Equal(0, code);
                // An equal version is ignored as well, so the second run leaves 1.0.1 in place.
                Assert.Contains("Current version 1.0.1 is newer than 1.0.1, ignoring update package", output);
                // where Windows' sc.exe is missing, starting the service again is logged as an error
                Assert.Contains("Cannot find the specified file", output);
            }
        }

        [Fact]
        public void ReleaseCandidatesInstallAnyVersionThatDiffers()
        {
            using (var server = new StandIn())
            {
                var folder = InstallFolder();
                Publish(server, "rc", "0.9.0");

                var (code, output) = TordaRia(folder, server.Url + " /rc");

                Assert.Equal(0, code);
                Assert.Contains("Check url overrided:" + server.Url + "/download/windows/rc\n", output);
                Assert.Equal("0.9.0", Installed(folder));

                // a version file with Windows line ends names the same version
                File.WriteAllText(Path.Combine(server.Portal, "rc", "version.txt"), "0.9.0\r\n");
                (code, output) = TordaRia(folder, server.Url + " /rc");
                Assert.Contains("Current version 0.9.0 is newer than 0.9.0, ignoring update package", output);

                // Putting back 1.0.0 shows that the failed release check installs nothing.
                File.Copy(Built("BrivaLio.exe"), Path.Combine(folder, "BrivaLio.exe"), true);
                (code, output) = TordaRia(folder, server.Url);
                // without /rc the release folder is asked, and it has no version
                Assert.Contains("The remote server returned an error: (404) Not Found.", output);
                Assert.Equal("1.0.0", Installed(folder));
            }
        }

        [Fact]
        public void AManualUpdateZipIsInstalled()
        {
            using (var server = new StandIn())
            {
                var folder = InstallFolder();
                // A zip left in Temp/Update is installed even though the portal has nothing to
                // offer.
                var zip = Path.Combine(folder, "Temp", "Update", "manual.zip");
                Package(zip, "1.2.0", "manual.txt");

                var (code, output) = TordaRia(folder, server.Url);

                Assert.Contains("The remote server returned an error: (404) Not Found.", output);
                Assert.Equal(0, code);
                Assert.Equal("1.2.0", Installed(folder));
                Assert.True(File.Exists(Path.Combine(folder, "manual.txt")));
                // installed once, not again on the next run
                Assert.False(File.Exists(zip));
            }
        }

        [Fact]
        public void WithoutAnInstallFolderOrBrivaLioItFails()
        {
            var folder = InstallFolder();
            // With no arguments there is no install folder, and the updater exits 1.
            var (code, output) = Harness.Run("mono", "TordaRia.exe", folder);
            Assert.Equal(1, code);
            Assert.Contains("Index was outside the bounds of the array.", output);

            // Without BrivaLio.exe there is no current version, and it exits 1 before reporting
            // one.
            File.Delete(Path.Combine(folder, "BrivaLio.exe"));
            (code, output) = TordaRia(folder, "http://127.0.0.1:9");
            Assert.Equal(1, code);
            Assert.DoesNotContain("Current version is", output);
        }

        [Fact]
        public void TheServiceRunsTheUpdaterAndBacksOffAfterFailures()
        {
            using (var server = new StandIn())
            {
                var minutes = typeof(Minedex).GetField("lastVersionCheckMinutes", BindingFlags.NonPublic | BindingFlags.Static);
                // an older version on the portal: the updater ignores it and exits 0
                Directory.CreateDirectory(server.Portal);
                // A version.txt at the portal root is the release folder, and 0.0.1 is older than
                // the installed 1.0.0.
                File.WriteAllText(Path.Combine(server.Portal, "version.txt"), "0.0.1");
                var conf = Harness.FreshConfig(server.Port);
                conf.UseRCPackage = true;
                Harness.Save(conf);
                minutes.SetValue(null, 240);

                // with use_rc_package the updater asks the rc folder, which is missing: exit 1
                Assert.True(Minedex.CheckUpdate(true));
                // Each failed run adds 60 minutes to the check interval: 240, then 300, then 360.
                Assert.Equal(300, minutes.GetValue(null));
                Assert.True(Minedex.CheckUpdate(true));
                Assert.Equal(360, minutes.GetValue(null));

                conf.UseRCPackage = false;
                Harness.Save(conf);
                Assert.True(Minedex.CheckUpdate(true));
                // A successful run sets the interval back to 60 minutes.
                Assert.Equal(60, minutes.GetValue(null));

                minutes.SetValue(null, 1400);
                // Nothing listens on a free port, so this run fails.
                Harness.Save(Harness.FreshConfig(Harness.FreePort()));
                Assert.True(Minedex.CheckUpdate(true));
                // The interval grows no further than 1440 minutes, so 1400 plus 60 becomes 1440.
                Assert.Equal(1440, minutes.GetValue(null));
            }
        }
    }
}
