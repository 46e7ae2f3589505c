/*
 * Drives one connected thermostat through an ordered list of package steps. It switches the device
 * between the application, mini bootloader and auto bootloader command processors, moves files
 * over YModem, validates packages, detects Zigbee and reads or writes Wifi settings.
 * ProcessPackageSteps walks the steps, dispatches on the step's runtime type, and sets each step's
 * State and Duration while publishing events on the device's event bus. Static semaphores let only
 * one device at a time run a reboot and cap how many file-transfer steps run at once. Each wait
 * method subscribes to a response event, starts a timed background serial read, sends a menu
 * command, then races the event against the reader ending.
 */
using CSharpFunctionalExtensions;
using Redbus;
using TelroFen.Lib.AppGeneral;
using TelroFen.Lib.Communication.Protocols.VLB;
using TelroFen.Lib.Communication.Protocols.VLB.Interfaces;
using TelroFen.Lib.Communication.SerialPort.Comm;
using TelroFen.Lib.Communication.Wifi;
using TelroFen.Lib.Communication.Wifi.Responses;
using TelroFen.Lib.Communication.YModem;
using TelroFen.Lib.Configuration;
using TelroFen.Lib.ControlFlows.Package;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Enums;
using TelroFen.Lib.Events;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Utils;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using TelroFen.Lib.Exceptions;

namespace TelroFen.Lib.ControlFlows
{

    public class ControlFlow : IDisposable
    {
        /// <summary>
        /// Static, so the limit is shared by every ControlFlow instance in the process; the default
        /// of 2 means at most two devices run a mini bootloader or bootloader step at the same
        /// time.
        /// </summary>
        private static int _maxSimultanousFileTransfer = 2;
        /// <summary>
        /// Initial and maximum count are both the limit, so all slots start free.
        /// ProcessPackageSteps reads this field at each acquisition.
        /// </summary>
        private static SemaphoreSlim _fileUploadLock = new SemaphoreSlim(_maxSimultanousFileTransfer, _maxSimultanousFileTransfer);
        public static int MaxSimultanousFileTransfer {
            get => _maxSimultanousFileTransfer;
            set
            {
                // Only the value is stored; the semaphore below is rebuilt to match it.
                _maxSimultanousFileTransfer = value;
                // A new semaphore replaces the field, so acquisitions made after the set use the
                // new limit.
                _fileUploadLock = new SemaphoreSlim(_maxSimultanousFileTransfer, _maxSimultanousFileTransfer);
            } 
        }


        /// <summary>
        /// Count 1 and static: the whole reboot portion of a reboot step runs for one device at a
        /// time across all instances.
        /// </summary>
        private static readonly SemaphoreSlim _rebootSemaphoreSlim = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Taken inside RebootWithFunc while the caller already holds _rebootSemaphoreSlim.
        /// SemaphoreSlim is not reentrant, so reusing the first semaphore here would wait on itself
        /// forever.
        /// </summary>
        private static readonly SemaphoreSlim _rebootWaitComeBackSemaphoreSlim = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Timeout used by WaitForFileUploadReady for both the event wait and its background serial
        /// read.
        /// </summary>
        public const int DEFAULT_WAIT_FILE_UPLOAD_READY_MS = 5000;
        /// <summary>
        /// Longer timeout used for PackageValidate steps, where ApplyPackageAndWait waits until the
        /// device reports the package valid or invalid.
        /// </summary>
        public const int DEFAULT_WAIT_PACKAGE_VALIDATION_MS = 45000;
        /// <summary>
        /// Bounds both the serial read and the wait for a ZigbeePresenceChangedEvent in
        /// DetectZigbee.
        /// </summary>
        public const int WAIT_ZIGBEE_DETECT_TIMEOUT_MS = 8000;

        /// <summary>
        /// Total number of SendFile calls UploadFile makes, counting the first one; only AppTooSlow
        /// failures lead to another try.
        /// </summary>
        private const int MAX_FILE_UPLOAD_ATTEMPT = 3;

        private readonly IVLB_Protocol _protocol;
        private readonly WifiHelper _wifiHelper;
        /// <summary>
        /// Subscriptions made elsewhere on the device event bus; this class only releases them, in
        /// Dispose.
        /// </summary>
        private readonly SubscriptionToken[] _tokens;
        private readonly DeviceContext _deviceContext;

        /// <summary>
        /// Menu commands go to the device as the ASCII bytes of the enum's menu string.
        /// Encoding.ASCII turns any character above 0x7F into '?'.
        /// </summary>
        public static byte[] EncodeMenuCommand(MINI_BOOTLOADER_COMMANDS cmd) => EncodeRawMenuCommand(cmd.GetMenuString());
        public static byte[] EncodeMenuCommand(AUTO_BOOTLOADER_COMMANDS cmd) => EncodeRawMenuCommand(cmd.GetMenuString());
        public static byte[] EncodeRawMenuCommand(string cmd) => System.Text.Encoding.ASCII.GetBytes(cmd);

        /// <summary>
        /// Only stores its arguments; it makes no subscriptions and sends nothing to the device.
        /// </summary>
        public ControlFlow(DeviceContext deviceContext, IVLB_Protocol protocol, WifiHelper wifiHelper, params SubscriptionToken[] tokens)
        {
            _protocol = protocol;
            _wifiHelper = wifiHelper;
            _tokens = tokens;
            _deviceContext = deviceContext;
        }

