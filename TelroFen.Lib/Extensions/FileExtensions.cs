/*
 * Extension form of Path.GetFileName: "C:\logs\a.txt" gives "a.txt".
 */
using System.IO;

namespace TelroFen.Lib.Extensions;

public static class FileExtensions
{
    public static string GetFileName(this string s)
        => Path.GetFileName(s);
}
