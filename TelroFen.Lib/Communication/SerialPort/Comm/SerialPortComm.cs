/*
 * Wraps one serial port to a thermostat device at 115200 baud, 8N1, and carries three kinds of
 * traffic over it: carriage-return-terminated VLB requests, raw YModem blocks with their
 * single-byte codes, and a probe that works out which firmware is answering. Writes are serialized
 * by one semaphore and reads by another. A send and a receive may therefore overlap, but two sends
 * or two receives may not, and replacing the underlying port takes both. Bytes read by most loops
 * are offered to the shared Who object, which may rewrite the buffer in place. Failures are
 * reported as Result values built from TelroFenExceptions helpers, usually carrying the port name.
 */
using CSharpFunctionalExtensions;
using Microsoft.Extensions.DependencyInjection;
using TelroFen.Lib.AppGeneral;
using TelroFen.Lib.Communication.Protocols.VLB;
using TelroFen.Lib.Communication.Protocols.VLB.Interfaces;
using TelroFen.Lib.Communication.SerialPort.Monitor;
using TelroFen.Lib.Communication.Wifi;
using TelroFen.Lib.Communication.YModem;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Utils;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TelroFen.Lib.Communication.SerialPort.Comm;

public class SerialPortComm : IDisposable
{
	public SerialPortComm(int port, ILogger logger, WifiHelper wifiHelper, IVLB_Protocol protocol, IVLB_Who who)
	{
		_protocol = protocol;
		Port = port;
		_logger = logger;
		_wifiHelper = wifiHelper;
		Who = who;

#pragma warning disable CS4014
		// DestroyAndCreate is started without being awaited (hence the CS4014 suppression) and
		// with open false, so it only builds the configured port object. The port is opened later
		// by Open, or by a send or read that finds it closed.
		DestroyAndCreate(Port, false);
#pragma warning restore CS4014
	}

	/// <summary>
	/// Replaced as a whole by DestroyAndCreate each time the port is rebuilt.
	/// </summary>
	private System.IO.Ports.SerialPort _serialPort = null;
	/// <summary>
	/// COM port number; WaitToComeBack changes it when the device reconnects on a different port.
	/// </summary>
	public int Port
	{
		get;
		private set;
	}
#nullable enable
	
	/// <summary>
	/// Shared identification parser: read loops pass their byte buffer to Who.ParseData, and the
	/// probe records the detected command processor on it.
	/// </summary>
	public IVLB_Who Who
	{
		get;
	}

	/// <summary>
	/// NEWLINE_STR is a const, so this initializer sees its value even though it is declared below;
	/// the resulting carriage-return byte is appended to every RequestNoReply command.
	/// </summary>
	private static readonly byte[] NEWLINE = System.Text.Encoding.ASCII.GetBytes(NEWLINE_STR);

	private const string NEWLINE_STR = "\r";
	
	private readonly IVLB_Protocol _protocol;

	private readonly ILogger _logger;
	/// <summary>
	/// Held around each write to the stream; DestroyAndCreate also takes it.
	/// </summary>
	private readonly SemaphoreSlim _portWriteLock = new(1, 1);
	/// <summary>
	/// Held around each read loop so only one reader consumes bytes at a time; DestroyAndCreate
	/// takes it before the write lock.
	/// </summary>
	private readonly SemaphoreSlim _portReadLock = new(1, 1);
	private readonly WifiHelper _wifiHelper;
	
	/// <summary>
	/// Device address passed to the application-info request during probing.
	/// </summary>
	public static byte COM_PORT_ADDRESS => 0;

