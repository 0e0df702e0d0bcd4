using System;

namespace ElreVan
{
    public static class EnvironmentHelper
    {
        /// <summary>
        /// The folder the program runs from, where profile.xml is read.
        /// </summary>
        public static string ElrevanProfilePath()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        }

        /// <summary>
        /// The ElreVan folder under the user's application data: the log and the firmware files.
        /// </summary>
        public static string ElrevanAppDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ElreVan";
        }
    }
}
