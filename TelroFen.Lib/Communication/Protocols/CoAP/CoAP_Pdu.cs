using CoAPnet;
using CoAPnet.Client;
using CoAPnet.Logging;
using CoAPnet.Protocol;
using CoAPnet.Protocol.Encoding;
using CoAPnet.Protocol.Options;

using Serilog;

namespace TelroFen.Lib.Communication.Protocols.CoAP;

/// <summary>
/// CoAP Protocol Data Unit (PDU) handler class.
/// <para>Implements ICoapNetLoggerSink for logging purposes.</para>
/// </summary>
public class CoAP_Pdu : ICoapNetLoggerSink
{
    // Static field to keep track of the message ID, starting from 0.
    static ushort _messageId = 0;
    // Object used for thread-safe access to the _messageId field.
    static readonly object _messageIdLock = new object();

    // Protected fields for logging.
    protected CoapNetLogger _coapLogger;
    protected ILogger       _logger;

    /// <summary>
    /// Constructor for CoAP PDU logger.
    /// </summary>
    /// <param name="logger">Serilog logger instance.</param>
    public CoAP_Pdu(ILogger logger)
    {
        _logger = logger;

        _coapLogger = new CoapNetLogger();
        // Registering this as the sink sends CoapNet's own log messages to the Serilog logger
        // through ProcessLogMessage.
        _coapLogger.RegisterSink(this);
    }

    /// <summary>
    /// Thread-safe method that returns the next available message ID.
    /// <para>Increments the _messageId value upon each call.</para>
    /// </summary>
    public static ushort GetMessageId()
    {
        ushort result;
        // Using a lock to ensure thread safety while accessing the _messageId field.
        lock (_messageIdLock)
        {
            result = _messageId;   // Store the current _messageId value.
            // The counter is a ushort, so after 65535 it wraps to 0 in the default unchecked
            // context. IDs repeat every 65536 calls and are shared by all instances.
            _messageId++;          // Increment the _messageId value for the next call.
        }

        return result;
    }

    /// <summary>
    /// Compares two CoapMessageCode values.
    /// </summary>
    /// <param name="code1">First CoapMessageCode value.</param>
    /// <param name="code2">Second CoapMessageCode value.</param>
    public static bool Compare(CoapMessageCode code1, CoapMessageCode code2)
        => code1.Class == code2.Class && code1.Detail == code2.Detail;

    /// <summary>
    /// Gets the COAP_TOKEN enum value from a byte array, if it is defined.
    /// </summary>
    /// <param name="token">Byte array containing the COAP_TOKEN value.</param>
    public static COAP_TOKEN? GetTokenEnum(byte[] token)
    {
        // Only two-byte tokens can map to COAP_TOKEN; any other length, including empty, gives
        // null.
        if (token.Length != 2) return null;

        // This reads in host byte order, the same order ToPduData uses to write. On a
        // little-endian host the value 0x0102 travels as bytes 02 01.
        ushort result = BitConverter.ToUInt16(token);

        // A two-byte value with no matching enum member also gives null.
        return !Enum.IsDefined(typeof(COAP_TOKEN), result) ? null : (COAP_TOKEN)result;
    }

    /// <summary>
    /// Creates a byte array representation of a CoAP PDU with the given parameters.
    /// </summary>
    /// <param name="code">CoAP message code.</param>
    /// <param name="token">COAP_TOKEN value.</param>
    /// <param name="uri">URI as a string.</param>
    /// <param name="payload">Payload as a byte array.</param>
    public byte[] ToPduData(CoapMessageCode code, COAP_TOKEN token, string uri, byte[] payload)
    {
        CoapMessage            message = new ();
        CoapMessageOptionFactory factory = new ();
        CoapMessageEncoder     encoder = new ();

        // Construct the CoAP message
        message.Type    = CoapMessageType.Confirmable;
        message.Code    = code;
        message.Id      = GetMessageId();
        // The token is always two bytes, so GetTokenEnum can read it back.
        message.Token   = BitConverter.GetBytes((ushort)token);
        // The whole uri string becomes the one and only Uri-Path option.
        message.Options = [factory.CreateUriPath(uri)];
        message.Payload = payload;

        return  encoder.Encode(message).ToArray();
    }

    /// <summary>
    /// Converts a CoAP PDU byte data (binary data received) to a CoapMessage instance.
    /// </summary>
    /// <param name="data">Byte array representing CoAP PDU.</param>
    public CoapMessage FromPduData(byte[] data)
    {
        // The decoder gets the shared logger, so decode diagnostics reach ProcessLogMessage.
        CoapMessageDecoder decoder = new(_coapLogger);

        return decoder.Decode(data);
    }

    /// <summary>
    /// Processes and logs messages received from the CoapNetLogger.
    /// </summary>
    /// <param name="log">Log message instance.</param>
    public void ProcessLogMessage(CoapNetLogMessage log)
    {
        // CoapNet Debug maps to Serilog Verbose, and any unlisted level also falls back to
        // Verbose.
        Serilog.Events.LogEventLevel level = log.Level switch
        {
            CoapNetLogMessageLevel.Debug   => Serilog.Events.LogEventLevel.Verbose,
            CoapNetLogMessageLevel.Info    => Serilog.Events.LogEventLevel.Information,
            CoapNetLogMessageLevel.Warning => Serilog.Events.LogEventLevel.Warning,
            CoapNetLogMessageLevel.Error   => Serilog.Events.LogEventLevel.Error,
            _                              => Serilog.Events.LogEventLevel.Verbose,
        };

        _logger?.Write(level, log.Message);
    }
}
