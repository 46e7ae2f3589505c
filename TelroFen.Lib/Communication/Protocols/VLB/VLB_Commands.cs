/*
 * Builds VLB request objects without sending them: each static method fills a header (com address,
 * command type, database id and property) and, for writes, a payload, and VLB_Protocol.Encode then
 * frames the result. The generic read and write helpers take the id either as a VLB_DB_ID member
 * or as a raw ushort. The point, platform, model and display-string helpers delegate to them with
 * the top-level property. Control commands such as version, bootloader and EEPROM clear set their
 * database fields with SetBlankDatabaseValue or SetProductionDatabaseValue.
 */
namespace TelroFen.Lib.Communication.Protocols.VLB;

/// <summary>
/// Holds no state; every call returns a new object.
/// </summary>
public class VLB_Commands
{
    /// <summary>
    /// DataBaseIdEnum casts the member to the same ushort field that the raw overload below sets,
    /// so both overloads give identical headers for the same number.
    /// </summary>
    public static VLB_MessageReadRequest GetReadRequest(byte com_address, VLB_DB_ID database_id, VLB_DB_Property database_property)
    {
        return new VLB_MessageReadRequest
        {
            ComAddress = com_address,
            CommandTypeEnum = VLB_COMMAND.VLB_COMMAND_READ,
            DataBaseIdEnum = database_id,
            DataBasePropertyEnum = database_property
        };
    }
    
    /// <summary>
    /// Lets a caller read an id by number, including one with no VLB_DB_ID member.
    /// </summary>
    public static VLB_MessageReadRequest GetReadRequest(byte com_address, ushort database_id, VLB_DB_Property database_property)
    {
        return new VLB_MessageReadRequest
        {
            ComAddress = com_address,
            CommandTypeEnum = VLB_COMMAND.VLB_COMMAND_READ,
            DataBaseId = database_id,
            DataBasePropertyEnum = database_property
        };
    }

    /// <summary>
    /// persistent defaults to true and selects VLB_COMMAND_WRITE_TO_EEPROM; false selects
    /// VLB_COMMAND_WRITE. The value array is stored by reference, so changing it before encoding
    /// changes what is sent.
    /// </summary>
    public static VLB_MessageWriteRequest GetWriteRequest(byte com_address, VLB_DB_ID database_id, VLB_DB_Property database_property, byte[] value, bool persistent = true)
    {
        return new VLB_MessageWriteRequest
        {
            ComAddress = com_address,
            CommandTypeEnum = persistent ? VLB_COMMAND.VLB_COMMAND_WRITE_TO_EEPROM : VLB_COMMAND.VLB_COMMAND_WRITE,
            DataBaseIdEnum = database_id,
            DataBasePropertyEnum = database_property,
            Payload = value
        };
    }
    
    public static VLB_MessageWriteRequest GetWriteRequest(byte com_address, ushort database_id, VLB_DB_Property database_property, byte[] value, bool persistent = true)
    {
        return new VLB_MessageWriteRequest
        {
            ComAddress = com_address,
            CommandTypeEnum = persistent ? VLB_COMMAND.VLB_COMMAND_WRITE_TO_EEPROM : VLB_COMMAND.VLB_COMMAND_WRITE,
            DataBaseId = database_id,
            DataBasePropertyEnum = database_property,
            Payload = value
        };
    }
    
    /// <summary>
    /// A point request is a plain read of the top-level property.
    /// </summary>
    public static VLB_MessageReadRequest GetPointRequest(byte com_address, VLB_DB_ID database_id)
    {
        return GetReadRequest(com_address, database_id, VLB_DB_Property.VLB_DB_PROPERTY_TOP_LEVEL);
    }
    
    public static VLB_MessageReadRequest GetPointRequest(byte com_address, ushort database_id)
    {
        return GetReadRequest(com_address, database_id, VLB_DB_Property.VLB_DB_PROPERTY_TOP_LEVEL);
    }
 
    /// <summary>
    /// Persistent by default, like GetWriteRequest.
    /// </summary>
    public static VLB_MessageWriteRequest WritePointRequest(byte com_address, VLB_DB_ID database_id, byte[] value, bool persistent = true)
    {
        return GetWriteRequest(com_address, database_id, VLB_DB_Property.VLB_DB_PROPERTY_TOP_LEVEL, value, persistent);
    }
    
    public static VLB_MessageWriteRequest WritePointRequest(byte com_address, ushort database_id, byte[] value, bool persistent = true)
    {
        return GetWriteRequest(com_address, database_id, VLB_DB_Property.VLB_DB_PROPERTY_TOP_LEVEL, value, persistent);
    }