	/// <summary>
	/// Takes the read lock and then the write lock, so no read or write runs while the port object
	/// is swapped. The old port is disposed (errors are only logged) and a new one is configured.
	/// With open true the new port is also opened, and an open failure comes back as Result.Failure
	/// instead of an exception.
	/// </summary>
	private async Task<Result> DestroyAndCreate(int port, bool open)
	{
		try
		{
			using (await _portReadLock.WaitAsyncAndScope().ConfigureAwait(false))
			using (await _portWriteLock.WaitAsyncAndScope().ConfigureAwait(false))
			{
				{
					try
					{
						_serialPort?.Dispose();
					}
					catch (Exception e)
					{
						_logger.Verbose($"Error while disposing serial port: {e}");
					}

					// ToSimplePort turns the number into the port name the SerialPort constructor
					// needs. The read methods later overwrite the read timeout on the stream for
					// each call.
					_serialPort = new System.IO.Ports.SerialPort(port.ToSimplePort())
					{
						BaudRate = 115200,
						DataBits = 8,
						Parity = Parity.None,
						StopBits = StopBits.One,
						Handshake = Handshake.None,
						DtrEnable = true,
						NewLine = NEWLINE_STR,
						ReceivedBytesThreshold = 1024,

						// Note that this timeout will occur for Read and Write operations.
						// This is called a response timeout and is not inter-character timeout.
						ReadTimeout = 5 * 1000, // 5 secs = 5,000 ms
						WriteTimeout = 5 * 1000
					};
				}

				if (open)
				{
					try
					{
						_serialPort.Open();
						return Result.Success();
					}
					catch
					{
						return Result.Failure("Port cannot open because not valid");
					}
				}

				return Result.Success();
			}
		}
		catch (Exception e)
		{
			throw;
		}
	}

	/// <summary>
	/// Null when no port object exists. SerialPort.BaseStream throws InvalidOperationException on a
	/// closed port, so callers open the port before using this.
	/// </summary>
	private Stream? Stream => _serialPort?.BaseStream;

	/// <summary>
	/// Only an IOException from Close is ignored; Open then reports whether the port came back.
	/// </summary>
	public Result<ResultEmpty, TelroFenException> Reopen()
	{
		try
		{
			_serialPort.Close();
		}
		catch (IOException)
		{
		}

		return Open();
	}

	/// <summary>
	/// Opens only when needed, so calling it on an already open port just succeeds. Any open
	/// exception becomes ComPortNotOpen carrying the cause.
	/// </summary>
	public Result<ResultEmpty, TelroFenException> Open()
	// Open the port
	{
		try
		{
			if (!_serialPort.IsOpen)
			{
				_serialPort.Open();
			}

			return ResultEmpty.Empty;
		}
		catch (Exception ex)
		{
			return TelroFenExceptions.ComPortNotOpen(_serialPort.PortName, ex);
		}
	}



	/// <summary>
	/// Sends the command with its trailing carriage return, then waits for one VLB message; a
	/// failed send is returned without reading.
	/// </summary>
	public async Task<Result<VLB_Message, TelroFenException>> Request(byte[] command, int responseTimeout = 5000)
	{
		var requestResult = await RequestNoReply(command)
			.ConfigureAwait(false);
		if (requestResult.IsFailure)
		{
			return requestResult.Error;
		}

		return await WaitMessage(responseTimeout);
	}

	/// <summary>
	/// Waits for a device to drop off and reappear, for example after a reset. It snapshots the
	/// other ports, waits 2.5 s, then polls every 250 ms until timeout for Port to appear and
	/// reopen. If that fails, ports added since the snapshot are tried. Example: ports {3,5} with
	/// Port 5 give snapshot {3}; finding {3,7} at timeout asks approval for (5,7), and if approved
	/// the port reopens as 7 and Port becomes 7.
	/// </summary>
	public async Task<Result> WaitToComeBack(int timeout, Func<int, int, bool> portChangedApproval)
	{
		var spm = AppGeneral.StaticServiceProvider.Provider.GetRequiredService<SerialPortMonitor>();
		var serialPortHardware = AppGeneral.StaticServiceProvider.Provider.GetRequiredService<ISerialPortHardware>();
		var originalPorts = new System.Collections.Generic.List<int>(serialPortHardware.GetPorts());
		// Port is removed so that, if it is listed again at the end, it counts as newly added.
		originalPorts.Remove(Port);
		await Task.Delay(2500);
		// The monitor must already be paused; otherwise this throws rather than returning a
		// failure.
		if (spm.IsRunning)
		{
			throw new Exception("Serial Port Monitor must be on pause");
		}
		var watch = Stopwatch.StartNew();
		while (watch.ElapsedMilliseconds < timeout)
		{
			// A listed port may still refuse to open right away; a failure or exception just leads
			// to another poll.
			if (serialPortHardware.GetPorts().Contains(Port))
			{
				try
				{
					Result createAndDestroy =
						await DestroyAndCreate(Port, true)
							.ConfigureAwait(false);
					if (createAndDestroy.IsSuccess)
					{
						return createAndDestroy;
					}
				}
				catch (Exception e)
				{
					_logger.Warning(e, "Error while destroying and creating port");
				}
			}

			await Task.Delay(250).ConfigureAwait(false);
		}
		var newAddedPorts = serialPortHardware.GetPorts()
			.Except(originalPorts)
			.Where(p => p > 0);
		if (newAddedPorts.IsNotEmpty())
		{
			var addedPort = Port;
			var newPortLIst = newAddedPorts.ToList();
			if (!newPortLIst.Contains(Port))
			{
				foreach (var item in newPortLIst)
				{
					if (portChangedApproval.Invoke(Port, item))
					{
						addedPort = item!;
						break;
					}
				}

				// addedPort still equal to Port means portChangedApproval accepted no candidate.
				if (addedPort == Port)
				{
					_logger.Error($"Error port never came back {Port}");
					return Result.Failure($"Error port never came back {Port}");
				}
			}
			try
			{
				Result createAndDestroy =
					await DestroyAndCreate(addedPort, true)
						.ConfigureAwait(false);
				if (createAndDestroy.IsSuccess)
				{
					// Port is updated only after the new port has opened, so a failed attempt
					// keeps the old number.
					if (Port != addedPort)
					{
						Port = addedPort;
					}
					return createAndDestroy;
				}
			}
			catch (Exception e)
			{
				_logger.Warning(e, "Error while destroying and creating port");
			}
		}

		// Reached when no port appeared, or when the final reopen failed or threw.
		watch.Stop();
		return Result.Failure("Port never came back");
	}

