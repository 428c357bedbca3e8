namespace caltatra.UwpDevTools
{
    /// <summary>
    /// Describes platform identification
    /// </summary>
    public static class Platform
    {
        /// <summary>
        /// Get <code>true</code>, if <i>this</i> is MMS Computer
        /// </summary>
        public static bool IsMSSComputer
        {
            get
            {
                // This always returns false.
                return false;
            }
        }
    }
}