    /// <summary>
    /// Always non-persistent. Encoding.ASCII replaces characters outside ASCII with '?', and a null
    /// value throws in GetBytes.
    /// </summary>
    public static VLB_MessageWriteRequest WriteDisplayString(byte com_address, string value)
    {
        return WritePointRequest(com_address, VLB_DB_ID.VLB_DB_ID_DISPLAY_STRING, System.Text.Encoding.ASCII.GetBytes(value), false);
    }

    public static VLB_MessageReadRequest GetPlatformRequest(byte com_address)
    {
        return GetReadRequest(com_address, VLB_DB_ID.VLB_DB_ID_PLATFORM, VLB_DB_Property.VLB_DB_PROPERTY_TOP_LEVEL);
    }

    public static VLB_MessageReadRequest GetModelRequest(byte com_address)
    {
        return GetReadRequest(com_address, VLB_DB_ID.VLB_DB_ID_MODEL, VLB_DB_Property.VLB_DB_PROPERTY_TOP_LEVEL);
    }

    /// <summary>
    /// SetProductionDatabaseValue runs after the initializer and fills id and property with the
    /// production id and the top-level property.
    /// </summary>
    public static VLB_MessageReadRequest GetApplicationInfo(byte comAddress)
    {
        var request = new VLB_MessageReadRequest
        {
            ComAddress = comAddress,
            CommandTypeEnum = VLB_COMMAND.VLB_COMMAND_APP_STRID_GET
        };
        request.SetProductionDatabaseValue();
        return request;
    }
    
    /// <summary>
    /// Version, go-to-bootloader and go-to-application requests send the blank id and property
    /// instead.
    /// </summary>
    public static VLB_MessageReadRequest GetVersionRequest(byte com_address)
    {
        var request =  new VLB_MessageReadRequest
        {
            ComAddress = com_address,
            CommandTypeEnum = VLB_COMMAND.VLB_COMMAND_VERSION_REQUEST,
        };
        request.SetBlankDatabaseValue();
        return request;
    }

    /// <summary>
    /// Uses raw id 0 with the blank property; data is sent as the payload unchanged.
    /// </summary>
    public static VLB_MessageWriteRequest WifiTxRequest(byte com_address, byte[] data)
    {
        return new VLB_MessageWriteRequest
        {
            ComAddress = com_address,
            CommandTypeEnum = VLB_COMMAND.VLB_COMMAND_WIFI_TX_REQUEST,
            DataBaseId = 0,
            DataBasePropertyEnum =  VLB_DB_Property.VLB_DB_PROPERTY_BLANK,
            Payload = data
        };
    }
    
    /// <summary>
    /// The two boot-level resets and EEPROM clear use the production database values, like
    /// GetApplicationInfo.
    /// </summary>
    public static VLB_MessageReadRequest GoToMiniBootloader(byte com_address)
    {
        var request = new VLB_MessageReadRequest
        {
            ComAddress = com_address,
            CommandTypeEnum = VLB_COMMAND.VLB_COMMAND_RESET_REQUEST_BOOT_LEVEL_1
        };
        request.SetProductionDatabaseValue();
        return request;
    }

    public static VLB_MessageReadRequest GoToAutoBootloader(byte com_address)
    {
        var request = new VLB_MessageReadRequest
        {
            ComAddress = com_address,
            CommandTypeEnum = VLB_COMMAND.VLB_COMMAND_RESET_REQUEST_BOOT_LEVEL_2
        };
        request.SetProductionDatabaseValue();
        return request;
    }
    
    public static VLB_MessageReadRequest GoToBootloaderRequest(byte com_address)
    {
        var request = new VLB_MessageReadRequest
        {
            ComAddress = com_address,
            CommandTypeEnum = VLB_COMMAND.VLB_COMMAND_GO_TO_BOOTLOADER
        };
        request.SetBlankDatabaseValue();
        return request;
    }
    
    public static VLB_MessageReadRequest GoToApplicationRequest(byte com_address)
    {
        var request = new VLB_MessageReadRequest
        {
            ComAddress = com_address,
            CommandTypeEnum = VLB_COMMAND.VLB_COMMAND_GO_TO_APPLICATION
        };
        request.SetBlankDatabaseValue();
        return request;
    }
    
    public static VLB_MessageReadRequest EEPROMClearRequest(byte com_address)
    {
        var request = new VLB_MessageReadRequest
        {
            ComAddress =  com_address,
            CommandTypeEnum = VLB_COMMAND.VLB_COMMAND_EEPROM_CLEAR
        };
        request.SetProductionDatabaseValue();
        return request;
    }
}
