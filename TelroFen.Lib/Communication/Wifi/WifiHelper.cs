/*
 * Runs requests against a device's Wi-Fi module over a serial port. Each request is a CoAP PDU
 * wrapped in a VLB Wi-Fi transmit command, and the CoAP reply arrives later as a separate Wi-Fi RX
 * message. Every public operation takes the same path: MakeTx sends the request and checks the
 * transmit acknowledgement, and ContinueWithWifiRx waits for the reply only if that send
 * succeeded. Validate or ParseJsonAndExtract then check the reply's token and code before any
 * payload is used. Failures travel as Result values, so the first failing step's error is what the
 * caller receives.
 */
using System;
using System.Buffers.Text;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CoAPnet.Protocol;
using CSharpFunctionalExtensions;
using CSharpFunctionalExtensions.ValueTasks;
using TelroFen.Lib.Communication.Protocols.CoAP;
using TelroFen.Lib.Communication.Protocols.VLB;
using TelroFen.Lib.Communication.Protocols.VLB.Interfaces;
using TelroFen.Lib.Communication.SerialPort.Comm;
using TelroFen.Lib.Communication.Wifi.Responses;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Utils;
using Serilog;

namespace TelroFen.Lib.Communication.Wifi;

public class WifiHelper
{
    private readonly ILogger _logger;
    
    private readonly IVLB_Protocol _protocol;
    private readonly CoAP_Pdu _coapPdu;
    /// <summary>
    /// Default options, used both for the logged length and for the bytes actually sent, so the two
    /// serialise the same way.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions();

    public WifiHelper(ILogger logger,
        IVLB_Protocol protocol,
        CoAP_Pdu coapPdu)
    {
        _logger = logger;
        _protocol = protocol;
        _coapPdu = coapPdu;
    }

