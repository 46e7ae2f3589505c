/*
 * Keeps a shared list of allowed USB vendor/product id pairs and hands serial-port listing and
 * port checks to the injected platform object. The class keeps no state of its own apart from that
 * object. UsbIds holds one id pair and compares it with another pair.
 */
using System;
using System.Collections.Generic;

namespace TelroFen.Lib.Communication.SerialPort;

public class SerialPortHardware: ISerialPortHardware
{
    /// <summary>
    /// Static and writable, so every instance and every caller sees and changes the same list.
    /// </summary>
    public static List<UsbIds> UsbAllowedId  = new List<UsbIds>
    {
        new UsbIds(vendorId: 0x0483, productId: 0x5740), // stm32 vcom
        new UsbIds(vendorId: 0x16DE, productId: 0x0093)
    };

    private readonly ISerialPortHardwarePlatform _platformDetect;

    public SerialPortHardware(ISerialPortHardwarePlatform platformDetect)
    {
        _platformDetect = platformDetect;
    }

    public IEnumerable<int> GetPorts()
    {
        return _platformDetect.FindSerialPortsPlatform();
    }

    public bool GetPortIsValid(int port)
    {
        return _platformDetect.SerialPortExists(port);
    }
}

public class UsbIds
{
    public UInt32 VendorId { get;set; }
    public UInt32 ProductId { get;set; }

    /// <summary>
    /// Both ids must be equal for a match; matching only the vendor id returns false.
    /// </summary>
    public bool IsMatch(uint vendorId, uint productId)
    {
        return VendorId == vendorId && ProductId == productId;
    }

    public bool IsMatch(UsbIds usbIds)
    {
        return IsMatch(usbIds.VendorId, usbIds.ProductId);
    }

    public UsbIds(uint vendorId, uint productId)
    {
        VendorId = vendorId;
        ProductId = productId;
    }
}