        #region Public package steps processing

        /// <summary>
        /// Runs the steps in list order and stops early only in three cases: a failed reboot to
        /// mini bootloader, a failed reboot to auto bootloader, or an exception. Failed uploads,
        /// downloads, validations and reboots to application just mark the step CompletedWithError,
        /// and the loop goes on. So a Success result can still hold failed or canceled steps, and
        /// callers must inspect each step's State.
        /// </summary>
        public async Task<Result> ProcessPackageSteps(IList<PackageStep> steps, CancellationToken cancellationToken = default)
        {
            for (int i = 0; i < steps.Count; i++)
            {
                try
                {
                    // Cancellation is checked only at the top of each step. Example: with 5 steps,
                    // cancel while index 1 runs; index 1 finishes, then indexes 2 to 4 become
                    // Canceled and the method returns Success.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        for (; i < steps.Count; i++)
                        {
                            steps[i].State = PackageStepState.Canceled;
                        }
                        break;
                    }
                    var step = steps[i];

                    //this switch case between steps is part of the Uploader ControlFlow probably because we see issues,
                    //now they said we need to wait if we have error but no problem will wait everytime to remove special case
                    if (i > 0)
                    {
                        // A fixed 2.5 s gap before every step except the first. Because it takes
                        // the token, canceling during the gap throws; the catch below turns that
                        // into Failure, with no Canceled states set.
                        await Task.Delay(2500, cancellationToken).ConfigureAwait(false);
                    }

                    // Published for every step before dispatch, including steps that are then
                    // marked Skiped.
                    _deviceContext.DeviceContextEventBus.Publish(new StepChangedEvent());

                    switch (step)
                    {
                        // Skipped when the device already reports the mini bootloader processor. A
                        // skipped step publishes no ControlFlowEvent and leaves Duration unset.
                        case PackageStepRebootToMiniBootloader rebootToMiniBootloaderPackageStep:
                            {
                                if (_deviceContext.SerialPortComm.Who.CurrentCommandProcessor == CommandProcessor.CMD_PROCESSOR_MINIBOOTLOADER)
                                {
                                    rebootToMiniBootloaderPackageStep.State = PackageStepState.Skiped;
                                    break;
                                }

                                rebootToMiniBootloaderPackageStep.State = PackageStepState.InProgress;
                                var eventRebootToMiniBootloader = ControlFlowEvent.Create(rebootToMiniBootloaderPackageStep);
                                _deviceContext.DeviceContextEventBus.Publish(eventRebootToMiniBootloader);

                                //We remove access to event bus while using rebootSemaphoreSlim to not have reply to UI or other message when sending
                                //in the while reboot sequence
                                _deviceContext.DeviceContextEventBus.Publish(ControlFlowOnHoldEvent.Create(true));

                                using (var _rebootSemaphoreSlimLock = await _rebootSemaphoreSlim.WaitAsyncAndScope().ConfigureAwait(false))
                                {
                                    _deviceContext.DeviceContextEventBus.Publish(ControlFlowOnHoldEvent.Create(false));

                                    // Duration covers only the mode switch, not the time spent
                                    // waiting for the semaphore.
                                    var watch = Stopwatch.StartNew();
                                    var result = await GoToMiniBootloader().ConfigureAwait(false);
                                    watch.Stop();
                                    step.Duration = watch.Elapsed;

                                    if (result.IsFailure)
                                    {
                                        rebootToMiniBootloaderPackageStep.State = PackageStepState.CompletedWithError;
                                        _deviceContext.DeviceContextEventBus.Publish(eventRebootToMiniBootloader);

                                        // Returning from inside the using scope releases the
                                        // reboot semaphore. Later steps are not run and keep
                                        // whatever State they had.
                                        return result;
                                    }
                                }

                                // The same event instance created at the start is published again,
                                // now with the step's final State.
                                step.State = PackageStepState.Completed;
                                _deviceContext.DeviceContextEventBus.Publish(eventRebootToMiniBootloader);
                            }
                            break;

                        case PackageStepMiniBootloader miniBootloaderPackageStep:
                            {
                                //We remove access to event bus while using rebootSemaphoreSlim to not have reply to UI or other message when sending
                                //in the while reboot sequence
                                _deviceContext.DeviceContextEventBus.Publish(ControlFlowOnHoldEvent.Create(true));

                                // File-transfer steps share the static cap, not the reboot
                                // semaphore, so they can overlap with another device's reboot.
                                using (var _fileUploadLockScope = await _fileUploadLock.WaitAsyncAndScope().ConfigureAwait(false))
                                {
                                    _deviceContext.DeviceContextEventBus.Publish(ControlFlowOnHoldEvent.Create(false));
                                    miniBootloaderPackageStep.State = PackageStepState.InProgress;
                                    var eventMiniBootloaderStep = ControlFlowPackageStepEvent.Create(miniBootloaderPackageStep);
                                    _deviceContext.DeviceContextEventBus.Publish(eventMiniBootloaderStep);

                                    var watch = Stopwatch.StartNew();
                                    // Uploads the auto bootloader image through the mini
                                    // bootloader menu. A failure here is recorded on the step but
                                    // does not stop the remaining steps.
                                    var result = await UploadAutoBootloader(miniBootloaderPackageStep).ConfigureAwait(false);
                                    watch.Stop();
                                    step.Duration = watch.Elapsed;

                                    step.State = result.IsFailure ? PackageStepState.CompletedWithError : PackageStepState.Completed;
                                    _deviceContext.DeviceContextEventBus.Publish(eventMiniBootloaderStep);
                                }
                            }
                            break;

                        case PackageStepRebootToBootloader rebootToBootloaderPackageStep:
                            {
                                // Skipped when the device already runs the auto bootloader, with
                                // no event published.
                                if (_deviceContext.SerialPortComm.Who.CurrentCommandProcessor == CommandProcessor.CMD_PROCESSOR_AUTOBOOTLOADER)
                                {
                                    rebootToBootloaderPackageStep.State = PackageStepState.Skiped;
                                    break;
                                }

                                rebootToBootloaderPackageStep.State = PackageStepState.InProgress;
                                var eventRebootToBootloader = ControlFlowEvent.Create(rebootToBootloaderPackageStep);
                                _deviceContext.DeviceContextEventBus.Publish(eventRebootToBootloader);

                                // Declared outside the lock scope so the result can be checked
                                // after the reboot semaphore is released. Unlike the mini
                                // bootloader case, this failure return happens with the lock
                                // already freed.
                                Result? rslt = null;
                                //We remove access to event bus while using rebootSemaphoreSlim to not have reply to UI or other message when sending
                                //in the while reboot sequence
                                _deviceContext.DeviceContextEventBus.Publish(ControlFlowOnHoldEvent.Create(true));

                                using (var _rebootSemaphoreSlimLock = await _rebootSemaphoreSlim.WaitAsyncAndScope().ConfigureAwait(false))
                                {
                                    _deviceContext.DeviceContextEventBus.Publish(ControlFlowOnHoldEvent.Create(false));

                                    var watch = Stopwatch.StartNew();
                                    rslt = await GoToAutoBootloader().ConfigureAwait(false);
                                    watch.Stop();
                                    step.Duration = watch.Elapsed;
                                }

                                // rslt is assigned whenever the scope completes without an
                                // exception, so the null test only guards the nullable type.
                                if (rslt != null && rslt.Value.IsFailure)
                                {
                                    rebootToBootloaderPackageStep.State = PackageStepState.CompletedWithError;
                                    _deviceContext.DeviceContextEventBus.Publish(eventRebootToBootloader);

                                    return rslt.Value;
                                }

                                rebootToBootloaderPackageStep.State = PackageStepState.Completed;
                                _deviceContext.DeviceContextEventBus.Publish(eventRebootToBootloader);
                            }
                            break;

                        // One step type covers several operations; the branch below is chosen by
                        // step.Type, and any failure only marks the step CompletedWithError.
                        case PackageStepBootloader bootloaderPackageStep:
                            {
                                //We remove access to event bus while using rebootSemaphoreSlim to not have reply to UI or other message when sending
                                //in the while reboot sequence
                                _deviceContext.DeviceContextEventBus.Publish(ControlFlowOnHoldEvent.Create(true));

                                using (var _fileUploadLockScope = await _fileUploadLock.WaitAsyncAndScope().ConfigureAwait(false))
                                {
                                    _deviceContext.DeviceContextEventBus.Publish(ControlFlowOnHoldEvent.Create(false));
                                    bootloaderPackageStep.State = PackageStepState.InProgress;
                                    var eventBootloaderStep = ControlFlowPackageStepEvent.Create(step);
                                    _deviceContext.DeviceContextEventBus.Publish(eventBootloaderStep);

                                    var watch = Stopwatch.StartNew();
                                    Result<ResultEmpty, TelroFenException> result;

                                    // Validation sends the step's menu command and waits for a
                                    // valid or invalid response, up to
                                    // DEFAULT_WAIT_PACKAGE_VALIDATION_MS, instead of waiting for a
                                    // ready-to-receive signal.
                                    if (step.Type == PackageStepType.PackageValidate)
                                    {
                                        //step here uploading the package and instead of wainting for uploading is ready, we will wait to have 
                                        // - an acknoledgment that package is valid IF the package if valid if not failure is reported
                                        // - successfull install of package if appliable 
                                        // ApplyPackageAndWait() will returns after update is completed

                                        var resultApply = await ApplyPackageAndWait(EncodeMenuCommand(bootloaderPackageStep.AutoBootloaderCommand), DEFAULT_WAIT_PACKAGE_VALIDATION_MS).ConfigureAwait(false);

                                        if (resultApply.IsFailure)
                                        {
                                            result = resultApply.Error;
                                        }
                                        else
                                        {
                                            // A device answer of invalid reaches here as false and
                                            // becomes a generic failure. A timeout or send error
                                            // keeps its own error from the branch above.
                                            result = resultApply.Value ? ResultEmpty.Empty : TelroFenExceptions.Generic("Package validation failed");
                                        }
                                    }
                                    else if (step.Type == PackageStepType.Logs)
                                    {
                                        // Logs go in the opposite direction: the device sends a
                                        // file and this side receives it.
                                        result = await DownloadAutoBootloaderFileMenuEntry(bootloaderPackageStep).ConfigureAwait(false);
                                    }
                                    else if (new PackageStepType[] { PackageStepType.Firmware, PackageStepType.Package }.Contains(step.Type))
                                    {

                                        // A downgrade is checked only for Firmware and Package
                                        // steps that set PackageDowngradeCheck. The skipped upload
                                        // is reported as a failure, so the step ends
                                        // CompletedWithError.
                                        if (step.PackageDowngradeCheck && _deviceContext.Thermostat.IsVersionDowngrade(step.Version))
                                        {
                                            result = TelroFenExceptions.ControlFlowFileUploadDowngradeSkipped(bootloaderPackageStep.Filename);
                                        }
                                        else
                                        {
                                            result = await UploadAutoBootloaderFileMenuEntry(bootloaderPackageStep).ConfigureAwait(false);
                                        }
                                    }
                                    else
                                    {
                                        // Every other step type uploads with no downgrade check.
                                        result = await UploadAutoBootloaderFileMenuEntry(bootloaderPackageStep).ConfigureAwait(false);
                                    } 
                                    watch.Stop();
                                    step.Duration = watch.Elapsed;

                                    bootloaderPackageStep.State = result.IsFailure ? PackageStepState.CompletedWithError : PackageStepState.Completed;
                                    _deviceContext.DeviceContextEventBus.Publish(eventBootloaderStep);
                                }
                            }
                            break;

                        case PackageStepRebootToApplication rebootToApplicationPackageStep:
                            {
                                // Skipped when the application is already running, with no event
                                // published.
                                if (_deviceContext.SerialPortComm.Who.CurrentCommandProcessor == CommandProcessor.CMD_PROCESSOR_APP)
                                {
                                    rebootToApplicationPackageStep.State = PackageStepState.Skiped;
                                    break;
                                }

                                rebootToApplicationPackageStep.State = PackageStepState.InProgress;
                                var eventRebootToApplication = ControlFlowEvent.Create(rebootToApplicationPackageStep);
                                _deviceContext.DeviceContextEventBus.Publish(eventRebootToApplication);

                                //We remove access to event bus while using rebootSemaphoreSlim to not have reply to UI or other message when sending
                                //in the while reboot sequence
                                _deviceContext.DeviceContextEventBus.Publish(ControlFlowOnHoldEvent.Create(true));

                                using (var _rebootSemaphoreSlimLock = await _rebootSemaphoreSlim.WaitAsyncAndScope().ConfigureAwait(false))
                                {
                                    _deviceContext.DeviceContextEventBus.Publish(ControlFlowOnHoldEvent.Create(false));

                                    var watch = Stopwatch.StartNew();
                                    var result = await GoToApplication().ConfigureAwait(false);
                                    watch.Stop();
                                    step.Duration = watch.Elapsed;

                                    // A failed return to the application is recorded but, unlike
                                    // the other reboot steps, does not end the loop.
                                    rebootToApplicationPackageStep.State = result.IsFailure ? PackageStepState.CompletedWithError : PackageStepState.Completed;
                                    _deviceContext.DeviceContextEventBus.Publish(eventRebootToApplication);
                                }
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Any exception ends the whole run. Only its message is kept, and the current
                    // step's State stays as it was, possibly InProgress.
                    return Result.Failure(e.Message);
                }
            }

            return Result.Success();
        }

        #endregion Public package steps processing

        #region PRIVATE: Specific steps functions
        /// <summary>
        /// Passed to WaitToComeBack to accept or refuse a device that reappears on a different
        /// port. Example: this device was on port 5 and comes back on 7 while another context
        /// already uses 7, so it is refused. oldPort is used only in the log text.
        /// </summary>
        private bool DeviceComPortChangedApproval(int oldPort, int newPort)
        {
            //here if old port number are talking about another device, we already have this port number
            //so currently we can have 2 devcie with the same com port
            //we will prevent this by saying no reconnection because we have no guarantee it will be the same device
            var deviceManager = StaticServiceProvider.Provider.GetRequiredService<DeviceManager>();
            // Reference comparison skips this device's own context, so coming back on the port it
            // already holds is approved.
            foreach (DeviceContext dc in deviceManager.AllDeviceContexts)
            {
                if (dc != _deviceContext && dc.Port == newPort)
                {
                    StaticServiceProvider.Provider.GetService<ILogger>()?.Error($"Device {oldPort} trying to come back with other device com port {newPort}, do not allow this.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shared by every mode switch. The request delegate reports only whether the command was
        /// sent. When it was, the result is WaitToComeBack's outcome, called with 10_000 as its
        /// timeout argument; otherwise it is "Reboot Failed".
        /// </summary>
        private async Task<Result> RebootWithFunc(Func<Task<bool>> request)
        {
            using var _rebootLock = await _rebootWaitComeBackSemaphoreSlim.WaitAsyncAndScope().ConfigureAwait(false);
            
            if (await request.Invoke().ConfigureAwait(false))
                return await _deviceContext.SerialPortComm.WaitToComeBack(10_000, DeviceComPortChangedApproval).ConfigureAwait(false);
            else
                return Result.Failure("Reboot Failed");
        }


        /// <summary>
        /// Sends a VLB request encoded with this instance's protocol. No reply is awaited, so
        /// success here means only that the send succeeded before the come-back wait.
        /// </summary>
        private async Task<Result> SwitchModeVLB(VLB_MessageReadRequest request)
        {
            return await RebootWithFunc(async () =>
            {
                var result = await _deviceContext.SerialPortComm.RequestNoReply(request.Encode(_protocol));
                return result.IsSuccess;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Same as SwitchModeVLB but writes raw menu bytes, as the bootloaders expect.
        /// </summary>
        private async Task<Result> SwitchModeMenu(byte[] menuEntry)
        {
            return await RebootWithFunc(async () =>
            {
                var result = await _deviceContext.SerialPortComm.SendRawData(menuEntry);
                return result.IsSuccess;

            }).ConfigureAwait(false);
        }
        #endregion

        #region PRIVATE: File Ymodem Download/Upload

        /// <summary>
        /// Only Logs steps can be downloaded. Any other type returns ControlFlowWrongType before
        /// anything is sent to the device.
        /// </summary>
        private async Task<Result<ResultEmpty, TelroFenException>> DownloadAutoBootloaderFileMenuEntry(PackageStepBootloader step)
        {
            AUTO_BOOTLOADER_COMMANDS cmd;
            if (step.Type == PackageStepType.Logs)
            {
                cmd = AUTO_BOOTLOADER_COMMANDS.DOWNLOAD_LOGS;
            }
            else
            {
                return TelroFenExceptions.ControlFlowWrongType(step.Type);
            }

            // The menu command asks the device to start sending; if it cannot be written, no
            // receive is attempted.
            var resultCommand = await SendMenuCommand(cmd).ConfigureAwait(false);
            if (resultCommand.IsFailure)
            {
                return resultCommand.Error;
            }

            //Wait a little so that BR can kick off file send.
            await Task.Delay(500).ConfigureAwait(false);

            return await DownloadFile(step).ConfigureAwait(false);
        }

        /// <summary>
        /// Order matters: optional Zigbee check, then menu command and ready handshake, then a 1 s
        /// pause, then the YModem upload.
        /// </summary>
        private async Task<Result<ResultEmpty, TelroFenException>> UploadAutoBootloaderFileMenuEntry(PackageStepBootloader step)
        {
            if (step.AutoBootloaderCommand == AUTO_BOOTLOADER_COMMANDS.UPDATE_ZIGBEE)
            {
                //we force detection of ZigBee so we have current presence state
                var resultPresence = await DetectZigbee().ConfigureAwait(false);

                // A failed detection, NONE and UNKNOWN all abort. The upload is never started, so
                // the ready handshake is not sent.
                if (resultPresence.IsFailure || (resultPresence.Value == ZigbeePresence.ZIGBEE_PRESENCE_NONE) || (resultPresence.Value == ZigbeePresence.ZIGBEE_PRESENCE_UNKNOWN))
                {
                    //we force uploading event - to publish UI and reporting
                    var eventUploadingStep = ControlFlowFileTransferProgressEvent.Create(step, BlockCounter.Empty, BlockCounter.Empty);
                    // A progress event with empty block counters is published so listeners still
                    // get one transfer event for this step.
                    _deviceContext.DeviceContextEventBus.Publish(eventUploadingStep);

                    return TelroFenExceptions.Generic("Zigbee not found on thermostat");
                } 
            }

            var resultFileReady = await WaitForFileUploadReady(step.AutoBootloaderCommand).ConfigureAwait(false);
            if (resultFileReady.IsFailure)
            {
                return resultFileReady.Error;
            }

            //Wait a little so that BR can kick off file receive.
            await Task.Delay(1000).ConfigureAwait(false);

            // UploadFile retries only AppTooSlow failures and replaces any final error with a
            // generic upload failure.
            return await UploadFile(step).ConfigureAwait(false);
        }
        #endregion

        #region PRIVATE Binary Reset to App
        /// <summary>
        /// Device info is refreshed only when the switch succeeded. A failed who query is ignored,
        /// and the switch result is returned either way.
        /// </summary>
        private async Task<Result> GoToApplication()
        {
            // Leaving the auto bootloader uses its QUIT_TO_APP menu entry rather than a VLB
            // command.
            var result = await SwitchModeMenu(EncodeMenuCommand(AUTO_BOOTLOADER_COMMANDS.QUIT_TO_APP)).ConfigureAwait(false);
            if (result.IsSuccess)
            {
                //Add some delay so that who info is valid
                await Task.Delay(2000).ConfigureAwait(false);
                var whoResult = await _deviceContext.SerialPortComm.DetectWhoIsTalkingAndGetThermostatInfo().ConfigureAwait(false);
                if (whoResult.IsSuccess)
                {
                    _deviceContext.UpdateThermostatInfos(whoResult.Value);
                }
            }
            return result;
        }

        /// <summary>
        /// The command depends on the current processor: a VLB request from the application, a menu
        /// entry from the mini bootloader. Any other processor, including the auto bootloader
        /// itself, returns Success without sending anything.
        /// </summary>
        private async Task<Result> GoToAutoBootloader()
        {
            Result<ThermostatConfiguration, TelroFenException> whoResult;

            switch (_deviceContext.SerialPortComm.Who.CurrentCommandProcessor)
            {
                case CommandProcessor.CMD_PROCESSOR_APP:
                    var bbResult = await SwitchModeVLB(VLB_Commands.GoToAutoBootloader(SerialPortComm.COM_PORT_ADDRESS)).ConfigureAwait(false);

                    //Add some delay so that who info is valid
                    await Task.Delay(2000).ConfigureAwait(false);
                    // Unlike GoToApplication, device info is re-queried after the delay even if
                    // the switch failed, so the stored processor reflects whatever the device
                    // reports now.
                    whoResult = await _deviceContext.SerialPortComm.DetectWhoIsTalkingAndGetThermostatInfo().ConfigureAwait(false);
                    if (whoResult.IsSuccess)
                    {
                        _deviceContext.UpdateThermostatInfos(whoResult.Value);
                    }

                    // The switch result is returned, not the who result; a failed who query only
                    // leaves the thermostat info unchanged.
                    return bbResult;


                case CommandProcessor.CMD_PROCESSOR_MINIBOOTLOADER:
                    var miniBbResult = await SwitchModeMenu(EncodeMenuCommand(MINI_BOOTLOADER_COMMANDS.QUIT_TO_AUTO_BOOTLOADER)).ConfigureAwait(false);

                    //Add some delay so that who info is valid
                    await Task.Delay(2000).ConfigureAwait(false);
                    whoResult = await _deviceContext.SerialPortComm.DetectWhoIsTalkingAndGetThermostatInfo().ConfigureAwait(false);
                    if (whoResult.IsSuccess)
                    {
                        _deviceContext.UpdateThermostatInfos(whoResult.Value);
                    }

                    return miniBbResult;
                default:
                    return Result.Success();
            }
        }
        #endregion

        #region PRIVATE Mini Bootloader

        /// <summary>
        /// Always sends the VLB command, regardless of the current processor. The caller skips this
        /// step when the mini bootloader is already running.
        /// </summary>
        private async Task<Result> GoToMiniBootloader()
        {
            // Device info is refreshed after the delay whatever bbResult is, and bbResult alone
            // decides the outcome.
            var bbResult = await SwitchModeVLB(VLB_Commands.GoToMiniBootloader(SerialPortComm.COM_PORT_ADDRESS)).ConfigureAwait(false);

            //Add some delay so that who info is valid
            await Task.Delay(2000).ConfigureAwait(false);
            var whoResult = await _deviceContext.SerialPortComm.DetectWhoIsTalkingAndGetThermostatInfo().ConfigureAwait(false);
            if (whoResult.IsSuccess)
            {
                _deviceContext.UpdateThermostatInfos(whoResult.Value);
            }

            return bbResult;
        }
        #endregion

        #region PRIVATE Auto Bootloader

        /// <summary>
        /// Writes the bytes as they are, with no reply handling; callers that need a response
        /// subscribe to bus events before calling this.
        /// </summary>
        public async Task<Result<ResultEmpty, TelroFenException>> SendMenuCommand(byte[] data) => await _deviceContext.SerialPortComm.SendRawData(data).ConfigureAwait(false);
        public async Task<Result<ResultEmpty, TelroFenException>> SendMenuCommand(AUTO_BOOTLOADER_COMMANDS cmd) => await SendMenuCommand(EncodeMenuCommand(cmd)).ConfigureAwait(false);

        public async Task<Result<ResultEmpty, TelroFenException>> WaitForFileUploadReady(AUTO_BOOTLOADER_COMMANDS cmd) => await WaitForFileUploadReady(EncodeMenuCommand(cmd), DEFAULT_WAIT_FILE_UPLOAD_READY_MS).ConfigureAwait(false);
        public async Task<Result<ResultEmpty, TelroFenException>> WaitForFileUploadReady(MINI_BOOTLOADER_COMMANDS cmd) => await WaitForFileUploadReady(EncodeMenuCommand(cmd), DEFAULT_WAIT_FILE_UPLOAD_READY_MS).ConfigureAwait(false);

        /// <summary>
        /// The event subscription is made before the reader starts and the command is sent, so a
        /// response read right away is not missed. The method succeeds only after both the ready
        /// response event and the later YModem ready feedback.
        /// </summary>
        public async Task<Result<ResultEmpty, TelroFenException>> WaitForFileUploadReady(byte[] cmd, int timeout_ms = DEFAULT_WAIT_FILE_UPLOAD_READY_MS)
        {
            var promise = new TaskCompletionSource<bool>();

            using(_deviceContext.DeviceContextEventBus.SubscribeAndScope<GammaResponseEvent>(
                (e) =>
                {
                    // Only the ready-to-receive response resolves the wait. TrySetResult ignores
                    // repeated responses.
                    if (e != null && e.Response == GammaResponse.GAMMA_RESP_READY_TO_RCV_FILE)
                    {
                        promise.TrySetResult(true);
                    } 
                }
            ))
            {
                // The token bounds the background read; with the default, ReadData is cancelled
                // after 5000 ms.
                var cancelToken = new CancellationTokenSource(timeout_ms);
                // ReadData runs on the thread pool so the reads that feed GammaResponseEvent go on
                // while this method awaits the send and the race.
                var readerTask = Task.Run(() => _deviceContext.SerialPortComm.ReadData(cancelToken.Token));

                // Disposed on every exit from this block, including the early returns. It cancels
                // the reader and awaits it so nothing else is reading the serial port when the
                // YModem stage starts, then disposes the token.
                await using var cancelReader = new ScopeActionAsync(async () =>
                {
                    cancelToken.Cancel();
                    await readerTask;
                    cancelToken.Dispose();
                });

                var resultSendMenuCommand = await SendMenuCommand(cmd).ConfigureAwait(false);
                if (resultSendMenuCommand.IsFailure)
                {
                    return resultSendMenuCommand.Error;
                }
              
                // If the reader task finishes first, which happens when the timeout cancels it,
                // the wait is reported as a timeout. If the event wins, the reader is still
                // running until cancelReader stops it.
                if (await Task.WhenAny(promise.Task, readerTask).ConfigureAwait(false) == readerTask)
                    return TelroFenExceptions.ControlFlowTimeout($"Waiting on file upload ready");
            }
            // Runs after the subscription and the reader are gone. It is bounded separately, by
            // YModemFileTransfer.DEFAULT_WAIT_C_CHAR.
            return await _deviceContext.YModemFileTransfer.WaitForFileTransferReadyFeedback(timeout_ms: YModemFileTransfer.DEFAULT_WAIT_C_CHAR).ConfigureAwait(false);            
        }

        /// <summary>
        /// Sends with the big block size. Example: AppTooSlow on try 1 and try 2, then any failure
        /// on try 3, stops with nb_try at 3. Any failure other than AppTooSlow stops after that
        /// attempt.
        /// </summary>
        public async Task<Result<ResultEmpty, TelroFenException>> UploadFile(PackageStep step)
        {
            Result<ResultEmpty, TelroFenException> resultNotHandled = ResultEmpty.Empty;
            int nb_try = 0;
            do
            {
                resultNotHandled = await _deviceContext.YModemFileTransfer.SendFile(step, YModemBlockSize.BIG_BLOCK_SIZE).ConfigureAwait(false);
            }
            while (++nb_try < MAX_FILE_UPLOAD_ATTEMPT && (resultNotHandled.IsFailure && (resultNotHandled.Error.SpecialMarker == TelroFenException.SpecialExceptionMarker.AppTooSlow)));
            
            // Whatever the last failure was, it is replaced by ControlFlowFileUploadFailed naming
            // the file, or an empty string when Filename is null. The original error detail is not
            // returned.
            return resultNotHandled.IsFailure ? TelroFenExceptions.ControlFlowFileUploadFailed(step.Filename ?? String.Empty) : ResultEmpty.Empty;
        }

        public async Task<Result<ResultEmpty, TelroFenException>> DownloadFile(PackageStep step)
        {
            // Passes straight through to the YModem receive, with no retry or error mapping.
            return await _deviceContext.YModemFileTransfer.ReceiveFile(step).ConfigureAwait(false);
        }

        /// <summary>
        /// Same subscribe, read, send and race pattern as WaitForFileUploadReady. The first valid
        /// or invalid response wins, and there is no YModem stage afterwards.
        /// </summary>
        public async Task<Result<bool, TelroFenException>> ApplyPackageAndWait(byte[] cmd, int timeout_ms = DEFAULT_WAIT_PACKAGE_VALIDATION_MS)
        {
            var promise = new TaskCompletionSource<bool>();
            using (_deviceContext.DeviceContextEventBus.SubscribeAndScope<GammaResponseEvent>(
                (e) =>
                {
                    // Null events are ignored, and so are responses other than valid or invalid,
                    // so the wait continues until one of those or the timeout.
                    if (e == null) return;
                    if (e.Response == GammaResponse.GAMMA_RESP_PACKAGE_VALID || e.Response == GammaResponse.GAMMA_RESP_PACKAGE_INVALID)
                    {
                        promise.TrySetResult(e.Response == GammaResponse.GAMMA_RESP_PACKAGE_VALID);
                    }
                }
            ))
            {
                var cancelToken = new CancellationTokenSource(timeout_ms);
                var readerTask = Task.Run(() => _deviceContext.SerialPortComm.ReadData(cancelToken.Token));

                await using var cancelReader = new ScopeActionAsync(async () =>
                {
                    cancelToken.Cancel();
                    await readerTask;
                    cancelToken.Dispose();
                });

                var resultSendMenuCommand = await SendMenuCommand(cmd).ConfigureAwait(false);

                if (resultSendMenuCommand.IsFailure)
                {
                    return resultSendMenuCommand.Error;
                }
                if (await Task.WhenAny(promise.Task, readerTask).ConfigureAwait(false) == readerTask)
                    return TelroFenExceptions.ControlFlowTimeout($"Waiting on file upload ready");
            }
            // Reached only when the event won the race, so the task is already complete and Result
            // does not block. It gives true for valid and false for invalid.
            return promise.Task.Result;
        }

        /// <summary>
        /// Used by the mini bootloader step: the mini bootloader's update menu entry and ready
        /// handshake, then the same retrying upload.
        /// </summary>
        public async Task<Result<ResultEmpty, TelroFenException>> UploadAutoBootloader(PackageStepMiniBootloader step)
        {
            var resultFileReady = await WaitForFileUploadReady(MINI_BOOTLOADER_COMMANDS.UPDATE_AUTO_BOOTLOADER).ConfigureAwait(false);
            if (resultFileReady.IsFailure)
            {
                return resultFileReady.Error;
            }

            return await UploadFile(step).ConfigureAwait(false);
        }


        #endregion

        #region Zigbee Presence Detection

        /// <summary>
        /// Any failure to send returns that error. The reader ending before an event arrives, after
        /// WAIT_ZIGBEE_DETECT_TIMEOUT_MS, is reported as a timeout.
        /// </summary>
        public async Task<Result<ZigbeePresence, TelroFenException>> DetectZigbee()
        {
            //forece unknown to have a detection
            _deviceContext.SerialPortComm.Who.ForceUnknownZigbeePresence();

            var promise = new TaskCompletionSource<ZigbeePresence>();

            // Any ZigbeePresenceChangedEvent completes the wait with its Current value. There is
            // no filter, and later events are ignored by TrySetResult.
            using var scope = _deviceContext.DeviceContextEventBus.SubscribeAndScope<ZigbeePresenceChangedEvent>((e) => { promise.TrySetResult(e.Current); });
            {
                var cancelToken = new CancellationTokenSource(WAIT_ZIGBEE_DETECT_TIMEOUT_MS);
                var readerTask = Task.Run(() => _deviceContext.SerialPortComm.ReadData(cancelToken.Token));

                await using var cancelReader = new ScopeActionAsync(async () =>
                {
                    cancelToken.Cancel();
                    await readerTask;
                    cancelToken.Dispose();
                });

                var resultSendMenuCommand = await SendMenuCommand(AUTO_BOOTLOADER_COMMANDS.DETECT_ZIGBEE).ConfigureAwait(false);
                if (resultSendMenuCommand.IsFailure)
                {
                    // The reader is stopped here before returning. cancelReader then cancels and
                    // awaits again on scope exit, which only finds a finished task.
                    cancelToken.Cancel();
                    await readerTask;
                    return resultSendMenuCommand.Error;
                }
            
                var readerTaskOrpromise = await Task.WhenAny(promise.Task, readerTask).ConfigureAwait(false);

                // A timeout becomes an error; otherwise the presence value from the event, which
                // may itself be NONE or UNKNOWN, is returned as success.
                return readerTaskOrpromise == readerTask ? TelroFenExceptions.ControlFlowTimeout($"Waiting on Zigbee Presence timeout") : promise.Task.Result;
            }
        }
        #endregion

        #region Wifi
        /// <summary>
        /// Delegates to the Wifi helper's ping over this device's serial connection.
        /// </summary>
        public async Task<Result> DetectWifi()
        {
            return await _wifiHelper.Ping(_deviceContext.SerialPortComm).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes settings in a fixed order: salt, Wifi, network, BACnet, time. It stops at the
        /// first failure, and posts already made are not reverted.
        /// </summary>
        public async Task<Result<ResultEmpty, TelroFenException>> SendWifiConfig(DeviceContextWifiOptions deviceContextOptions, UploaderConfiguration.WifiOptions globalOptions)
        {
            var encoder = new WifiOptionsEncoder(deviceContextOptions, globalOptions, _deviceContext.SerialPortComm, _wifiHelper);

            // GocSalt runs first here and in ExtractWifiConfig, before any post or get on the same
            // encoder.
            var resultGoc = await encoder.GocSalt().ConfigureAwait(false);
            if (resultGoc.IsFailure)
            {
                return resultGoc.Error;
            }

            var resultWifi = await encoder.PostWifi().ConfigureAwait(false);
            if (resultWifi.IsFailure)
            {
                return resultWifi.Error;
            }

            var resultNetwork = await encoder.PostNetwork().ConfigureAwait(false);
            if (resultNetwork.IsFailure)
            {
                return resultNetwork.Error;
            }

            var resultBACnet = await encoder.PostBACnet().ConfigureAwait(false);
            if (resultBACnet.IsFailure)
            {
                return resultBACnet.Error;
            }

            var resultTime = await encoder.PostTime().ConfigureAwait(false);
            return resultTime.IsFailure ? resultTime.Error : ResultEmpty.Empty;
        }
        #endregion

        #region Device Context Wifi Additional types
        /// <summary>
        /// Reads module info, Wifi, network and time, in that order, applying each response to
        /// deviceOptions.Module as soon as it arrives. If a later read fails, the earlier values
        /// stay applied. BACnet is written by SendWifiConfig but not read here.
        /// </summary>
        public async Task<Result<ResultEmpty, TelroFenException>> ExtractWifiConfig(DeviceContextWifiOptions deviceOptions, UploaderConfiguration.WifiOptions globalOptions)
        {
            // Rejected before the encoder is built or anything is sent to the device.
            if (deviceOptions == null)
            {
                return TelroFenExceptions.Generic("Cannot save data into null options");
            }

            var encoder = new WifiOptionsEncoder(deviceOptions, globalOptions, _deviceContext.SerialPortComm, _wifiHelper);

            var resultGoc = await encoder.GocSalt().ConfigureAwait(false);
            if (resultGoc.IsFailure)
            {
                return resultGoc.Error;
            }

            var resultInfo = await encoder.GetInfo().ConfigureAwait(false);
            if (resultInfo.IsFailure)
            {
                return resultInfo.Error;
            }
            deviceOptions.Module.ApplyResponse(resultInfo.Value);

            var resultWifi = await encoder.GetWifi().ConfigureAwait(false);
            if (resultWifi.IsFailure)
            {
                return resultWifi.Error;
            }
            deviceOptions.Module.ApplyResponse(resultWifi.Value);

            var resultNetwork = await encoder.GetNetwork().ConfigureAwait(false);
            if (resultNetwork.IsFailure)
            {
                return resultNetwork.Error;
            }
            deviceOptions.Module.ApplyResponse(resultNetwork.Value);

            var resultTime = await encoder.GetTime().ConfigureAwait(false);
            if (resultTime.IsFailure)
            {
                return resultTime.Error;
            }
            deviceOptions.Module.ApplyResponse(resultTime.Value);

            return ResultEmpty.Empty;
        }
        #endregion

        /// <summary>
        /// Only unsubscribes the tokens given to the constructor; a null token array is tolerated.
        /// The static semaphores are shared by all instances and are left alone.
        /// </summary>
        public void Dispose()
        {
            _tokens?.ForEach(token => _deviceContext.DeviceContextEventBus.Unsubscribe(token));
        }
    }
}