    /// <summary>
    /// Serialises the JSON payload to UTF-8 and builds a CoAP PDU from the code, token and uri. It
    /// wraps the PDU in a WifiTxRequest for COM_PORT_ADDRESS, encodes it and sends it with Request.
    /// The returned bytes are the payload of the transmit acknowledgement, not the CoAP reply,
    /// which callers fetch afterwards through ContinueWithWifiRx.
    /// </summary>
    private async Task<Result<byte[], TelroFenException>> MakeTx(
        CoapMessageCode code,
        SerialPortComm port,
        COAP_TOKEN token,
        string uri,
        JsonObject? payload
    )
    {
        _logger.Error("Json payload for uri: " + uri);
        _logger.Error("Json payload length: " + ((payload is null) ? 0 : Encoding.UTF8.GetBytes(payload.ToJsonString(_jsonOptions)).Length));
        
        // The payload is serialised a second time here; a null payload sends an empty body.
        var coap = _coapPdu.ToPduData(code, token, uri, (payload is null) ? [] :Encoding.UTF8.GetBytes(payload.ToJsonString(_jsonOptions)));

        var cmd = VLB_Commands.WifiTxRequest(SerialPortComm.COM_PORT_ADDRESS, coap);
        var bcmd = _protocol.Encode(cmd);

        var result = await port.Request(bcmd, 5000);

        // A transport failure from Request is returned unchanged.
        if (result.IsFailure)
            return result.Error;

        var message = result.Value;
        // Any reply type other than WIFI_TX_RESPONSE is a failure, and the error text carries
        // code, token and uri for diagnosis.
        if (message.CommandTypeEnum != VLB_COMMAND.VLB_COMMAND_WIFI_TX_RESPONSE)
            return TelroFenExceptions.Generic($"Unexpected reply message from device for Wifi Tx Request: {message.CommandType} when sending: {code}, {token} on uri: {uri}");

        var message2 = message.ToVLB_MessageReadResponse();

        // The acknowledgement has its own status. Anything other than VLB_ERROR_NONE fails here,
        // and ContinueWithWifiRx then skips waiting for a reply.
        if (message2.StatusEnum != VLB_ErrorCode.VLB_ERROR_NONE)
            return TelroFenExceptions.Generic($"Reply message from device for Wifi Tx Request Status error: {message.CommandType} when sending: {code}, {token} on uri: {uri} status: {message2.StatusEnum}");
        
        return message2.Payload;
    }

    
    /// <summary>
    /// Pauses 500 ms, waits for the next message with WaitMessage(5000), requires it to be
    /// VLB_COMMAND_WIFI_RX and decodes its payload as a CoAP message. Token and code are not
    /// checked here.
    /// </summary>
    private async Task<Result<CoapMessage, TelroFenException>> FetchWifiRx(SerialPortComm port)
    {
        await Task.Delay(500);
        
        var message2 = await port.WaitMessage(5000);

        if (message2.IsFailure)
            return TelroFenExceptions.Generic("Expected a Wifi RX message", message2.Error);
       
        if (message2.Value.CommandTypeEnum != VLB_COMMAND.VLB_COMMAND_WIFI_RX)
            return TelroFenExceptions.Generic($"Expected a Wifi RX message, got {message2.Value.CommandType}");
        
        return _coapPdu.FromPduData(message2.Value.Payload);
    }
    
    
    /// <summary>
    /// The three request wrappers differ only in the CoAP method code passed to MakeTx.
    /// </summary>
    private async Task<Result<byte[], TelroFenException>> MakeTxPostRequest(
        SerialPortComm port,
        COAP_TOKEN token,
        string uri,
        JsonObject? payload
    ) => await MakeTx(CoapMessageCodes.Post, port, token, uri, payload);

    
    private async Task<Result<byte[], TelroFenException>> MakeTxGetRequest(
        SerialPortComm port,
        COAP_TOKEN token,
        string uri,
        JsonObject? payload
    ) => await MakeTx(CoapMessageCodes.Get, port, token, uri, payload);

    
    private async Task<Result<byte[], TelroFenException>> MakeTxPutRequest(
        SerialPortComm port,
        COAP_TOKEN token,
        string uri,
        JsonObject? payload
    ) => await MakeTx(CoapMessageCodes.Put, port, token, uri, payload);
    
    
    /// <summary>
    /// Checks run in order: an incoming failure passes through, then the token is compared after
    /// GetTokenEnum converts the raw reply token, then the code is checked if awaitedCode is not
    /// null. For example, if GetTime awaits GET_TIME and Content but receives a POST_TIME token, it
    /// fails on the token before the code is examined.
    /// </summary>
    static private Result<ResultEmpty, TelroFenException> Validate(
        CoapMessageCode awaitedCode,
        COAP_TOKEN awaitedToken, 
        Result<CoapMessage, TelroFenException> result 
        ) =>
        result switch
        {
            {} when result.IsFailure => result.Error,
            {} when awaitedToken != CoAP_Pdu.GetTokenEnum(result.Value.Token) => TelroFenExceptions.Generic($"Unawaited CoAP token received: {result.Value.Token} and awaited {awaitedToken}"),
            {} when awaitedCode != null && !CoAP_Pdu.Compare(result.Value.Code, awaitedCode) =>
                TelroFenExceptions.Generic($"Unawaited CoAP code received: {result.Value.Code} and awaited {awaitedCode}"),
            {} => ResultEmpty.Empty
        };
    
    
    /// <summary>
    /// The payload is copied to an array only after the token and code have passed.
    /// </summary>
    static private Result<byte[], TelroFenException> ValidateAndExtractPayload(
        CoapMessageCode awaitedCode,
        COAP_TOKEN awaitedToken, 
        Result<CoapMessage, TelroFenException> result 
        )
    {
        var validation = Validate(awaitedCode, awaitedToken, result);
        if (validation.IsFailure)
            return validation.Error;
        
        return result.Value.Payload.ToArray();
    }
    
    
    /// <summary>
    /// Decodes the bytes as UTF-8 text. Empty or whitespace-only text fails with "No JSON", and the
    /// JSON literal null makes Parse return null, which fails with "No JSON data". Malformed text
    /// makes JsonNode.Parse throw instead of returning a failure Result.
    /// </summary>
    static private Result<JsonNode, TelroFenException> ParseJsonResult(
        Result<byte[], TelroFenException> result
    )
    {
        if (result.IsFailure)
            return result.Error;
        
        var text = System.Text.Encoding.UTF8.GetString(result.Value);

        if (string.IsNullOrWhiteSpace(text))
            return new TelroFenException(null, "No JSON");
        
        var json = JsonNode.Parse(text);
        if (json is null)
            return new TelroFenException(null, "No JSON data");
        
        return json;
    }

