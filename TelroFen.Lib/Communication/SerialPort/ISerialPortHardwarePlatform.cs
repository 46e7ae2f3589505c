/*
 * Declares a platform lookup of serial port numbers and an existence check for a single port.
 */
namespace TelroFen.Lib.Communication.SerialPort;

public interface ISerialPortHardwarePlatform
{
    IEnumerable<int> FindSerialPortsPlatform();
    bool SerialPortExists(int port);
}
