using Microsoft.Extensions.Localization;
using TelroFen.Lib.Configuration;
using TelroFen.Lib.Utils;
using TelroFen.Resources;

namespace RoomControllerUploader.Code;

/// <summary>
///     UI texts from <see cref="UploaderStrings"/> in the current UI culture; a missing or empty key comes back as the key,
///     and so does every key while the debug menu shows resource keys.
/// </summary>
public class Localizer(IStringLocalizer<UploaderStrings> strings, UploaderConfiguration configuration) : ILocalizer
{
    public LocalizedString GetString(string key, params object[] args)
    {
        if (string.IsNullOrEmpty(key) || configuration.Debug.DisplayResourceKeys)
        {
            // A null key comes back as empty text, flagged as not found.
            return new LocalizedString(key ?? string.Empty, key ?? string.Empty, true);
        }

        var text = strings[key];
        // Arguments are formatted only into a text that was found. A missing key comes back
        // unformatted, so its braces never reach string.Format.
        return new LocalizedString(key, args.Length == 0 || text.ResourceNotFound ? text.Value : string.Format(text.Value, args), text.ResourceNotFound);
    }
}
