using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BrivaLio.Helper
{
    internal class Script
    {
        /// <summary>
        /// Only args[0] is used. It is lowercased and matched against MinedexScriptAttribute names
        /// on public Minedex methods, so those names must be lowercase. The match is invoked as
        /// static with one argument, true. Returns false when args is empty or no method matches.
        /// </summary>
        internal static bool Execute(List<string> args)
        {
            if (args.Count > 0)
            {
                MethodInfo method = typeof(Minedex)
                    .GetMethods()
                    .FirstOrDefault(x =>
                        x.GetCustomAttributes<MinedexScriptAttribute>()
                            .FirstOrDefault(y => y.Name == args[0].ToLower()) != null);
                if (method == null)
                {
                    Logger.Error("no script found for " + args[0]);
                    return false;
                }

                return Convert.ToBoolean(method.Invoke(null, BindingFlags.Static | BindingFlags.Public,
                    null, new object[] { true }, null));
            }
            else
            {
                Logger.Info("no args for execute script");
                return false;
            }
        }
    }
}
