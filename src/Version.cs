namespace caltatra.UwpDevTools
{
    /// <summary>
    /// Provides a Static Version information centralizer.
    /// </summary>
    public static class Version
    {
        /// <summary>
        /// Current DevTools Version
        /// </summary>
        private const string DEVTOOLSVERSION = "1.5.1";

        /// <summary>
        /// Returns DevTools Version-String
        /// </summary>
        public static string GetDevToolsVersion
        {
            get
            {
                // This value appears in the trace file header.
                return DEVTOOLSVERSION;
            }
        }
    }
}