	/// <summary>
	/// Under the write lock, opens the port if it is closed, appends NEWLINE and writes, ignoring
	/// flush errors. Open failures return ComPortNotOpen without a cause, while exceptions from the
	/// write return it with the cause.
	/// </summary>
	public async Task<Result<ResultEmpty, TelroFenException>> RequestNoReply(byte[] command)
	{
		try
		{
			using (await _portWriteLock.WaitAsyncAndScope().ConfigureAwait(false))
			{
				if (!_serialPort.IsOpen)
				{
					if (Open().IsFailure)
					{
						return TelroFenExceptions.ComPortNotOpen(_serialPort.PortName);
					}
				}

				if (Stream == null)
				{
					return TelroFenExceptions.ComPortNotOpen(_serialPort.PortName);
				}

				_logger.Verbose("SerialPort {port} sending command {command}",
					_serialPort.PortName, command);
				var formedCommand = command.Concat(NEWLINE);
				await Stream.WriteAsync(formedCommand.ToArray()).ConfigureAwait(false);
				try
				{
					Stream.Flush();
				}
				catch
				{ }
			}
		}
		catch (Exception e)
		{
			return TelroFenExceptions.ComPortNotOpen(_serialPort.PortName, e);
		}

		return ResultEmpty.Empty;
	}

	/// <summary>
	/// ReadTimeout applies to each ReadByte, so the wait restarts with every byte received, and
	/// non-message bytes can stretch the call past responseTimeout. Blocking reads run on a
	/// thread-pool task. After each byte, Who.ParseData and then ExtractMessage may both rewrite
	/// the buffer by reference, and the first non-null message ends the loop.
	/// </summary>
	public async Task<Result<VLB_Message, TelroFenException>> WaitMessage(int responseTimeout = 5_000)
	{
		byte[] currentLine = [];
		byte[] incomingData = [];
		TelroFenException? error = null;
		VLB_Message? msg = null;
		using (await _portReadLock.WaitAsyncAndScope().ConfigureAwait(false))
		{
			if (Stream == null)
			{
				return TelroFenExceptions.ComPortNotOpen(_serialPort.PortName);
			}

			// Set the Response Timeout
			Stream.ReadTimeout = responseTimeout;

			await Task.Run(() =>
				{
					while (true)
					{
						try
						{
							var nextByte = Stream.ReadByte();
							if (nextByte == -1)
							{
								Thread.Sleep(25);
								continue;
							}

							currentLine = currentLine.Concat((byte)nextByte);
							incomingData = currentLine;

							// Check for who identification
							Who.ParseData(ref currentLine);

							var vlb = _protocol.ExtractMessage(ref currentLine);
							if (vlb != null)
							{
								msg = vlb;
								break;
							}

							// Cleared whenever the byte completed no message, so incomingData is
							// non-empty only on the success path that logs it.
							incomingData = [];
						}
						catch (TimeoutException e)
						{
							// A read that waits longer than responseTimeout for a single byte
							// lands here.
							error = TelroFenExceptions.ComPortTimeout(_serialPort.PortName, e);
							break;
						}
						catch (Exception e)
						{
							error = TelroFenExceptions.ComPortResponse(_serialPort.PortName, e);
							break;
						}
					}
				})
				.ConfigureAwait(false);
		}

		if (error == null)
		{
			_logger.Verbose("SerialPort {port} received success response: {currentLine}", _serialPort.PortName,
				incomingData.ToHex());
			// The loop exits only after setting error or msg, so msg is non-null here.
			return msg!;
		}

		_logger.Error("SerialPort {port} received failed error: {error}", _serialPort.PortName, error);
		return error;
	}

