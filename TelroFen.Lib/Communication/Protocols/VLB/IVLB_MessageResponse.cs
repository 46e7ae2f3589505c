namespace TelroFen.Lib.Communication.Protocols.VLB;

/// <summary>
/// Represents the response of a VLB message, containing a status indicator.
/// </summary>
public interface IVLB_MessageResponse
{
    /// <summary>
    /// Gets or sets the response status expressed as a byte.
    /// </summary>
    byte Status { get; set; }
    
    /// <summary>
    /// Gets or sets the response status as an enumerated value.
    /// </summary>
    VLB_ErrorCode StatusEnum { get; set; }
}