    /// <summary>
    /// The extractor runs only on a successfully parsed node; an earlier failure is returned
    /// without calling it.
    /// </summary>
    static private Result<T, TelroFenException> ExtractResult<T>(
        Result<JsonNode, TelroFenException> parseResult,
        Func<JsonNode, Result<T, TelroFenException>> extractor)
    {
        if (parseResult.IsFailure)
            return parseResult.Error;
        return extractor(parseResult.Value);
    }


    /// <summary>
    /// Chains validation, payload extraction, JSON parsing and the typed extractor, so the result
    /// is either the extracted value or the first step's error.
    /// </summary>
    static private Result<T, TelroFenException> ParseJsonAndExtract<T>(
        Result<CoapMessage, TelroFenException> result,
        CoapMessageCode awaitedCode,
        COAP_TOKEN awaitedToken,
        Func<JsonNode, Result<T, TelroFenException>>extractor)
            => ExtractResult(ParseJsonResult(ValidateAndExtractPayload(awaitedCode, awaitedToken, result)), extractor);
        


    /// <summary>
    /// Waits for the RX reply only when the send succeeded, so a failed send returns its own error
    /// at once instead of waiting for a reply.
    /// </summary>
    private async Task<Result<CoapMessage, TelroFenException>> ContinueWithWifiRx(SerialPortComm port, Result<byte[], TelroFenException> requestResult) 
    {
        if (requestResult.IsFailure)
            return requestResult.Error;
        
        return await FetchWifiRx(port);
    }
    

    /// <summary>
    /// Plain string equality is ordinal and case-sensitive, so only exactly "admin" returns true.
    /// </summary>
    public static bool CanUserCreateUsers(string username)
        => username == "admin";


    /// <summary>
    /// Returns a new object holding only what AddAuthentication writes from the user authentication
    /// options.
    /// </summary>
    public static JsonObject CreateAuthNode(DeviceContextWifiOptions options)
    {
        var json = new JsonObject();

        json.AddAuthentication(options.UserAuthentication);
        
        return json;
    }
    
    
    /// <summary>
    /// Sends a GET to the ping URI with no body. The reply payload is decoded as ASCII and, after
    /// ToLowerString, must equal "pong". Reply token and code are not validated, and errors are
    /// turned into plain string failures.
    /// </summary>
    public async Task<Result> Ping(SerialPortComm port)
    {
        var bnd = await MakeTxGetRequest(port, COAP_TOKEN.COAP_TOKEN_PING, CoAP_Uri.URI_PING, null);
        var bnd2 = await ContinueWithWifiRx(port, bnd);
        
        if (bnd2.IsFailure)
            return Result.Failure(bnd2.Error.ToString());
        
        return Encoding.ASCII.GetString(bnd2.Value.Payload).ToLowerString() == "pong"
            ? Result.Success()
            : Result.Failure("No pong received");
    }



    public async Task<Result<String, TelroFenException>> GetSalt(SerialPortComm port, JsonObject payload)
    {
        var bnd = await MakeTxGetRequest(port, COAP_TOKEN.COAP_TOKEN_SALT, CoAP_Uri.URI_SALT, payload);
        var bnd2 = await ContinueWithWifiRx(port, bnd);
        // The Unauthorized check comes before token validation, so it ignores the reply token. It
        // reads payload["un"], so the payload must contain a string "un" entry.
        if (bnd2.IsSuccess && CoAP_Pdu.Compare(bnd2.Value.Code, CoapMessageCodes.Unauthorized))
        {
            _logger.Warning("Salt for user is unauthorized: " + payload["un"].GetValue<string>());
            return TelroFenExceptions.WifiSaltUnautorized(payload["un"].GetValue<string>());
        }
        else
        {
            // Any other reply must carry Content and the SALT token before the salt is extracted.
            return ParseJsonAndExtract(bnd2,CoapMessageCodes.Content, COAP_TOKEN.COAP_TOKEN_SALT, (x =>WifiJsonObjectExtension.ExtractSalt(x)));
        }
    }


