/*
 * Sends and receives a single file over a serial port with the YModem protocol and publishes
 * progress events on a device event bus. SendFile builds a start block and the data blocks, sends
 * the start block, waits for the device's ready text, and passes each data block through
 * SendBlock. It then sends EOT and an empty batch-ending block. ReceiveFile keeps sending the
 * ready command until the first packet arrives, reads the file name and size from it, and writes
 * data blocks until that size is reached. It then expects EOT, acknowledges it, and reads the
 * batch-ending block. Both transfers take the same one-slot semaphore, so one instance runs only
 * one transfer at a time.
 */
using CSharpFunctionalExtensions;
using Microsoft.Extensions.DependencyInjection;
using Redbus.Interfaces;
using Serilog;
using TelroFen.Lib.AppGeneral;
using TelroFen.Lib.Communication.SerialPort.Comm;
using TelroFen.Lib.ControlFlows;
using TelroFen.Lib.ControlFlows.Package;
using TelroFen.Lib.Events;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Utils;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Math = System.Math;

namespace TelroFen.Lib.Communication.YModem
{

    public class YModemFileTransfer
    {
        /// <summary>
        /// Default timeout in milliseconds for WaitForFileTransferReadyFeedback; each of its up to
        /// two reads gets its own timer of this length.
        /// </summary>
        public const int DEFAULT_WAIT_C_CHAR = 3000;
        /// <summary>
        /// Pause in milliseconds between ready commands sent by ReceiveFile's background loop while
        /// it waits for the first packet.
        /// </summary>
        public const int SEND_C_CHAR_INTERVAL_MS = 1000;

        private readonly IEventBus _deviceContextEventBus;
        private readonly SerialPortComm _port;
        /// <summary>
        /// One-slot semaphore held for the whole of SendFile and ReceiveFile, so a second transfer
        /// on the same instance waits until the first has released it.
        /// </summary>
        private readonly SemaphoreSlim _fileLock;


