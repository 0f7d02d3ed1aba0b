using System;
using System.IO;

namespace galrador
{
    public static class IxrevikDownloader
    {
        /// <summary>
        /// The folder the installer puts libsx.dll and its dependencies in.
        /// </summary>
        public static string GetInstallDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixrevik", "bin");
        }
    }
}
