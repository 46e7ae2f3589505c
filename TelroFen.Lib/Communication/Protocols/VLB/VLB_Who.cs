/*
 * Watches text from a device for known status tokens and turns them into state and events.
 * ParseData decodes the buffer as ASCII, looks first for a Zigbee detection token and then for one
 * of six boot and upgrade responses, and publishes ZigbeePresenceChangedEvent or
 * GammaResponseEvent on the device context event bus. It then writes the possibly altered text
 * back into the buffer. Zigbee presence and the current command processor are kept as state, and
 * each publishes a change event only when its value really changes.
 */
using Redbus.Interfaces;
using Serilog;
using TelroFen.Lib.Communication.Protocols.VLB.Interfaces;
using TelroFen.Lib.Enums;
using TelroFen.Lib.Events;
using TelroFen.Lib.Extensions;

namespace TelroFen.Lib.Communication.Protocols.VLB;

public class VLB_Who: IVLB_Who
{
    public const string PLATFORM_GAMMA = "GAMMA_ID_STR";
    public const string PLATFORM_TRC = "TRC_ID_STR";
    public const string PLATFORM_BOOT1 = "BOOT1_ID_STR";

    public const string PLATFORM_BOOT2 = "BOOT2_ID_STR";
        
    public const string MINIBOOT_MENU_RDY = "A2000"; // We’re in miniBoot already      
        
    public const string AUTOBOOT_MENU_RDY = "A2001"; // was MENU_RDY – NOTE:  COM Command is “GO_MENU” 
    public const string READY_TO_RCV_FILE = "A2002"; // Unit in miniBoot, Logged in LAUNCHER command mode and is ready to receive the .gzf image aka file receive 
    public const string RESP_XFER_OK = "A2003"; // We just successfully uploaded an image run a checksum and haveCHECKSUM_PASS token printed  
    public const string RESP_XFER_SIZE_ERR = "A2004"; // The image of File we just uploaded was too large
    public const string RESP_CHECK_FAILED = "A2005"; // The checksum didn’t match
    public const string RESP_USER_ABORT = "A2006"; // User aborted
    public const string RESP_XFER_ERR = "A2007"; // Some sort of image transfer error was detected
    public const string CMD_NOT_VALID = "A2008";
        
    public const string ZIGBEE_DETECT_NONE = "ZIGBEE_DETECT_NONE"; // ZIGBEE C8 present. No Zigbee C75 detected. 
    public const string ZIGBEE_DETECT_INTERNAL = "ZIGBEE_DETECT_INTERNAL"; // ZIGBEE STM32MG is present
    public const string ZIGBEE_DETECT_EXTERNAL = "ZIGBEE_DETECT_EXTERNAL"; // ZIGBEE C75 detected.

    public const string PACKAGE_VALIDATION_OK = "Upgrade Package from flash was installed";
    public const string PACKAGE_VALIDATION_BAD = "Upgrade Package from flash failed";
    /// <summary>
    /// May be null; every publish uses ?. and is then skipped.
    /// </summary>
    private readonly IEventBus _deviceContextEventBus;
    private readonly ILogger _logger;
    private CommandProcessor _commandProcessor;
    private ZigbeePresence _zigbeePresence;
    /// <summary>
    /// Public setter; assigning the current value again publishes nothing.
    /// </summary>
    public CommandProcessor CurrentCommandProcessor
    {
        get => _commandProcessor;
        set
        {
            if (_commandProcessor != value)
            {
                var previous = _commandProcessor;
                _commandProcessor = value;
                _deviceContextEventBus?.Publish(new CommandProcessorChangedEvent { Previous = previous, Current = _commandProcessor,  Who=this });
            }
        }
    }
    /// <summary>
    /// Only ParseData and ForceUnknownZigbeePresence change this after construction.
    /// </summary>
    public ZigbeePresence Zigbee
    {
        get => _zigbeePresence;
        private set
        {
            if (_zigbeePresence != value)
            {
                var previous = _zigbeePresence;
                _zigbeePresence = value;
                _deviceContextEventBus?.Publish(new ZigbeePresenceChangedEvent { Previous = previous, Current = _zigbeePresence,  Who=this });
            }
        }
    }

