using System;
using System.IO;

namespace TelroFen.Lib.Utils
{
    /// <summary>
    /// Owns a folder path and deletes it with all contents on Dispose; clearing the path afterwards
    /// makes later Dispose calls do nothing, as does a null or empty path.
    /// </summary>
    public class ScopeFolder : IDisposable
    {
        public string TempFolderPath { get; private set; }
        public ScopeFolder(string tempFolder)
        {
            TempFolderPath = tempFolder;
        }

        public void Dispose()
        {
            if (!string.IsNullOrEmpty(TempFolderPath))
            {
                Directory.Delete(TempFolderPath, true);
                TempFolderPath = null;
            }
        }
    }
}
