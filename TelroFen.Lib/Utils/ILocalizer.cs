using Microsoft.Extensions.Localization;

namespace TelroFen.Lib.Utils;

/// <summary>
/// Represents a service that provides localized strings.
/// </summary>
public interface ILocalizer
{
    /// <summary>
    /// Get a localized string.
    /// </summary>
    LocalizedString GetString(string key, params object[] args);
}
