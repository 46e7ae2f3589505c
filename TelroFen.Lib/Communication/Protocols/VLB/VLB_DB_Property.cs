/*
 * Byte-sized codes naming which property of a VLB database point a message addresses. The message
 * header carries one of these codes as its DataBaseProperty byte and as DataBasePropertyEnum.
 * Because the underlying type is byte, every value must stay within 0 to 255.
 */
namespace TelroFen.Lib.Communication.Protocols.VLB;

/// <summary>
/// Enum representing VLB database properties for priorities and actions.
/// </summary>
public enum VLB_DB_Property : byte
{
    /// <summary>
    /// Zero is the enum's default value, so an unset property reads as blank.
    /// </summary>
    VLB_DB_PROPERTY_BLANK                              =  0,
    /// <summary>
    /// Sixteen priority slots use values 1 through 16, so each number equals its priority level.
    /// </summary>
    VLB_DB_PROPERTY_BACNET_PRIORITY1                   =  1,
    VLB_DB_PROPERTY_BACNET_PRIORITY2                   =  2,
    VLB_DB_PROPERTY_BACNET_PRIORITY3                   =  3,
    VLB_DB_PROPERTY_BACNET_PRIORITY4                   =  4,
    VLB_DB_PROPERTY_BACNET_PRIORITY5                   =  5,
    VLB_DB_PROPERTY_BACNET_PRIORITY6                   =  6,
    VLB_DB_PROPERTY_BACNET_PRIORITY7                   =  7,
    VLB_DB_PROPERTY_BACNET_PRIORITY8                   =  8,
    VLB_DB_PROPERTY_BACNET_PRIORITY9                   =  9,
    VLB_DB_PROPERTY_BACNET_PRIORITY10                  = 10,
    VLB_DB_PROPERTY_BACNET_PRIORITY11                  = 11,
    VLB_DB_PROPERTY_BACNET_PRIORITY12                  = 12,
    VLB_DB_PROPERTY_BACNET_PRIORITY13                  = 13,
    VLB_DB_PROPERTY_BACNET_PRIORITY14                  = 14,
    VLB_DB_PROPERTY_BACNET_PRIORITY15                  = 15,
    VLB_DB_PROPERTY_BACNET_PRIORITY16                  = 16,
    /// <summary>
    /// Limit and default-value properties form a separate block running from 48 to 52.
    /// </summary>
    VLB_DB_PROPERTY_LOW_LIMIT                        =        48,
    VLB_DB_PROPERTY_HIGH_LIMIT                       =        49,
    VLB_DB_PROPERTY_LOW_LIMIT_ALARM                  =        50,
    VLB_DB_PROPERTY_HIGH_LIMIT_ALARM                 =        51,
    VLB_DB_PROPERTY_DEFAULT_VALUE                    =        52,
    /// <summary>
    /// Status-style properties sit at the top of the range and end at 255, the largest value a byte
    /// can hold.
    /// </summary>
    VLB_DB_PROPERTY_OUT_OF_SERVICE                   =       250,
    VLB_DB_PROPERTY_PV_OUTPUT                        =       251,
    VLB_DB_PROPERTY_OVERRIDE_STATUS                  =       252,
    VLB_DB_PROPERTY_STATUS                           =       253,
    VLB_DB_PROPERTY_APP_PRIORITY                     =       254,
    VLB_DB_PROPERTY_TOP_LEVEL                        =       255
}
