/*
 * Loads standby images either from any file path or from a fixed resource folder. Create reads the
 * list of allowed resource images from a JSON file in that folder, relative to the current
 * directory. LoadFromResource accepts only file names in that list, then goes through
 * LoadFromFile. LoadFromFile returns the raw bytes only after System.Drawing has decoded them as
 * an image.
 */
using CSharpFunctionalExtensions;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Utils;
using System.Text.Json.Serialization;

namespace TelroFen.Lib.Loaders;

/// <summary>
/// One JSON entry in the resource list: a display name and the file name inside the resource
/// folder.
/// </summary>
public record CustomStandbyImageConfig(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("filename")] string Filename
);

public class StandbyImageLoader
{
    private static readonly string RESOURCE_FOLDER = Path.Combine(".", "Resources", "StandbyImages");
    private static readonly string JSON_FILE = Path.Combine(RESOURCE_FOLDER, "CustomStandbyImages.json");
    public const int DEFAULT_WIDTH = 240;
    public const int DEFAULT_HEIGHT = 320;
    private StandbyImageLoader(IList<CustomStandbyImageConfig> images)
        => Images = images;

    public IList<CustomStandbyImageConfig> Images { get; init; }

    public async Task<Result<byte[], TelroFenException>> LoadFromFile(string filename)
    {
        if (!File.Exists(filename))
        {
            return TelroFenExceptions.StandbyImageFromFileNotFound(filename);
        }
        var data = await File.ReadAllBytesAsync(filename);
        var validationResult = ValidateImage(data);
        return validationResult.IsSuccess
            ? (Result<byte[], TelroFenException>)data
            : validationResult.Error;
    }

    public async Task<Result<byte[], TelroFenException>> LoadFromResource(string resourceName)
    {
        // Matching is on Filename, not Name, and is an exact ordinal string comparison.
        if (!Images.Any(i => i.Filename == resourceName))
        {
            return TelroFenExceptions.StandbyImageFromResourceNotFound(resourceName);
        }
        return await LoadFromFile(ResourceFullPath(resourceName));
    }

    /// <summary>
    /// Resolves against the current directory, so the result depends on where the process was
    /// started.
    /// </summary>
    public static string ResourceFullPath(string resourceName)
        => Path.GetFullPath(Path.Combine(RESOURCE_FOLDER, resourceName));

    /// <summary>
    /// Decoding the bytes as an image is the whole check; the image is disposed right away and only
    /// success or failure is kept.
    /// </summary>
    private Result<ResultEmpty, TelroFenException> ValidateImage(byte[] data)
    {
        using var ms = new MemoryStream(data);
        System.Drawing.Image? image = null;
        try
        {
            // zie https://learn.microsoft.com/en-us/dotnet/api/system.drawing.bitmap.`#ctor`?view=netcore-1.0#system-drawing-bitmap-ctor(system-io-stream)
            image = System.Drawing.Image.FromStream(ms);
        }
        catch
        {
            // Any decode exception becomes StandbyImageInvalidFile, so unreadable or non-image
            // data is rejected before the bytes are returned.
            return TelroFenExceptions.StandbyImageInvalidFile();
        }
        image?.Dispose();
        return ResultEmpty.Empty;
    }

    /// <summary>
    /// Reads the list synchronously; a missing or unreadable JSON file throws here instead of
    /// returning a Result.
    /// </summary>
    public static StandbyImageLoader Create()
        => new(File.ReadAllText(JSON_FILE).FromJson<IList<CustomStandbyImageConfig>>());
}
