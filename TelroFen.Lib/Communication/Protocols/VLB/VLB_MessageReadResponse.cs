/*
 * Full message whose status code is kept apart from the remaining payload bytes.
 */
namespace TelroFen.Lib.Communication.Protocols.VLB;

public class VLB_MessageReadResponse: VLB_Message, IVLB_MessageResponse
{
    public byte Status { get; set;}

    public VLB_ErrorCode StatusEnum
    {
        get => (VLB_ErrorCode)Status;
        set => Status = (byte)value;
    }
}
