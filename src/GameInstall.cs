using System;
using System.IO;

namespace Launcher
{
    public static class GameInstall
    {
        /// <summary>
        /// The game folder this launcher sits in: the parent of the launcher's own folder when it
        /// holds a valid WAR.exe, else null.
        /// </summary>
        public static string GameRootFromLauncher()
        {
            string own = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            string parent = Path.GetDirectoryName(own);
            if (string.IsNullOrEmpty(parent) || !GameBootstrap.IsValidWarExe(Path.Combine(parent, "WAR.exe")))
                return null;
            return parent;
        }
    }
}
