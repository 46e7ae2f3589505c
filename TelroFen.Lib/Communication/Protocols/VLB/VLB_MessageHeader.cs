namespace TelroFen.Lib.Communication.Protocols.VLB;

public class VLB_MessageHeader: IVLB_MessageHeader
{
    /// <summary>
    /// Communication address within Load Browser Network
    /// 1 VLB_COM_ADDRESS_SINK Destination address for the Sink
    /// 2 VLB_COM_ADDRESS_LOAD_BROWSER_CPU Default address for Load Browser CPU
    /// 3..63 VLB_COM_ADDRESS_TUNNEL_LANDSPEED_DEVICE Reserved for communication with the a Tunnelled device over Landspeed. Can be assigned by Load Browser to a specific device connection. 
    ///   Note: Landspeed address 0 is VLB_COM_ADDRESS_SINK and Landspeed address 1 is VLB_COM_ADDRESS_LOAD_BROWSER_CPU 
    /// </summary>
    public byte ComAddress { get; set;}

    public byte CommandType {get; set;}

    /// <summary>
    /// The enum views cast the raw fields without range checks, so undefined values pass through
    /// unchanged.
    /// </summary>
    public VLB_COMMAND CommandTypeEnum
    {
        get => (VLB_COMMAND)CommandType;
        set => CommandType = (byte)value;
    }
    
    /// <summary>
    /// This value is byte-swapped only when it is serialized or parsed in VLB_Extensions.
    /// </summary>
    public UInt16 DataBaseId {get; set;}

    public VLB_DB_ID DataBaseIdEnum
    {
        get => (VLB_DB_ID)DataBaseId;
        set => DataBaseId = (UInt16)value;
    }
    
    public byte DataBaseProperty {get; set;}
    
    public VLB_DB_Property DataBasePropertyEnum
    {
        get => (VLB_DB_Property)DataBaseProperty;
        set => DataBaseProperty = (byte)value;
    }
}
