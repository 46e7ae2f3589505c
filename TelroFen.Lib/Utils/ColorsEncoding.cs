namespace TelroFen.Lib.Utils;

/// <summary>
/// ENCODING_565 is zero, so it is the default encoding value.
/// </summary>
public enum ColorsEncoding
{
    /// <summary>
    /// 565 colors encoding
    /// </summary>
    ENCODING_565,

    /// <summary>
    /// 888 colors encoding colors
    /// </summary>
    ENCODING_888
}