    /// <summary>
    /// The only way back to unknown, since ParseData never stores an unknown result and keeps the
    /// last seen value.
    /// </summary>
    public void ForceUnknownZigbeePresence() => Zigbee = ZigbeePresence.ZIGBEE_PRESENCE_UNKNOWN;

    public VLB_Who(IEventBus deviceContextEventBus, ILogger logger)
    {
        _deviceContextEventBus = deviceContextEventBus;
        _logger = logger;
        // Set on the field, so no CommandProcessorChangedEvent here; Zigbee uses its setter and
        // publishes unless the field's default already equals ZIGBEE_PRESENCE_UNKNOWN.
        _commandProcessor = CommandProcessor.CMD_PROCESSOR_UNKNOWN;
        Zigbee = ZigbeePresence.ZIGBEE_PRESENCE_UNKNOWN;
    }

    /// <summary>
    /// Encoding.ASCII turns each byte above 0x7F into '?', and data is always replaced by the
    /// re-encoded text, so such bytes change even when no token matches.
    /// </summary>
    public void ParseData(ref byte[] data)
    {
        var info = System.Text.Encoding.ASCII.GetString(data);
        // Zigbee tokens come before gamma tokens, and each kind acts on at most one token per
        // call.
        UpdateZigbeePresence(ref info);
        var gammaResponse = HasGammaResponse(ref info);
        if (gammaResponse != null)
        {
            _deviceContextEventBus?.Publish(new GammaResponseEvent { Response = gammaResponse.Value });
        }

        data = System.Text.Encoding.ASCII.GetBytes(info);
    }

    private void UpdateZigbeePresence(ref string info)
    {
        var presence = CheckZigbeePresence(ref info);
        if (presence != ZigbeePresence.ZIGBEE_PRESENCE_UNKNOWN)
        {
            Zigbee = presence;
        }
    }

    private static GammaResponse? HasGammaResponse(ref string info)
    {
        // Tested in this order and the first match wins: A2001 comes before A2000, so a chunk
        // holding both yields only the autoboot response. A2003 and A2005 to A2008 are not
        // searched here.
        if (StringExtensions.FindAndRemove(ref info, AUTOBOOT_MENU_RDY)) 
            return GammaResponse.GAMMA_RESP_AUTOBOOT_MENU_RDY;
        if (StringExtensions.FindAndRemove(ref info, MINIBOOT_MENU_RDY)) 
            return GammaResponse.GAMMA_RESP_MINIBOOT_MENU_RDY;
        if (StringExtensions.FindAndRemove(ref info, READY_TO_RCV_FILE)) 
            return GammaResponse.GAMMA_RESP_READY_TO_RCV_FILE;
        if (StringExtensions.FindAndRemove(ref info, RESP_XFER_SIZE_ERR)) 
            return GammaResponse.GAMMA_RESP_XFER_SIZE_ERR;
        if (StringExtensions.FindAndRemove(ref info, PACKAGE_VALIDATION_OK)) 
            return GammaResponse.GAMMA_RESP_PACKAGE_VALID;
        if (StringExtensions.FindAndRemove(ref info, PACKAGE_VALIDATION_BAD)) 
            return GammaResponse.GAMMA_RESP_PACKAGE_INVALID;

        return null;
    }

    /// <summary>
    /// Unknown means none of the three tokens was found; UpdateZigbeePresence treats it as no news,
    /// not a change.
    /// </summary>
    private static ZigbeePresence CheckZigbeePresence(ref string info)
    {
        if (StringExtensions.FindAndRemove(ref info, ZIGBEE_DETECT_NONE))
            return ZigbeePresence.ZIGBEE_PRESENCE_NONE;
        
        if (StringExtensions.FindAndRemove(ref info, ZIGBEE_DETECT_INTERNAL))
            return ZigbeePresence.ZIGBEE_PRESENCE_INTERNAL;
        
        if (StringExtensions.FindAndRemove(ref info, ZIGBEE_DETECT_EXTERNAL))
            return ZigbeePresence.ZIGBEE_PRESENCE_EXTERNAL;

        return ZigbeePresence.ZIGBEE_PRESENCE_UNKNOWN;
    }
}
