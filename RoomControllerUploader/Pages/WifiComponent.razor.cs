/*
 * Backs the Wi-Fi settings page. It binds four validated edit contexts to sections of
 * Configuration.Wifi, handles the section toggles, and saves or restores the Wi-Fi settings as a
 * .fmb file. Field edits, restores and COM port selection changes all reach SetUiDisabled through
 * GlobalEventBus. SetUiDisabled recomputes the two readiness flags and re-renders. When more than
 * one selected device has an authenticated Wi-Fi link, it also forces DHCP and switches BACnet/IP
 * and FDR off.
 */
namespace RoomControllerUploader.Pages
{
    using BlazorStrap;

    using CSharpFunctionalExtensions;

    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Forms;

    using Redbus;

    using RoomControllerUploader.Code;
    using RoomControllerUploader.WinUI;

    using TelroFen.Lib.Configuration;
    using TelroFen.Lib.Devices;
    using TelroFen.Lib.Events;
    using TelroFen.Lib.Exceptions;
    using TelroFen.Lib.Extensions;

    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Threading.Tasks;

    public partial class WifiComponent : BaseComponent
    {
        #region fields

        /// <summary>
        /// There is one edit context per configuration section, so each section's validation and
        /// modified state can be reset on its own by the toggle handlers below.
        /// </summary>
        private EditContext _editContextNetwork;
        private EditContext _editContextIPConfiguration;
        private EditContext _editContextBACNetIp;
        private EditContext _editContextDateTime;

        #endregion fields

        #region properties

        /// <summary>
        /// Only SetUiDisabled changes this, so it stays true until the first subscribed event
        /// arrives.
        /// </summary>
        public bool WifiNotReady { get; set; } = true;
        /// <summary>
        /// True when more than one selected device reports PresentAuthenticated. Like WifiNotReady,
        /// it stays true until SetUiDisabled first runs.
        /// </summary>
        public bool WifiMultipleDevicesDisabled { get; set; } = true;

        #endregion properties

        #region overrides

        protected override void OnInitialized()
        {
            // Each context wraps the live configuration object, so edits land directly in
            // Configuration.Wifi. Every field change publishes UIWifiValueChangedEvent, which this
            // component subscribes to below so readiness is re-evaluated.
            _editContextNetwork = new(Configuration.Wifi.Network);
            _editContextNetwork.EnableDataAnnotationsValidation();
            _editContextNetwork.OnFieldChanged += (evt, args) =>
            {
                GlobalEventBus.Publish(UIWifiValueChangedEvent.Empty);
            };

            _editContextIPConfiguration = new(Configuration.Wifi.IPConfiguration);
            _editContextIPConfiguration.EnableDataAnnotationsValidation();
            _editContextIPConfiguration.OnFieldChanged += (evt, args) =>
            {
                GlobalEventBus.Publish(UIWifiValueChangedEvent.Empty);
            };

            _editContextBACNetIp = new(Configuration.Wifi.BACNetIp);
            _editContextBACNetIp.EnableDataAnnotationsValidation();
            _editContextBACNetIp.OnFieldChanged += (evt, args) =>
            {
                GlobalEventBus.Publish(UIWifiValueChangedEvent.Empty);
            };

            _editContextDateTime = new(Configuration.Wifi.DateTime);
            _editContextDateTime.EnableDataAnnotationsValidation();
            _editContextDateTime.OnFieldChanged += (evt, args) =>
            {
                GlobalEventBus.Publish(UIWifiValueChangedEvent.Empty);
            };

            // The three subscriptions all lead to SetUiDisabled, and their tokens are kept in
            // SubscriptionTokens.
            SubscriptionTokens.AddMany(
                GlobalEventBus.SubscribeAsync<ComPortSelectionChangedEvent>(async _ =>
                {
                    await SetUiDisabled();
                }),
                GlobalEventBus.SubscribeAsync<WifiConfigurationRestoredEvent>(async _ =>
                {
                    await SetUiDisabled();
                }),
                GlobalEventBus.SubscribeAsync<UIWifiValueChangedEvent>(async _ =>
                {
                    await SetUiDisabled();
                }));
            


            base.OnInitialized();
        }

        #endregion overrides

        #region methods

        /// <summary>
        /// Choosing DHCP clears the modified state of the IP configuration context. Any other type
        /// leaves that state as it is.
        /// </summary>
        private async Task OnIPConfigurationTypeAction(WifiIPConfigurationType type)
        {
            Configuration.Wifi.IPConfiguration.Type = type;
            if (type == WifiIPConfigurationType.DHCP)
            {
                _editContextIPConfiguration.MarkAsUnmodified();
            }
        }

        private void OnIPConfigurationIPAddressIncrementAction()
        {
            Configuration.Wifi.IPConfiguration.IPAddressIncrement();
        }

        /// <summary>
        /// Unchecking clears the BACnet/IP context's modified state. Checking moves focus to the
        /// port input through JS interop.
        /// </summary>
        private async Task BACNetIpEnabledAction(bool isChecked)
        {
            Configuration.Wifi.BACNetIp.Enabled = isChecked;
            if (!isChecked)
            {
                _editContextBACNetIp.MarkAsUnmodified();
            }
            else
            {
                await JsFocusControl("bacnetip-port");
            }
        }
        private void OnBACNetIpInstanceNumberIncrementAction()
        {
            Configuration.Wifi.BACNetIp.InstanceNumberIncrement();
        }