	public async Task<Result<String, TelroFenException>> GetNewSalt(SerialPortComm port)
    {
        // Uses the same URI as GetSalt but sends an empty JSON object and a different token. With
        // no Unauthorized branch, such a reply fails the Content check.
        var bnd = await MakeTxGetRequest(port, COAP_TOKEN.COAP_TOKEN_SALT_NEW, CoAP_Uri.URI_SALT, JsonNode.Parse("{}").AsObject());
        var bnd2 = await ContinueWithWifiRx(port,bnd);
        
        return ParseJsonAndExtract(bnd2,CoapMessageCodes.Content,COAP_TOKEN.COAP_TOKEN_SALT_NEW, (x => WifiJsonObjectExtension.ExtractSalt(x)));
    }
    
    
    /// <summary>
    /// Bind runs ContinueWithWifiRx only when the send succeeded. The reply must carry Changed and
    /// the POST_USER token, and its payload is ignored.
    /// </summary>
    public async Task<Result<ResultEmpty, TelroFenException>> PostUser(SerialPortComm port, JsonObject payload)
        => Validate(CoapMessageCodes.Changed, 
            COAP_TOKEN.COAP_TOKEN_POST_USER, 
            await MakeTxPostRequest(port, COAP_TOKEN.COAP_TOKEN_POST_USER, CoAP_Uri.URI_USER, payload)
                .Bind(token => ContinueWithWifiRx(port, token)));
    
    
    public async Task<Result<ResultEmpty, TelroFenException>> PutUser(SerialPortComm port, JsonObject payload)
    {
        var bnd2 = await MakeTxPutRequest(port, COAP_TOKEN.COAP_TOKEN_PUT_USER, CoAP_Uri.URI_USER, payload);
        var bnd3 = await ContinueWithWifiRx(port,bnd2);
        
        // A Forbidden reply becomes the "already exists" error for payload["un"], so the payload
        // must contain that entry.
        if (bnd3.IsSuccess && CoAP_Pdu.Compare(bnd3.Value.Code, CoapMessageCodes.Forbidden))
        {
            return TelroFenExceptions.WifiCreateUserAlreadyExist(payload["un"].GetValue<string>());
        }
        else
        {
            // Any other reply must carry Created, not Changed as the POST operations expect, and
            // the extracted payload is discarded.
            var ret = ValidateAndExtractPayload(CoapMessageCodes.Created, COAP_TOKEN.COAP_TOKEN_PUT_USER, bnd3);
            return ret.IsSuccess ? ResultEmpty.Empty : ret.Error;
        }
    }

    
    /// <summary>
    /// GET pattern: send, wait for the RX reply, require Content and the GET_TIME token, then build
    /// a TimeResponse with ExtractTime.
    /// </summary>
    public async Task<Result<TimeResponse, TelroFenException>> GetTime(SerialPortComm port, JsonObject payload)
        => ParseJsonAndExtract<TimeResponse>(await ContinueWithWifiRx(port, await MakeTxGetRequest(port, COAP_TOKEN.COAP_TOKEN_GET_TIME, CoAP_Uri.URI_TIME, payload)), CoapMessageCodes.Content, COAP_TOKEN.COAP_TOKEN_GET_TIME, (x => WifiJsonObjectExtension.ExtractTime(x)));


    /// <summary>
    /// POST pattern: success means only that the reply carried Changed with the POST_TIME token.
    /// </summary>
    public async Task<Result<ResultEmpty, TelroFenException>> PostTime(SerialPortComm port, JsonObject payload)
        => Validate(CoapMessageCodes.Changed, COAP_TOKEN.COAP_TOKEN_POST_TIME,
            await MakeTxPostRequest(port, COAP_TOKEN.COAP_TOKEN_POST_TIME, CoAP_Uri.URI_TIME, payload)
                .Bind(token => ContinueWithWifiRx(port, token)));
    

    /// <summary>
    /// Same GET pattern with the GET_WIFI token, producing a WifiResponse through ExtractWifi.
    /// </summary>
    public async Task<Result<WifiResponse, TelroFenException>> GetWifi(SerialPortComm port, JsonObject payload)
        => ParseJsonAndExtract<WifiResponse>(await ContinueWithWifiRx(port, await MakeTxGetRequest(port, COAP_TOKEN.COAP_TOKEN_GET_WIFI, CoAP_Uri.URI_WIFI, payload)), CoapMessageCodes.Content, COAP_TOKEN.COAP_TOKEN_GET_WIFI, (x =>WifiJsonObjectExtension.ExtractWifi(x)));

    
    /// <summary>
    /// Same POST pattern with the POST_WIFI token on the Wi-Fi URI.
    /// </summary>
    public async Task<Result<ResultEmpty, TelroFenException>> PostWifi(SerialPortComm port, JsonObject payload)
        => Validate(CoapMessageCodes.Changed, COAP_TOKEN.COAP_TOKEN_POST_WIFI,
            await MakeTxPostRequest(port, COAP_TOKEN.COAP_TOKEN_POST_WIFI, CoAP_Uri.URI_WIFI, payload)
                .Bind(token => ContinueWithWifiRx(port, token)));


