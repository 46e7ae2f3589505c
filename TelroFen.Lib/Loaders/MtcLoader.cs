/*
 * Reads and writes password-protected zip archives holding a LATS file at the root, the CRC files
 * under "CRCs", and MapFile.json with relative paths to both. Save writes the archive through
 * PrivateSave, which stores the map built by GetRelativeMappedMtc. Load reads the map and LATS
 * back, and GetAbsoluteMappedMtc prefixes every relative path with the archive's own path. Those
 * paths point inside the archive, not at real files, so Save first unzips a loaded archive to a
 * temporary folder and rewrites the prefix. GetUploaderContractFromIduModel and UpdateLATS work
 * directly on the archive file. The one password given at construction is used for every read and
 * write.
 */
using CSharpFunctionalExtensions;
using Ionic.Zip;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Loaders.FM8.Models;
using TelroFen.Lib.Loaders.LG;
using TelroFen.Lib.Utils;
using System.Text;

namespace TelroFen.Lib.Loaders;

public class MtcLoader
{
    /// <summary>
    /// Folder inside the archive that holds the CRC files. Saving and lookup both rely on this
    /// name.
    /// </summary>
    public const string CRC_CONFIG_FINAL_DIRECTORY = "CRCs";
    public const string FINAL_FILE_EXT = "mtc";

    private const string MAP_FILE_NAME = "MapFile.json";

    public record MtcDto(
        string LATSFilePath,
        Dictionary<string, string> IDUModelToCRCMapping
    );

    private readonly string _password;
    public MtcLoader(string password)
    {
        _password = password;
    }

    public Result<ResultEmpty, TelroFenException> Save(Mtc mtc, string pathToSave)
    {
        // A path here means the model came from an archive, so its file paths begin with that
        // archive's path.
        var loadedMtcPath = mtc.LoadedMTCMapPath;
        Result<ResultEmpty, TelroFenException> result;
        if (loadedMtcPath != null && !string.IsNullOrEmpty(loadedMtcPath))
        {
            if (!File.Exists(loadedMtcPath))
            {
                return TelroFenExceptions.LoadedMTCFileNotFound(loadedMtcPath);
            }
            // The scope object lives until Save returns, so PrivateSave can still read the
            // unzipped files.
            using var scopeFileResult = FileUtil.TemporaryUnzip(loadedMtcPath, _password);
            var tmpMtc = mtc.ToJsonCopy();
            // Only the copy gets temporary-folder paths, so the caller's in-memory paths are left
            // unchanged.
            tmpMtc.LATS.FilePath = mtc.LATS.FilePath.Replace(loadedMtcPath, scopeFileResult.TempFolderPath);
            tmpMtc.IDUModelToCRCMapping = mtc.IDUModelToCRCMapping.ToDictionary(kv => kv.Key, kv => kv.Value.Replace(loadedMtcPath, scopeFileResult.TempFolderPath));
            result = PrivateSave(tmpMtc, pathToSave);
        }
        else
        {
            result = PrivateSave(mtc, pathToSave);
        }
        if (result.IsSuccess)
        {
            // On success, later CRC lookups read from the newly written archive.
            mtc.LoadedMTCMapPath = pathToSave;
        }
        return result;
    }

    /// <summary>
    /// Replaces the LATS entry, matched by file name at the archive root, with freshly serialised
    /// JSON and rewrites the archive in place. Any failure, not only a missing file, is reported as
    /// FileDoesntExist.
    /// </summary>
    public Result<ResultEmpty, TelroFenException> UpdateLATS(LATS lats, string mtcFilePath)
    {
        try
        {
            using var zipToChange = ZipFile.Read(mtcFilePath);
            zipToChange.Password = _password;
            zipToChange.RemoveEntry(lats.FilePath.GetFileName());
            zipToChange.AddEntry(lats.FilePath.GetFileName(), lats.ToJson(), new UTF8Encoding(false));
            zipToChange.Save();
            return ResultEmpty.Empty;
        }
        catch (Exception)
        {
            return TelroFenExceptions.FileDoesntExist(mtcFilePath);
        }
    }

    private Result<ResultEmpty, TelroFenException> PrivateSave(Mtc mtc, string pathToSave)
    {
        if (!File.Exists(mtc.LATS.FilePath))
        {
            return TelroFenExceptions.FileDoesntExist(mtc.LATS.FilePath);
        }

        using var zip = new ZipFile();
        zip.Password = _password;
        // An empty directory name puts the LATS file at the archive root, where Load looks for it.
        zip.AddFile(mtc.LATS.FilePath, string.Empty);
        // Distinct stores a CRC file shared by several models only once.
        zip.AddFiles(mtc.IDUModelToCRCMapping.Values.Distinct(), CRC_CONFIG_FINAL_DIRECTORY);
        // The stored map holds bare names, so the archive does not depend on where its sources
        // were.
        zip.AddEntry(MAP_FILE_NAME, GetRelativeMappedMtc(mtc).ToJson(), new UTF8Encoding(false));
        if (File.Exists(pathToSave))
        {
            File.Delete(pathToSave);
        }
        zip.Save(pathToSave);

        return ResultEmpty.Empty;
    }