        /// <summary>
        /// FDR shares the BACnet/IP edit context, so unchecking FDR also clears the modified state
        /// of every BACnet/IP field, not only the FDR ones.
        /// </summary>
        private async Task BACNetIpFDREnabledAction(bool isChecked)
        {
            Configuration.Wifi.BACNetIp.FDREnabled = isChecked;
            if (!isChecked)
            {
                _editContextBACNetIp.MarkAsUnmodified();
            }
            else
            {
                await JsFocusControl("bacnetip-bbmdipaddress");
            }
        }

        /// <summary>
        /// This follows the same pattern for NTP: unchecking resets the date/time context, and
        /// checking focuses the server input.
        /// </summary>
        private async Task OnDateTimeEnabledAction(bool isChecked)
        {
            Configuration.Wifi.DateTime.NTPEnabled = isChecked;
            if (!isChecked)
            {
                _editContextDateTime.MarkAsUnmodified();
            }
            else
            {
                await JsFocusControl("datetime-server");
            }
        }

        private async Task OnSaveAction()
        {
           // The save dialog prompts before overwriting and opens in the last used directory. A
           // failure result ends the method without any toast.
           Result<string, TelroFenException> saveResult = FileDialogs.Save(
               title: Localizer.GetString("IDS_WIFI_SAVE_FILE_TITLE"),
               filters: new Dictionary<string, string>() { { Localizer.GetString("IDS_WIFI_SAVE_RESTORE_FILTERSPEC"), "*.fmb" } },
               initialDir: Configuration.Wifi.BackupRestore.LastDirectory,
               defExt: "fmb",
               flags: FileDialogFlags.OFN_OVERWRITEPROMPT);

            if (saveResult.IsFailure)
            {
                return;
            }

            // The directory is remembered before the write, so it is kept even when the write
            // fails.
            Configuration.Wifi.BackupRestore.LastDirectory = new FileInfo(saveResult.Value).DirectoryName;

            // An exception from serialization or from writing the file shows the failure toast
            // instead of propagating.
            try
            {
                string json = Configuration.Wifi.ToJson();
                await File.WriteAllTextAsync(saveResult.Value, json);

                DisplayToast("IDS_WIFI_MSG_SAVE_WIFI_SUCCESS", BSColor.Success);
            }
            catch
            {
                DisplayToast("IDS_WIFI_MSG_SAVE_WIFI_FAILED", BSColor.Danger);
            }
        }

        private async Task OnRestoreAction()
        {            
            Result<string, TelroFenException> openResult = FileDialogs.Open(
                title: Localizer.GetString("IDS_WIFI_RESTORE_FILE_TITLE"),
                filters: new Dictionary<string, string>() { { Localizer.GetString("IDS_WIFI_SAVE_RESTORE_FILTERSPEC"), "*.fmb" } },
                initialDir: Configuration.Wifi.BackupRestore.LastDirectory,
                defExt: "fmb",
                flags: FileDialogFlags.OFN_NONE);

            if (openResult.IsFailure)
            {
                return;
            }

            Configuration.Wifi.BackupRestore.LastDirectory = new FileInfo(openResult.Value).DirectoryName;

            try
            {
                // Override reads the chosen file into the Wi-Fi settings. A failure result and a
                // thrown exception both end with the same failure toast.
                if ((await Configuration.Wifi.Override(File.OpenRead(openResult.Value))).IsFailure)
                {
                    DisplayToast("IDS_WIFI_MSG_RESTORE_WIFI_FAILED", BSColor.Danger);
                    return;
                }

                // Publishing this event runs SetUiDisabled. With several authenticated devices
                // selected, that call can immediately switch restored IP and BACnet/IP values back
                // to DHCP and disabled.
                GlobalEventBus.Publish(WifiConfigurationRestoredEvent.Empty);

                DisplayToast("IDS_WIFI_MSG_RESTORE_WIFI_SUCCESS", BSColor.Success);
            }
            catch
            {
                DisplayToast("IDS_WIFI_MSG_RESTORE_WIFI_FAILED", BSColor.Danger);
            }            
        }

        private async Task SetUiDisabled()
        {
            WifiNotReady = !IsValidForWifiUpload;
            // For example, if three selected devices report PresentAuthenticated,
            // PresentAuthenticated and some other status, the count is 2, which is more than 1, so
            // the flag becomes true. With only one authenticated device it becomes false.
            WifiMultipleDevicesDisabled = Manager.SelectedDeviceContexts.Count(d => d.Thermostat.WifiStatus == WifiStatus.PresentAuthenticated) > 1;

            if (WifiMultipleDevicesDisabled)
            {
                // These values are set on the model rather than through the edit contexts.
                // OnFieldChanged is therefore not raised, so no UIWifiValueChangedEvent is
                // published to re-enter this method.
                Configuration.Wifi.IPConfiguration.Type = WifiIPConfigurationType.DHCP;
                Configuration.Wifi.BACNetIp.Enabled = false;
                Configuration.Wifi.BACNetIp.FDREnabled = false;

                _editContextIPConfiguration.MarkAsUnmodified();
                _editContextBACNetIp.MarkAsUnmodified();
            }

            // This re-renders so the recomputed flags and any forced values reach the markup.
            await StateHasChangedAsync();
        }

        #endregion methods
    }
}
