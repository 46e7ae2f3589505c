/*
 * Unzips an archive into a new folder under the system temp path and returns a ScopeFolder whose
 * Dispose deletes that folder, so callers wrap the result in a using block. If anything fails
 * after the path is chosen, the folder is removed and the exception rethrown. StripBOM removes a
 * leading UTF-8 byte order mark from a buffer.
 */
using System.Text;
using System.Linq;
using TelroFen.Lib.Extensions;
using System;
using CSharpFunctionalExtensions;
using System.IO;
using Ionic.Zip;

namespace TelroFen.Lib.Utils
{
    public static class FileUtil
    {
        public static ScopeFolder TemporaryUnzip(string zipFilePath, string password = null)
        {
            // A fresh GUID name keeps concurrent extractions from sharing a folder.
            string tempFolderpath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            try
            {
                Directory.CreateDirectory(tempFolderpath);

                using ZipFile zf = ZipFile.Read(zipFilePath);
                if (password is not null)
                {
                    zf.Password = password;
                }

                zf.ExtractAll(tempFolderpath);

                return new ScopeFolder(tempFolderpath);
            }
            catch (Exception)
            {
                // Recursive delete removes partly extracted files; a bare throw then keeps the
                // original stack trace.
                Directory.Delete(tempFolderpath, true);
                throw;
            }
        }

        public static byte[] StripBOM(this byte[] buffer)
        {
            byte[] utfBom = Encoding.UTF8.GetPreamble();

            // The preamble is the three bytes EF BB BF; a buffer shorter than that or starting
            // differently is returned as the same instance.
            if (!utfBom.SequenceEqual(buffer.Take(utfBom.Length)))
            {
                return buffer;
            }
            else
            {
                return buffer.Right(utfBom.Length);
            }
        }
    }
}
