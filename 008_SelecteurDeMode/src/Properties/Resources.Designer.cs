namespace SelecteurDeMode.Properties
{
    /// <summary>
    /// Accès typé aux chaînes de Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("SelecteurDeMode.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static string SelecteurDeMode_ApplicationName
        {
            get { return ResourceManager.GetString("SelecteurDeMode_ApplicationName"); }
        }

        internal static string SelecteurDeMode_Copyright
        {
            get { return ResourceManager.GetString("SelecteurDeMode_Copyright"); }
        }
    }
}