    /// <summary>
    /// Same GET pattern with the GET_NETWORK token, producing a NetworkResponse through
    /// ExtractNetwork.
    /// </summary>
    public async Task<Result<NetworkResponse, TelroFenException>> GetNetwork(SerialPortComm port, JsonObject payload)
        => ParseJsonAndExtract<NetworkResponse>(await ContinueWithWifiRx(port, await MakeTxGetRequest(port, COAP_TOKEN.COAP_TOKEN_GET_NETWORK, CoAP_Uri.URI_NETWORK, payload)), CoapMessageCodes.Content, COAP_TOKEN.COAP_TOKEN_GET_NETWORK, (x =>WifiJsonObjectExtension.ExtractNetwork(x)));

    
    /// <summary>
    /// Same POST pattern with the POST_NETWORK token on the network URI.
    /// </summary>
    public async Task<Result<ResultEmpty, TelroFenException>> PostNetwork(SerialPortComm port, JsonObject payload)
        => Validate(CoapMessageCodes.Changed, COAP_TOKEN.COAP_TOKEN_POST_NETWORK,
            await MakeTxPostRequest(port, COAP_TOKEN.COAP_TOKEN_POST_NETWORK, CoAP_Uri.URI_NETWORK, payload)
                .Bind(token => ContinueWithWifiRx(port, token)));


    /// <summary>
    /// Same GET pattern with the GET_BACNET token, producing a BACnetResponse through
    /// ExtractBACnet.
    /// </summary>
    public async Task<Result<BACnetResponse, TelroFenException>> GetBACnet(SerialPortComm port, JsonObject payload)
        => ParseJsonAndExtract<BACnetResponse>(await ContinueWithWifiRx(port, await MakeTxGetRequest(port, COAP_TOKEN.COAP_TOKEN_GET_BACNET, CoAP_Uri.URI_BACNET, payload)), CoapMessageCodes.Content, COAP_TOKEN.COAP_TOKEN_GET_BACNET, (x => WifiJsonObjectExtension.ExtractBACnet(x)));
    

    /// <summary>
    /// Same POST pattern with the POST_BACNET token on the BACnet URI.
    /// </summary>
    public async Task<Result<ResultEmpty, TelroFenException>> PostBACnet(SerialPortComm port, JsonObject payload)
        => Validate(CoapMessageCodes.Changed, COAP_TOKEN.COAP_TOKEN_POST_BACNET,
            await MakeTxPostRequest(port, COAP_TOKEN.COAP_TOKEN_POST_BACNET, CoAP_Uri.URI_BACNET, payload)
                .Bind(token => ContinueWithWifiRx(port, token)));

    
    /// <summary>
    /// Same GET pattern with the GET_INFO token, producing an InfoResponse through ExtractInfo.
    /// </summary>
    public async Task<Result<InfoResponse, TelroFenException>> GetInfo(SerialPortComm port, JsonObject payload)
        => ParseJsonAndExtract<InfoResponse>(await ContinueWithWifiRx(port, await MakeTxGetRequest(port, COAP_TOKEN.COAP_TOKEN_GET_INFO, CoAP_Uri.URI_INFO, payload)), CoapMessageCodes.Content, COAP_TOKEN.COAP_TOKEN_GET_INFO, (x => WifiJsonObjectExtension.ExtractInfo(x)));
    

    /// <summary>
    /// Same POST pattern with the POST_INFO token on the info URI.
    /// </summary>
    public async Task<Result<ResultEmpty, TelroFenException>> PostInfo(SerialPortComm port, JsonObject payload)
        => Validate(CoapMessageCodes.Changed, COAP_TOKEN.COAP_TOKEN_POST_INFO,
            await MakeTxPostRequest(port, COAP_TOKEN.COAP_TOKEN_POST_INFO, CoAP_Uri.URI_INFO, payload)
                .Bind(token => ContinueWithWifiRx(port, token)));
}