	/// <summary>
	/// Probes up to retry times, pausing 500 ms before each attempt; a retry of zero or less
	/// returns the unknown-processor error at once. Each attempt sends "a" plus its carriage
	/// return, and RequestNoReply appends another, so three bytes go out. It then sends the
	/// application-info request and classifies the reply text by platform marker. Failed sends and
	/// unrecognised replies or failed pulls use up one retry, and an exception ends probing.
	/// </summary>
	public async Task<Result<ThermostatConfiguration, TelroFenException>>
		DetectWhoIsTalkingAndGetThermostatInfo(int retry = 5)
	{
		try
		{
			var retried = 0;
			while (retried < retry)
			{
				await Task.Delay(500).ConfigureAwait(false);
				_logger.Error($"Cancel file transfer for info: {retried} on {_serialPort.PortName}");
				var r1 = await WriteRead("a\r"u8.ToArray()
					, 500 /* 1 secs = 1,000 ms */).ConfigureAwait(false);

				if (r1.IsFailure)
				{
					_logger.Error($"Failed to send file tansfer abort: {retried} on {_serialPort.PortName}");
				}
				else
				{
					var r2 = await WriteRead(Lib.Communication.Protocols.VLB.VLB_Commands
								.GetApplicationInfo(COM_PORT_ADDRESS)
								.Encode(_protocol)
							, 2000 /* 1 secs = 1,000 ms */).ConfigureAwait(false);
					if (r2.IsFailure)
					{
						_logger.Error($"Failed to send application info: {retried} on {_serialPort.PortName}");
					}
					else
					{
						// A restricted-access status ends probing immediately, without further
						// retries, and marks Who as USB locked.
						if (r2.Value.IsVLB_Message()
						    && r2.Value
							    .TrimVLB_Message()
							    .ToVLB_Message()
							    .ToVLB_MessageReadResponse()
							    .StatusEnum == VLB_ErrorCode.VLB_ERROR_RESTRICTED_ACCESS)
						{
							_logger.Error($"[{_serialPort.PortName}] device App USB locked, cannot use device.");
							Who.CurrentCommandProcessor = Lib.Enums.CommandProcessor.CMD_PROCESSOR_APP_USB_LOCKED;
							return (TelroFenException)TelroFenExceptions
								.ComPortNotUsable(Lib.Enums.CommandProcessor.CMD_PROCESSOR_APP_USB_LOCKED);
						}

						var whoString = Encoding.UTF8.GetString(r2.Value);
						if (whoString.IndexOf(VLB_Who.PLATFORM_TRC) != -1)
						{
							Who.CurrentCommandProcessor = Lib.Enums.CommandProcessor.CMD_PROCESSOR_APP;
							var r = await this.PullThermostatInfo(_wifiHelper, _protocol);
							if (r.IsSuccess)
							{
								return r.Value;
							}
						}
						// This is a separate if, not else if. When a TRC reply's info pull fails,
						// the same text is still checked for GAMMA and, if that is absent, for the
						// two bootloader markers.
						if (whoString.IndexOf(VLB_Who.PLATFORM_GAMMA) != -1)
						{
							Who.CurrentCommandProcessor = Lib.Enums.CommandProcessor.CMD_PROCESSOR_APP;
							var r = await this.PullThermostatInfo(_wifiHelper, _protocol);
							if (r.IsSuccess)
							{
								return r.Value;
							}
						}
						else if (whoString.IndexOf(VLB_Who.PLATFORM_BOOT1) != -1)
						{
							// Bootloader replies carry the thermostat info in the reply text
							// itself, so no further request is sent.
							Who.CurrentCommandProcessor = Lib.Enums.CommandProcessor.CMD_PROCESSOR_MINIBOOTLOADER;
							return whoString.ExtractThermostatInfo();
						}
						else if (whoString.IndexOf(VLB_Who.PLATFORM_BOOT2) != -1)
						{
							Who.CurrentCommandProcessor = Lib.Enums.CommandProcessor.CMD_PROCESSOR_AUTOBOOTLOADER;
							return whoString.ExtractThermostatInfo();
						}
					}
				}

				retried++;
			}
		}
		catch (Exception e)
		{
			_logger.Error(e, "[" + _serialPort.PortName + "] DetectWhoIsTalkingAndGetThermostatInfo");
		}

		// Reached after every attempt fails or after an exception.
		Who.CurrentCommandProcessor = Lib.Enums.CommandProcessor.CMD_PROCESSOR_UNKNOWN;
		return (TelroFenException)TelroFenExceptions
			.ComPortNotUsable(Lib.Enums.CommandProcessor.CMD_PROCESSOR_UNKNOWN);
	}

