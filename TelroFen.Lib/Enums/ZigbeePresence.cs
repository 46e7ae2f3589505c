/*
 * Zigbee presence: none, external, internal, or unknown, the last being value 3.
 */
namespace TelroFen.Lib.Enums
{
    public enum ZigbeePresence
    {
        ZIGBEE_PRESENCE_NONE,
        ZIGBEE_PRESENCE_EXTERNAL,
        ZIGBEE_PRESENCE_INTERNAL,
        ZIGBEE_PRESENCE_UNKNOWN
    }
}