        public YModemFileTransfer(IEventBus deviceContextEventBus, SerialPortComm port)
        {
            // A null bus or port makes the constructor throw a plain Exception, not a
            // TelroFenException.
            _deviceContextEventBus = deviceContextEventBus ?? throw new Exception("Need valid event bus");
            _port = port ?? throw new Exception("Need a valid port to use the YModem class");

            _fileLock = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Sends one block and treats an ACK or EOT reply as accepted. On acceptance it advances
        /// progressBlockCounter, which is how consecutive calls keep block numbers in step. A
        /// failed send or a NAK is retried: with retry = 3 the loop sends up to four times, because
        /// --retry is tested at 2, 1, 0 and then -1.
        /// </summary>
        protected async Task<Result<ResultEmpty, TelroFenException>> SendBlock(YModemBlock block, BlockCounter progressBlockCounter, int retry = 3)
        {
            var logger = StaticServiceProvider.Provider.GetService<ILogger>();

            if (block?.Header == null)
            {
                logger.Verbose($"[com{_port.Port}] Block Header is null");
                return TelroFenExceptions.Generic($"[com{_port.Port}] Block Header is null");
            }

            // The header's block number must equal the counter's ByteCounter, so blocks must be
            // sent in the order they were numbered and none may be skipped.
            if (block.Header.BlockNumber != progressBlockCounter.ByteCounter)
            {
                logger.Error($"[com{_port.Port}] Block number mismatch: {block.Header.BlockNumber} != {progressBlockCounter.ByteCounter}");
                return TelroFenExceptions.Generic($"[com{_port.Port}] Error into the current block sequence!");
            }

            logger.Verbose($"[com{_port.Port}] Send block 0x: {block.ToArray().ToHex()}");

            Result<ASCII_Code, TelroFenException> response;
            do
            {
                logger.Verbose($"[com{_port.Port}] Send block retry left: {retry}");
                // Each attempt waits up to 5000 ms for the device's reply code.
                response = await _port.SendYModemData(block.ToArray(), 5000).ConfigureAwait(false);
            }
            while ((response.IsFailure || response.Value == ASCII_Code.ASCII_NAK) && --retry >= 0);

            if (response.IsFailure)
            {
                logger.Error($"SendYModemData IsFailure");
                return TelroFenExceptions.Generic($"[com{_port.Port}] SendYModemData IsFailure", response.Error);
            }

            // A NAK only reaches this switch once every retry is used up. A reply code with no
            // case here has no default branch, so it falls through and is treated as accepted,
            // just like ACK and EOT.
            switch (response.Value)
            {
                case ASCII_Code.ASCII_SOH:
                case ASCII_Code.ASCII_STX:
                    logger.Warning($"[com{_port.Port}] Start request, does it make any sense???");
                    return TelroFenExceptions.Generic($"[com{_port.Port}] Start request, does it make any sense???");
                case ASCII_Code.ASCII_NAK:   // An error occurred, ask to do it again
                    logger.Warning($"[com{_port.Port}] Transfer never did reach properly");
                    return TelroFenExceptions.Generic($"[com{_port.Port}] Transfer never did reach properly");
                case ASCII_Code.ASCII_CAN:
                    logger.Warning($"[com{_port.Port}] Transfer canceled");
                    return TelroFenExceptions.Generic($"[com{_port.Port}] Transfer canceled");

                case ASCII_Code.ASCII_EOT:
                    logger.Debug($"[com{_port.Port}] Transfer ok");
                    break;

                case ASCII_Code.ASCII_ACK:      // Transfer ok
                    logger.Debug($"[com{_port.Port}] Transfer ok");
                    break;
            }

            // The counter advances only after acceptance, so a rejected block can be sent again
            // under the same number.
            progressBlockCounter.Increment();

            return ResultEmpty.Empty;
        }

        public async Task<Result<ResultEmpty, TelroFenException>> SendFile(PackageStep step, YModemBlockSize blockSize = YModemBlockSize.BIG_BLOCK_SIZE)
        {
            var logger = StaticServiceProvider.Provider.GetService<ILogger>();
            using var scopeFileLock =
                await _fileLock.WaitAsyncAndScope().ConfigureAwait(false);


            // Only the path's existence is checked. The name goes into the start block, while the
            // block contents come from step.FileData.Data.
            if (!File.Exists(step.Filename))
                return TelroFenExceptions.YModemFileNameInvalid(step.Filename ?? string.Empty);

            // The same counter is handed to FileStartBlock and SplitData when they number the
            // blocks. It is also the value reported in the final Ended event.
            var blockBuilderCounter = new BlockCounter(0);

            var startMessageBlock = YModemBlockHelper.FileStartBlock(step.Filename, blockBuilderCounter);
            var blockData = YModemBlockHelper.SplitData(step.FileData.Data, blockBuilderCounter, blockSize).ToArray();


            // Total progress is the data blocks plus the start block; for example, 10 data blocks
            // give 11.
            var totalPacketNumber = new BlockCounter(blockData.Length + 1); // +1 because of the star block
            var progressEvent = ControlFlowFileTransferProgressEvent.Create(step, blockBuilderCounter, totalPacketNumber);
            // SendBlock checks each block's number against this counter and advances it after each
            // accepted block, starting from zero with the start block.
            var progressBlockCounter = new BlockCounter(0);

            // One event object is reused: every call overwrites BlockNumber and Stage on it and
            // then publishes it again.
            void NotifyProgress(ControlFlowFileTransferProgressEventStage stage, BlockCounter packetNumber)
            {
                logger.Verbose($"[com{_port.Port}] Progress: {packetNumber.IntCounter} / {progressEvent.TotalPacketNumber.IntCounter}");
                progressEvent.BlockNumber = packetNumber;
                progressEvent.Stage = stage;
                _deviceContextEventBus.Publish(progressEvent);

            }

            NotifyProgress(ControlFlowFileTransferProgressEventStage.Started, progressBlockCounter);

            // Send File stats with name and length
            var startMessageResponse = await SendBlock(startMessageBlock, progressBlockCounter).ConfigureAwait(false);
            if (startMessageResponse.IsFailure)
            {
                logger.Error($"[com{_port.Port}] !!!!!!!! Start block failure!");
                return Result.Failure<ResultEmpty, TelroFenException>(startMessageResponse.Error);
            }
            logger.Verbose($"[com{_port.Port}] Start block send success");

            // Wait for the device to get ready to receive the file.
            var waitForDevice2ReadyToDownloadFile = await WaitForFileTransferReadyFeedback().ConfigureAwait(false);
            if (waitForDevice2ReadyToDownloadFile.IsFailure)
            {
                logger.Error($"[com{_port.Port}] !!!!!!!! Wait file transfer ready failure!");
                return Result.Failure<ResultEmpty, TelroFenException>(waitForDevice2ReadyToDownloadFile.Error);
            }
            logger.Verbose($"[com{_port.Port}] File transfer ready ok");

            NotifyProgress(ControlFlowFileTransferProgressEventStage.Progress, progressBlockCounter);


            // Send the file according to block size
            foreach (var block in blockData)
            {
                // Send the block
                var blockResponse = await SendBlock(block, progressBlockCounter).ConfigureAwait(false);
                if (blockResponse.IsFailure)
                {
                    logger.Error($"[com{_port.Port}] !!!!!!!! Block transfer failure {progressBlockCounter.IntCounter}!");
                    return Result.Failure<ResultEmpty, TelroFenException>(blockResponse.Error);
                }
                logger.Verbose($"[com{_port.Port}] File transfer block ok");

                NotifyProgress(ControlFlowFileTransferProgressEventStage.Progress, progressBlockCounter);
            }

            // EOT is sent up to 10 times until an ACK comes back. Failures inside the loop are
            // only logged, and the last response decides the method's result.
            var eot = ASCII_Code.ASCII_EOT.ToArray();
            Result<ASCII_Code, TelroFenException> fileFinishResponse;
            var eotsend = 0;
            do
            {
                fileFinishResponse = await _port.SendYModemData(eot, 5000).ConfigureAwait(false);
                if (fileFinishResponse.IsFailure)
                {
                    logger.Error($"[com{_port.Port}] !!!!!!!! EOT failure!");
                }
                eotsend++;
            }
            while (eotsend < 10 && (fileFinishResponse.IsFailure || fileFinishResponse.Value != ASCII_Code.ASCII_ACK));

            if (fileFinishResponse.IsFailure)
            {
                logger.Error($"[com{_port.Port}] !!!!!!!! EOT failure on all attemps");
            }
            else
            {
                if (fileFinishResponse.Value != ASCII_Code.ASCII_ACK) logger.Error($"[com{_port.Port}] !!!!!!!! EOT received Value: {fileFinishResponse.Value} await {ASCII_Code.ASCII_ACK}");
                else logger.Verbose($"[com{_port.Port}] EOT ok");
            }


            // Send final out bloc with empty name and 0 fileSize
            var batchEndingBlock = YModemBlockHelper.EndBatchFileStartBlock();
            // The counter goes back to zero so the batch-ending block passes SendBlock's
            // block-number check.
            progressBlockCounter = new BlockCounter(0);
            eotsend = 0;
            Result<ResultEmpty, TelroFenException> lastPacketResponse;
            // Up to three attempts, each with SendBlock's own retries. The outcome is only logged
            // and does not change the returned result.
            do
            {

                lastPacketResponse = await SendBlock(batchEndingBlock, progressBlockCounter).ConfigureAwait(false);
                if (lastPacketResponse.IsFailure)
                {
                    logger.Error($"[com{_port.Port}] !!!!!!!! Block end failure!");
                }
                eotsend++;
            }
            while (eotsend < 3 && lastPacketResponse.IsFailure);

            if (lastPacketResponse.IsFailure)
            {
                logger.Error($"[com{_port.Port}] !!!!!!!! Block end failure all attemps!");
            }
            else
            {
                logger.Verbose($"[com{_port.Port}] Block end ok");
            }

            // Ended reports blockBuilderCounter rather than progressBlockCounter.
            NotifyProgress(ControlFlowFileTransferProgressEventStage.Ended, blockBuilderCounter);

            // Success depends only on the EOT being acknowledged; a failed batch-ending block
            // still returns success.
            return fileFinishResponse.IsSuccess && fileFinishResponse.Value == ASCII_Code.ASCII_ACK ?
                ResultEmpty.Empty :
                TelroFenExceptions.Generic("");
        }


        /// <summary>
        /// Reads from the port until timeout_ms elapses. If that read succeeds with no bytes, it
        /// prompts the device with the character 'j' and reads once more with a new timer, so the
        /// wait can last up to twice timeout_ms. The received bytes are upper-cased as ASCII and
        /// checked first for the device's failure text, then for the ready menu string.
        /// </summary>
        public async Task<Result<ResultEmpty, TelroFenException>> WaitForFileTransferReadyFeedback(int timeout_ms = DEFAULT_WAIT_C_CHAR)
        {
            var logger = StaticServiceProvider.Provider.GetService<ILogger>();

            using var scopeCancelToken = new CancellationTokenSource(timeout_ms);

            if (_port == null) return TelroFenExceptions.Generic("Port is null");

            var rx = await _port.ReadData(scopeCancelToken.Token).ConfigureAwait(false);
            if (rx.IsSuccess && rx.Value.Length == 0)
            {
                using var scopeCancelToken2 = new CancellationTokenSource(timeout_ms);
                await _port.SendRawData(new byte[] { Convert.ToByte('j') }).ConfigureAwait(false);
                rx = await _port.ReadData(scopeCancelToken2.Token).ConfigureAwait(false);
            }

            if (rx.IsSuccess)
            {
                // Do not rename this it's important to identify the error
                if (Encoding.ASCII.GetString(rx.Value).ToUpper().Contains("FAILED TO RECEIVE THE FILE!"))
                {
                    logger.Error($"[com{_port.Port}] WaitForFileTransferReadyFeedback cancel on device side, we were too slow to complete");
                    return TelroFenExceptions.YModemApplicationTooSlow();
                }
                else
                {
                    logger.Verbose($"[com{_port.Port}] WaitForFileTransferReadyFeedback received: {Encoding.ASCII.GetString(rx.Value).ToUpper()}");
                    // The ready string may appear anywhere in the received text, in any case. Text
                    // that arrives without it is still reported as a ControlFlowTimeout.
                    return Encoding.ASCII.GetString(rx.Value).ToUpper().Contains(BootloaderMenuCommands.MENU_FILE_FEEDBACK_READY.GetMenuString().ToUpper()) ?
                    ResultEmpty.Empty : TelroFenExceptions.ControlFlowTimeout($"[com{_port.Port}] Waiting on file upload ready feedback");
                }

            }


            // A failed read is passed back with its own error.
            logger.Warning($"[com{_port.Port}] WaitForFileTransferReadyFeedback failure: {rx.Error.ToString()} ");
            return rx.Error;

        }

        /// <summary>
        /// Receives one file into step.Filename. Any TelroFenException or other exception raised
        /// after the file is created makes it send CAN to the device and return a failure instead
        /// of throwing.
        /// </summary>
        public async Task<Result<ResultEmpty, TelroFenException>> ReceiveFile(PackageStep step)
        {
            var logger = StaticServiceProvider.Provider.GetService<ILogger>();

            // Checked before taking the lock, so a bad step returns at once without waiting on
            // another transfer.
            if (step == null || string.IsNullOrWhiteSpace(step.Filename))
                return TelroFenExceptions.YModemFileNameInvalid(step?.Filename ?? string.Empty);

            using var scopeFileLock =
                await _fileLock.WaitAsyncAndScope().ConfigureAwait(false);

            var blockBuilderCounter = new BlockCounter(0);

            // Shared by the background ready loop and this method. It is cleared when the first
            // packet arrives, in each catch, and by cleanReady, which also waits for the loop task
            // when the scope ends.
            var sendReadyFeedback = true;
            Task sendReadyTask = null;
            using var cleanReady = new ScopeAction(() =>
            {
                sendReadyFeedback = false;
                sendReadyTask?.Wait();
            });

            // Throws instead of returning, so the catch blocks below send CAN and turn the error
            // into the result.
            void ValidateBlockNumber(YModemBlock block)
            {
                if (block.Header.BlockNumber != blockBuilderCounter.ByteCounter)
                    throw TelroFenExceptions.YModemBlockBadBlockNumber(block.Header.BlockNumber, blockBuilderCounter.IntCounter);
            }

            // Keeps sending the ready command until the flag is cleared. It uses Thread.Sleep
            // between sends, so it holds its thread-pool thread while pausing.
            async Task SendReadyFeedbackTask()
            {
                var cmd = Encoding.UTF8.GetBytes(BootloaderMenuCommands.MENU_FILE_FEEDBACK_READY.GetMenuString());
                while (sendReadyFeedback)
                {
                    await _port.SendRawData(cmd).ConfigureAwait(false);
                    Thread.Sleep(SEND_C_CHAR_INTERVAL_MS);
                }
            }

            try
            {
                // File.Create creates or truncates the target before anything is received, so a
                // failed transfer can leave an empty or partial file.
                using var fileStream = File.Create(step.Filename);

                sendReadyTask = Task.Run(SendReadyFeedbackTask);

                var firstPacketResponse = await _port.WaitYModemData(5000).ConfigureAwait(false);
                // Cleared as soon as WaitYModemData returns, whether it succeeded or failed.
                sendReadyFeedback = false;

                if (firstPacketResponse.IsFailure)
                    throw firstPacketResponse.Error;

                var firstPacket = firstPacketResponse.Value;
                ValidateBlockNumber(firstPacket);

                // Extract packet start info
                var fileInfo = YModemBlockHelper.ExtractFileStart(firstPacket.Data);
                if (fileInfo.IsFailure)
                    throw fileInfo.Error;

                var recFile = fileInfo.Value.Item1;
                var fileSize = fileInfo.Value.Item2;

                logger.Error($"[com{_port.Port}] Received files: {recFile} size: {fileSize}");

                blockBuilderCounter.Increment();

                var receivedSize = 0;
                // Assumes 1024-byte blocks plus the start block, and is used only as the progress
                // total. For example, a size of 2500 gives ceil(2.44) = 3, plus 1, so 4.
                var expectedPackets = (int)Math.Ceiling(fileSize / 1024.0F) + 1;
                logger.Error($"[com{_port.Port}] Expected packets: {expectedPackets} size rx: {receivedSize}");

                var progressEvent = ControlFlowFileTransferProgressEvent.Create(step, blockBuilderCounter, new BlockCounter(expectedPackets));
                void NotifyProgress(ControlFlowFileTransferProgressEventStage stage)
                {
                    progressEvent.Stage = stage;
                    _deviceContextEventBus.Publish(progressEvent);
                }

                NotifyProgress(ControlFlowFileTransferProgressEventStage.Started);

                // Each block is trimmed to the bytes still expected, so padding in the last block
                // is not written. With a size of 2500 and 1024-byte blocks, it writes 1024, 1024,
                // then 452. A size of 0 skips the loop.
                while (receivedSize < fileSize)
                {
                    var packetResponse = await _port.WaitYModemData(5000).ConfigureAwait(false);
                    if (packetResponse.IsFailure) throw packetResponse.Error;
                    var packet = packetResponse.Value;
                    ValidateBlockNumber(packet);
                    var bytesToWrite = Math.Min(fileSize - receivedSize, packet.Data.Length);
                    receivedSize += bytesToWrite;
                    fileStream.Write(packet.Data, 0, bytesToWrite);
                    logger.Error($"[com{_port.Port}] block: {packet.Header.BlockNumber} block size: {packet.Data.Length} size rx: {receivedSize}");
                    NotifyProgress(ControlFlowFileTransferProgressEventStage.Progress);

                    blockBuilderCounter.Increment();
                }

                logger.Error($"[com{_port.Port}] RX all: {receivedSize} out of {fileSize}");
                NotifyProgress(ControlFlowFileTransferProgressEventStage.Progress);

                fileStream.Flush();

                // Check if the device did call an end 
                var yModelCodeResponse = await _port.WaitYModemCode(5000).ConfigureAwait(false);
                if (yModelCodeResponse.IsFailure || yModelCodeResponse.Value != ASCII_Code.ASCII_EOT)
                    throw TelroFenExceptions.YModemNoEotReceived();
                logger.Error($"[com{_port.Port}] EOT received");

                var answer = await _port.SendRawData(ASCII_Code.ASCII_ACK.ToArray()).ConfigureAwait(false);
                if (answer.IsFailure) throw answer.Error;

                // A missing or invalid batch-ending block only logs a warning, and the transfer
                // still counts as successful.
                var endPacketResponse = await _port.WaitYModemData(5000).ConfigureAwait(false);
                if (endPacketResponse.IsFailure)
                {
                    logger.Warning($"[com{_port.Port}] We did not received the YModem end batch file header.");
                }
                else
                {
                    var endBatchResult = YModemBlockHelper.ValidateBatchEndingFileStart(endPacketResponse.Value.Data);
                    if (endBatchResult.IsFailure)
                    {
                        logger.Warning($"[com{_port.Port}] We did not received the YModem end batch file header.");
                    }
                }

                NotifyProgress(ControlFlowFileTransferProgressEventStage.Ended);

            }
            catch (TelroFenException e)
            {
                sendReadyFeedback = false;
                await _port.SendRawData(ASCII_Code.ASCII_CAN.ToArray()).ConfigureAwait(false);
                return e;

            }
            catch (Exception ex)
            {
                sendReadyFeedback = false;
                await _port.SendRawData(ASCII_Code.ASCII_CAN.ToArray()).ConfigureAwait(false);
                return TelroFenExceptions.Generic($"[com{_port.Port}] Fail to receive file", ex);
            }

            // Reached only when the try block finishes. cleanReady then stops the ready loop when
            // the method leaves its scope.
            logger.Error($"[com{_port.Port}] Clean terminated");
            return ResultEmpty.Empty;
        }
    }
}
