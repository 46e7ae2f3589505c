/*
 * Builds COM port names: 3 gives "COM3" and "\\.\COM3".
 */
namespace TelroFen.Lib.Extensions;

public static class PortExtensions
{
    /// <summary>
    /// The \\.\ device path is the form Windows needs to open ports above COM9.
    /// </summary>
    public static string ToFilenamePort(this int port) => "\\\\.\\" + port.ToSimplePort();
    public static string ToSimplePort(this int port) => $"COM{port}";
}
