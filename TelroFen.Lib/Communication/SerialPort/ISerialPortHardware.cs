/*
 * Declares a listing of serial port numbers and a validity check for one port number.
 */
namespace TelroFen.Lib.Communication.SerialPort;

public interface ISerialPortHardware
{
    IEnumerable<int> GetPorts();
    bool GetPortIsValid(int port);
}
