namespace TelroFen.Lib.Communication.Protocols.VLB;

/// <summary>
/// Represents the payload of a VLB message.
/// </summary>
public interface IVLB_MessagePayload
{
    /// <summary>
    /// Gets or sets the payload of the VLB message as a byte array.
    /// </summary>
    byte[] Payload { get; set; }
}
