/*
 * Describes one indoor unit read from JSON and turns its text fields into byte and text forms for
 * later use. The five fan-pressure strings and the central-control address become arrays through
 * ByteExtensions.Get2BytesArrayFromInt16, and CsvLatsString joins the location and accessory
 * fields into a multi-line label. No state is shared beyond the properties themselves.
 */
using TelroFen.Lib.Extensions;
using System.Text.Json.Serialization;

namespace TelroFen.Lib.Loaders.LG;

public class Device
{
    public string DeviceId { get; set; }
    public string DeviceModel { get; set; }
    public string Programmed { get; set; }
    public string DeviceName { get; set; }
    public string Description { get; set; }
    public string ProductFamily { get; set; }
    public string FloorNumber { get; set; }
    public string RoomNumber { get; set; }
    public string Location { get; set; }
    public string IDUModel { get; set; }
    public string CentralControlAddress { get; set; }
    public List<string> Accessories { get; set; }

    /// <summary>
    /// The five pressure settings use underscored JSON keys, so they are mapped explicitly. The
    /// other properties bind by their own names.
    /// </summary>
    [JsonPropertyName("ESP_Slow")]
    public string EspSlow { get; set; }

    [JsonPropertyName("ESP_Low")]
    public string EspLow { get; set; }

    [JsonPropertyName("ESP_Medium")]
    public string EspMedium { get; set; }

    [JsonPropertyName("ESP_High")]
    public string EspHigh { get; set; }

    [JsonPropertyName("ESP_Power")]
    public string EspPower { get; set; }
    /// <summary>
    /// A null, empty or whitespace-only setting gives an empty array instead of being parsed, so a
    /// blank value yields no bytes.
    /// </summary>
    public byte[] EspSlowBytes => string.IsNullOrWhiteSpace(EspSlow) ? Array.Empty<byte>() : ByteExtensions.Get2BytesArrayFromInt16(EspSlow.ToInt16());
    public byte[] EspLowBytes => string.IsNullOrWhiteSpace(EspLow) ? Array.Empty<byte>() : ByteExtensions.Get2BytesArrayFromInt16(EspLow.ToInt16());
    public byte[] EspMediumBytes => string.IsNullOrWhiteSpace(EspMedium) ? Array.Empty<byte>() : ByteExtensions.Get2BytesArrayFromInt16(EspMedium.ToInt16());
    public byte[] EspHighBytes => string.IsNullOrWhiteSpace(EspHigh) ? Array.Empty<byte>() : ByteExtensions.Get2BytesArrayFromInt16(EspHigh.ToInt16());
    public byte[] EspPowerBytes => string.IsNullOrWhiteSpace(EspPower) ? Array.Empty<byte>() : ByteExtensions.Get2BytesArrayFromInt16(EspPower.ToInt16());

    /// <summary>
    /// The first character of the address is read as a hex digit: for "3A" the group is
    /// Convert.ToInt16("03", 16) = 3. An empty address gives an empty array.
    /// </summary>
    public byte[] CcAddressGroup => CentralControlAddress.Length < 1 ? Array.Empty<byte>() : ByteExtensions.Get2BytesArrayFromInt16(Convert.ToInt16("0" + CentralControlAddress.Substring(0, 1), 16));
    /// <summary>
    /// The second character is the unit: for "3A", "0A" in base 16 gives 10. An address shorter
    /// than two characters gives an empty array.
    /// </summary>
    public byte[] CcAddressUnit => CentralControlAddress.Length < 2 ? Array.Empty<byte>() : ByteExtensions.Get2BytesArrayFromInt16(Convert.ToInt16("0" + CentralControlAddress.Substring(1, 1), 16));
    /// <summary>
    /// Builds five lines joined by "\n", with accessories separated by ", ".
    /// </summary>
    public string CsvLatsString
        => string.Join("\n",
            $"Floor Number: {FloorNumber}",
            $"Room Number: {RoomNumber}",
            $"Location: {Location}",
            $"IDU Model: {IDUModel}",
            $"Accessories: {string.Join(", ", Accessories)}"
        );
}
