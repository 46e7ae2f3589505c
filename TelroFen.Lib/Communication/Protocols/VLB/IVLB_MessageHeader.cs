namespace TelroFen.Lib.Communication.Protocols.VLB;

/// <summary>
/// Represents the header of a VLB message with command, database, and addressing information.
/// </summary>
public interface IVLB_MessageHeader
{
    /// <summary>
    /// Gets or sets the VLB command type for the message, expressed as a byte.
    /// </summary>
    byte CommandType { get; set; }
    
    /// <summary>
    /// Gets or sets the VLB command type as an enumerated value.
    /// </summary>
    VLB_COMMAND CommandTypeEnum { get; set; }
    
    /// <summary>
    /// Gets or sets the communication address for the message, represented as a byte.
    /// </summary>
    byte ComAddress { get; set; }
    
    /// <summary>
    /// Gets or sets the database property attribute, expressed as a byte.
    /// </summary>
    byte DataBaseProperty { get; set; }
    
    /// <summary>
    /// Gets or sets the database property attribute as an enumerated value.
    /// </summary>
    VLB_DB_Property DataBasePropertyEnum { get; set; }

    /// <summary>
    /// Gets or sets the database ID for the requested point, expressed as a ushort.
    /// </summary>
    ushort DataBaseId { get; set; }
    
    /// <summary>
    /// Gets or sets the database ID for the requested point as an enumerated value.
    /// </summary>
    VLB_DB_ID DataBaseIdEnum { get; set; }
}
