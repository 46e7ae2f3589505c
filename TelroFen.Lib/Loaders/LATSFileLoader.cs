/*
 * Reads a JSON file into a LATS object and records the path it came from; returns null when
 * deserialization yields null.
 */
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Loaders.LG;

namespace TelroFen.Lib.Loaders;

public class LATSFileLoader
{
    public static LATS Load(string filePath)
    {
        var jsonContent = File.ReadAllText(filePath);
        var lats = jsonContent.FromJson<LATS>();
        if (lats is null)
        {
            return null;
        }

        lats.FilePath = filePath;
        return lats;
    }
}
