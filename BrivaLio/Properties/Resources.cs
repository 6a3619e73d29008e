namespace BrivaLio.Properties
{
    using System.Drawing;
    using System.Resources;

    /// <summary>
    /// The icons of Resources.resx. Both are blank placeholders.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                // Built on first access without a lock. Concurrent first calls may each build one,
                // and the last assignment wins.
                if (resourceMan == null)
                {
                    // The base name must match the embedded resource name, or the first GetObject
                    // throws MissingManifestResourceException.
                    resourceMan = new ResourceManager("BrivaLio.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static Icon protection_on
        {
            get { return (Icon)ResourceManager.GetObject("protection_on"); }
        }

        internal static Icon protection_off
        {
            get { return (Icon)ResourceManager.GetObject("protection_off"); }
        }
    }
}
