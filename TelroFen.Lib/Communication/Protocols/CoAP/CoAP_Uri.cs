/*
 * Names short CoAP resources as string constants; CoAP_Pdu.ToPduData takes a string like these as
 * its uri argument and wraps it in one Uri-Path option.
 */
namespace TelroFen.Lib.Communication.Protocols.CoAP;

/// <summary>
/// CoAP URI constants used for various communications.
/// </summary>
public static class CoAP_Uri
{
    public const string URI_WIFI    = "wifi";
    public const string URI_NETWORK = "network";
    public const string URI_TIME    = "time";
    public const string URI_BACNET  = "bacnet";
    public const string URI_INFO    = "info";
    public const string URI_PING    = "ping";
    public const string URI_SALT    = "salt";
    public const string URI_USER    = "user";
}