	/// <summary>
	/// Discards pending input before writing, so the code read next answers this block rather than
	/// older bytes. It then releases the write lock and waits for that code.
	/// </summary>
	public async Task<Result<ASCII_Code, TelroFenException>>
		SendYModemData(byte[] data, int responseTimeout = 5_000)
	{
		try
		{
			using (await _portWriteLock.WaitAsyncAndScope().ConfigureAwait(false))
			{
				if (!_serialPort.IsOpen)
				{
					if (Open().IsFailure)
					{
						_logger.Error($"[{_serialPort.PortName}] SendYModemData no port open");
						return TelroFenExceptions.ComPortNotOpen(_serialPort.PortName);
					}
				}

				if (Stream == null)
				{
					_logger.Error($"[{_serialPort.PortName}] WaitYModemCode no port");
					return TelroFenExceptions.ComPortNotOpen(_serialPort.PortName);
				}

				_serialPort.DiscardInBuffer();
				await Stream
					.WriteAsync(data)
					.ConfigureAwait(false);
				try
				{
					await Stream.FlushAsync().ConfigureAwait(false);
				}
				catch
				{ }
			}
		}
		catch (Exception e)
		{
			_logger.Error(e, $"[{_serialPort.PortName}] SendYModemData Exception received");
			return TelroFenExceptions.ComPortNotOpen(_serialPort.PortName, e);
		}

		return await WaitYModemCode(responseTimeout)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// Bounded both by the stopwatch and by the per-read timeout. Each byte joins a buffer given to
	/// Who.ParseData, but only the byte just read is tested. The first byte whose value is a
	/// defined ASCII_Code is returned, and any other byte is skipped.
	/// </summary>
	public async Task<Result<ASCII_Code, TelroFenException>> WaitYModemCode
		(int timeout = 5_000 /* 1 secs = 1,000 ms */)
	{
		var watch = new Stopwatch();

		using (await _portReadLock.WaitAsyncAndScope().ConfigureAwait(false))
		{
			if (Stream == null)
			{
				_logger.Error($"[{_serialPort.PortName}] WaitYModemCode no port");
				return TelroFenExceptions.ComPortNotOpen(_serialPort.PortName);
			}

			// Set the Response Timeout
			Stream.ReadTimeout = timeout;
			watch.Start();
			try
			{
				byte[] currentData = [];
				byte[] buff = new byte[1];
				while (watch.ElapsedMilliseconds < timeout)
				{
					if (await Stream.ReadAsync(buff.AsMemory(0, 1)).ConfigureAwait(false) <= 0)
					{
						await Task.Delay(5);
						continue;
					}

					currentData = currentData.Concat(buff);
					// Check for who identification
					Who.ParseData(ref currentData);
					// Trimming keeps the buffer from growing without limit while non-code bytes
					// stream in.
					if (currentData.Length > 1024)
					{
						currentData = currentData.Right(-512);
					}

					if (Enum.IsDefined(typeof(ASCII_Code), buff[0]))
					{
						ASCII_Code code = (ASCII_Code)buff[0];
						_logger.Verbose($"SerialPort {_serialPort.PortName} received success YModem ASCII Code: {code}");
						return code;
					}
				}
			}
			catch (Exception e)
			{
				// Any exception while reading ends the wait with a Generic error rather than the
				// no-code error.
				_logger.Error(e, $"[{_serialPort.PortName}] WaitYModemCode code answer error");
				return TelroFenExceptions.Generic("error while reading YModem code answer", e);
			}
		}

		_logger.Error($"[{_serialPort.PortName}] WaitYModemCode no code answer received");
		return TelroFenExceptions.YModemNoAsciiCodeReceived();
	}

	/// <summary>
	/// Tries up to three sends and throws the last error if all of them fail; WaitYModemData
	/// catches it as a TelroFenException. SendRawData takes only the write lock, so this can run
	/// while the caller holds the read lock.
	/// </summary>
	private async Task SendAsciiCode(ASCII_Code code)
	{
		TelroFenException? lastError = null;
		for (int i = 0; i < 3; i++)
		{
			var result = await SendRawData(code.ToArray()).ConfigureAwait(false);
			if (result.IsSuccess)
			{
				return;
			}

			lastError = result.Error;
		}

		throw lastError;
	}

	/// <summary>
	/// Feeds bytes one at a time to YModemBlockHelper.FromArray, which may consume them by
	/// reference. A failure result aborts, and a null value means the block is still incomplete. A
	/// complete block with a good CRC is ACKed and returned. A bad CRC is NAKed, the buffer is
	/// cleared, and the call ends with the no-block error.
	/// </summary>
	public async Task<Result<YModemBlock, TelroFenException>>
		WaitYModemData(int timeout = 5_000 /* 1 secs = 1,000 ms */)
	{
		byte[] currentData = [];
		TelroFenException? error = null;
		YModemBlock? block = null;
		var watch = new Stopwatch();
		using (await _portReadLock.WaitAsyncAndScope().ConfigureAwait(false))
		{
			if (Stream == null)
			{
				_logger.Error($"[{_serialPort.PortName}] WaitYModemData no port");
				return TelroFenExceptions.ComPortNotOpen(_serialPort.PortName);
			}

			// Set the Response Timeout
			Stream.ReadTimeout = timeout;
			watch.Start();
			while (watch.ElapsedMilliseconds < timeout)
			{
				try
				{
					var nextByte = Stream.ReadByte();
					if (nextByte == -1)
					{
						Thread.Sleep(5);
						continue;
					}

					currentData = currentData.Concat((byte)nextByte);

					Result<YModemBlock, TelroFenException> blockResult =
						YModemBlockHelper.FromArray(ref currentData);
					if (blockResult.IsFailure)
					{
						error = blockResult.Error;
						break;
					}

					if (blockResult.Value != null)
					{
						if (!blockResult.Value.ValidateCRC())
						{
							// On a given CRC error we send a UNAK in the response.
							await SendAsciiCode(ASCII_Code.ASCII_NAK);
							currentData = [];
							_logger.Verbose(
								$"SerialPort {_serialPort.PortName} received Invalid YModem CRC: " +
								$"0x{blockResult.Value.DataCRC():X4} and given CRC: 0x{blockResult.Value.Crc:X4}");
							break;
						}

						// As responding is a low priority job, we do not block waiting for a response.
						await SendAsciiCode(ASCII_Code.ASCII_ACK)
							.ConfigureAwait(false);
						block = blockResult.Value;
						break;
					}
				}
				catch (TimeoutException)
				{
					// A timeout leaves error null, so it is reported as no block received.
					break;
				}
				catch (TelroFenException e)
				{
					error = e;
					break;
				}
				catch (Exception e)
				{
					error = TelroFenExceptions.ComPortResponse(_serialPort.PortName, e);
					break;
				}
			}

			if (error == null)
			{
				if (block != null) return block;
				error = TelroFenExceptions.YModemBlockNoBlockReceived();
			}
		}

		_logger.Error($"SerialPort {_serialPort.PortName} received failed error: {error}");
		return error;
	}

	/// <summary>
	/// Same path as RequestNoReply, but the bytes are written exactly as given, with no carriage
	/// return, and flushed asynchronously.
	/// </summary>
	public async Task<Result<ResultEmpty, TelroFenException>> SendRawData(byte[] data)
	{
		try
		{
			using (await _portWriteLock.WaitAsyncAndScope().ConfigureAwait(false))
			{
				if (!_serialPort.IsOpen)
				{
					if (Open().IsFailure)
					{
						_logger.Error($"[{_serialPort.PortName}] SendRawData no port open");
						return TelroFenExceptions.ComPortNotOpen(_serialPort.PortName);
					}
				}

				if (Stream == null)
				{
					_logger.Error($"[{_serialPort.PortName}] SendRawData no port");
					return TelroFenExceptions.ComPortNotOpen(_serialPort.PortName);
				}

				await Stream
					.WriteAsync(data)
					.ConfigureAwait(false);
				try
				{
					await Stream.FlushAsync().ConfigureAwait(false);
				}
				catch
				{ }
			}
		}
		catch (Exception e)
		{
			_logger.Error(e, $"[{_serialPort.PortName}] SendRawData exception");
			return TelroFenExceptions.ComPortNotOpen(_serialPort.PortName, e);
		}

		return ResultEmpty.Empty;
	}

	/// <summary>
	/// Collects every byte until the token is cancelled and returns them all. The 1 s read timeout
	/// is swallowed so the cancellation check runs at least that often. Cancellation during the
	/// delay exits through the outer catches and still returns the bytes read so far. Any other
	/// read error discards them and returns a Generic error.
	/// </summary>
	public async Task<Result<byte[], TelroFenException>> ReadData(CancellationToken token)
	{
		using (await _portReadLock.WaitAsyncAndScope().ConfigureAwait(false))
		{
			if (!_serialPort.IsOpen)
			{
				if (Open().IsFailure)
				{
					_logger.Error($"[{_serialPort.PortName}] ReadData no port open");
					return TelroFenExceptions.ComPortNotOpen(_serialPort.PortName);
				}
			}

			byte[] data = [];
			if (Stream == null)
			{
				_logger.Error($"[{_serialPort.PortName}] ReadData no port");
				return TelroFenExceptions.ComPortNotOpen(_serialPort.PortName);
			}

			try
			{
				Stream.ReadTimeout = 1000;
				while (!token.IsCancellationRequested)
				{
					try
					{
						var nextByte = Stream.ReadByte();
						if (nextByte == -1)
						{
							await Task.Delay(5, token).ConfigureAwait(false);
							continue;
						}

						data = data.Concat((byte)nextByte);
						Who.ParseData(ref data);
					}
					catch (TimeoutException)
					{ }
					catch (Exception e)
					{
						_logger.Error(e, $"[{_serialPort.PortName}] ReadData read exception");
						return TelroFenExceptions.Generic($"[{_serialPort.PortName}] Error while reading serial port",
							e);
					}
				}
			}
			catch (TaskCanceledException)
			{ }
			catch (OperationCanceledException)
			{ }
			catch (Exception e)
			{
				_logger.Error(e, $"[{_serialPort.PortName}] ReadData exception");
				return new TelroFenException(e, $"[{_serialPort.PortName}] error while reading ReadData");
			}

			return data;
		}
	}

	/// <summary>
	/// Sends with a trailing carriage return, then reads until a byte read times out. That timeout
	/// is the normal end and returns whatever arrived, so a call lasts at least responseTimeout
	/// after the last byte; an empty array means nothing answered.
	/// </summary>
	public async Task<Result<byte[], TelroFenException>> WriteRead(byte[] send, int responseTimeout = 1000)
	{
		var requestResult = await RequestNoReply(send).ConfigureAwait(false);
		if (requestResult.IsFailure)
		{
			return requestResult.Error;
		}

		using (await _portReadLock.WaitAsyncAndScope().ConfigureAwait(false))
		{
			if (Stream == null)
			{
				return TelroFenExceptions.ComPortNotOpen(_serialPort.PortName);
			}

			// Set the Response Timeout
			Stream.ReadTimeout = responseTimeout;

			return await Task.Run<Result<byte[], TelroFenException>>(() =>
				{
					System.Collections.Generic.List<byte> list = [];
					while (true)
					{
						try
						{
							var nextByte = Stream.ReadByte();
							if (nextByte == -1)
							{
								// End of stream also ends the read, returning the bytes collected
								// so far.
								break;
							}

							list.Add((byte)nextByte);
						}
						catch (TimeoutException)
						{
							return list.ToArray();
						}
						catch (Exception e)
						{
							return TelroFenExceptions.ComPortResponse(_serialPort.PortName, e);
						}
					}

					return list.ToArray();
				})
				.ConfigureAwait(false);
		}
	}

#region IDisposable
	/// <summary>
	/// Closes and disposes the port, logging any error instead of throwing it.
	/// </summary>
	public void Dispose()
	{
		try
		{
			_serialPort?.Close();
			_serialPort?.Dispose();
		}
		catch (Exception ex)
		{
			_logger.Error($"Error while disposing serial port: {_serialPort?.PortName} with exception: {ex}");
		}

		GC.SuppressFinalize(this);
	}
#endregion
}
