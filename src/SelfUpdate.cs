using System.IO;

namespace Launcher
{
    public static class SelfUpdate
    {
        /// <summary>Clears the read-only attribute; false, never an exception, when the file is missing or it can't.</summary>
        public static bool TryClearReadOnly(string path)
        {
            try
            {
                FileAttributes a = File.GetAttributes(path);
                if ((a & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(path, a & ~FileAttributes.ReadOnly);
                return true;
            }
            catch { return false; }
        }
    }
}