    /// <summary>
    /// Every step that finds no map, no LATS entry or unreadable JSON returns FileFormatError for
    /// the archive path.
    /// </summary>
    public async Task<Result<Mtc, TelroFenException>> Load(String path)
    {
        if (!File.Exists(path))
        {
            return TelroFenExceptions.FileDoesntExist(path);
        }
        // See - https://stackoverflow.com/a/70626578
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        using var zip = ZipFile.Read(path);
        zip.Password = _password;
        var mapFileZip = zip.SingleOrDefault(f => f.FileName == MAP_FILE_NAME);
        if (mapFileZip == null)
        {
            return TelroFenExceptions.FileFormatError(path);
        }
        byte[] mapFileBuffer;
        using (var mapFileStream = mapFileZip.OpenReader())
        {
            mapFileBuffer = await mapFileStream.ReadToEnd();
        }
        var mtcDto = GetValueFromBuffer<MtcDto>(mapFileBuffer);
        if (mtcDto == null)
        {
            return TelroFenExceptions.FileFormatError(path);
        }

        var latsFileZip = zip.SingleOrDefault(f => f.FileName == mtcDto.LATSFilePath.GetFileName());
        if (latsFileZip == null)
        {
            return TelroFenExceptions.FileFormatError(path);
        }
        using (var mapFileStream = latsFileZip.OpenReader())
        {
            // The buffer is reused for the LATS entry; the map data is already deserialised.
            mapFileBuffer = await mapFileStream.ReadToEnd();
        }
        var lats = GetValueFromBuffer<LATS>(mapFileBuffer);
        if (lats == null)
        {
            return TelroFenExceptions.FileFormatError(path);
        }

        return GetAbsoluteMappedMtc(mtcDto, lats, path);
    }

    /// <summary>
    /// Strips any byte-order mark, decodes as UTF-8 and deserialises, giving null when the JSON
    /// yields no value.
    /// </summary>
    private static T? GetValueFromBuffer<T>(byte[] buffer) => System.Text.Encoding.UTF8.GetString(FileUtil.StripBOM(buffer)).FromJson<T>();

    /// <summary>
    /// Reads the map again from the saved archive, not from the in-memory mapping. An unknown model
    /// gives FileFormatError, and a mapped file missing from "CRCs" gives FileDoesntExist.
    /// </summary>
    public async Task<Result<UploaderContractSaveRestore, TelroFenException>> GetUploaderContractFromIduModel(Mtc mtc, string iduModel)
    {
        if (!File.Exists(mtc.LoadedMTCMapPath))
        {
            return TelroFenExceptions.FileDoesntExist(mtc.LoadedMTCMapPath);
        }
        using var zip = ZipFile.Read(mtc.LoadedMTCMapPath);
        zip.Password = _password;
        var mapFileZip = zip.SingleOrDefault(f => f.FileName == MAP_FILE_NAME);
        if (mapFileZip == null)
        {
            return TelroFenExceptions.FileFormatError(MAP_FILE_NAME);
        }
        byte[] mapFileBuffer;
        using (var mapFileStream = mapFileZip.OpenReader())
        {
            mapFileBuffer = await mapFileStream.ReadToEnd();
        }
        var mtcDto = GetValueFromBuffer<MtcDto>(mapFileBuffer);
        if (mtcDto == null)
        {
            return TelroFenExceptions.FileFormatError(MAP_FILE_NAME);
        }
        if (!mtcDto.IDUModelToCRCMapping.TryGetValue(iduModel, out var crcFilePath))
        {
            return TelroFenExceptions.FileFormatError(MAP_FILE_NAME);
        }

        // Uses only the file-name part with "/", so the separator stored in the map does not
        // matter.
        var crcFileZip = zip.SingleOrDefault(f => f.FileName == $"{CRC_CONFIG_FINAL_DIRECTORY}/{crcFilePath.GetFileName()}");
        if (crcFileZip == null)
        {
            return TelroFenExceptions.FileDoesntExist(iduModel);
        }

        // The entry stream stays open until Create has finished with it.
        using var crcFileStream = crcFileZip.OpenReader();
        return await UploaderContractSaveRestore.Create(crcFileStream);
    }

    /// <summary>
    /// For example, a CRC value "C:\cfg\a.crc" becomes "CRCs\a.crc" on Windows, and the LATS path
    /// is reduced to its file name.
    /// </summary>
    private static MtcDto GetRelativeMappedMtc(Mtc crcMap)
        => new(
               LATSFilePath: crcMap.LATS.FilePath.GetFileName(),
               IDUModelToCRCMapping: crcMap.IDUModelToCRCMapping.ToDictionary(lc => lc.Key, lc => Path.Combine(CRC_CONFIG_FINAL_DIRECTORY, lc.Value.GetFileName()))
            );

    private static Mtc GetAbsoluteMappedMtc(MtcDto mtcDto, LATS lats, string contextPath)
    {
        var mtc = new Mtc()
        {
            LoadedMTCMapPath = contextPath,
            LATS = lats
        };
        // With context "D:\x\site.mtc", "CRCs\a.crc" becomes "D:\x\site.mtc\CRCs\a.crc", which
        // Save later maps onto its temporary folder.
        mtc.IDUModelToCRCMapping = mtcDto.IDUModelToCRCMapping.ToDictionary(kv => kv.Key, kv => Path.Combine(contextPath, kv.Value));
        mtc.LATS.FilePath = Path.Combine(contextPath, mtcDto.LATSFilePath);
        return mtc;
    }
}
