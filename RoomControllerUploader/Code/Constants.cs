namespace RoomControllerUploader.Code.Constants;

/// <summary>
/// Fixed values set in code; unlike UploaderConfiguration, none of them is loaded from settings.
/// </summary>
public static class Configuration
{
    /// <summary>Platforms whose thermostats are programmed from an MTC map (LG devices).</summary>
    public static readonly IReadOnlyList<int> CONFIGURATOR_ALLOWED_PLATFORM = [32];
}
