using System;

namespace BrivaLio.Helper
{
    /// <summary>
    /// Names a public static Minedex method that Script.Execute runs; one method may carry several
    /// names.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class MinedexScriptAttribute : Attribute
    {
        /// <summary>
        /// Each attribute adds another name for the same method.
        /// </summary>
        public string Name { get; set; }
    }
}
