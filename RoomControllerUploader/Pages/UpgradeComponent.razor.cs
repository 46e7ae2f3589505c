/*
 * Lets the user pick an FM8 upgrade file, loads it with FM8Loader into Manager.Loader, lists the
 * updates that match the first selected device's platform and model, and exposes per-part
 * checkboxes (firmware, package, fonts, bootloader, Lua, VCM) stored in Configuration.Upgrade. A
 * file pick or a port-selection change leads to LoadFM8, which runs under _loadSync and hands the
 * chosen update to OnDropdownUpdatesAction; that method fills the part file names and versions and
 * publishes events. When a selected device reports no firmware, a two-step modal first takes a
 * file and then a model and platform. During that step LoadFM8 waits on a semaphore, which
 * ConfirmModel releases and Cancel or BackUnknownDeviceStep cancel. Checkbox changes publish
 * UIValueChangedEvent, which rebuilds the list of selected devices that the package would
 * downgrade.
 */
using BlazorStrap.V5;

using CSharpFunctionalExtensions;

using Microsoft.AspNetCore.Components;

using Redbus;

using RoomControllerUploader.Code;
using RoomControllerUploader.Code.Constants;
using RoomControllerUploader.Shared;
using RoomControllerUploader.WinUI;

using TelroFen.Lib.Devices;
using TelroFen.Lib.Enums;
using TelroFen.Lib.Events;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Loaders;
using TelroFen.Lib.Loaders.FM8;
using TelroFen.Resources;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RoomControllerUploader.Pages;

public partial class UpgradeComponent : BaseComponent
{
	/// <summary>
	/// Two-step modal: the FM8 file step while _pickFm8Step is true, then the model and platform
	/// step.
	/// </summary>
	private BSModal _modalModelSelection;
	/// <summary>
	/// Created in NextUnknownDeviceStep and cancelled by Cancel or BackUnknownDeviceStep, which
	/// ends the wait in AskUserInputForModelAndPlatform.
	/// </summary>
	private CancellationTokenSource _modelCancellationTokenSource;
	private bool _controlsDisabled;
	/// <summary>
	/// Path chosen in the modal's file step, kept until NextUnknownDeviceStep loads it.
	/// </summary>
	private string _file;

	/// <summary>
	/// The checked flags are stored in Configuration.Upgrade, so they persist there. Each setter
	/// publishes UIValueChangedEvent, whose handler recomputes the downgrade device list.
	/// </summary>
	private bool _firmwareBinChecked
	{
		get => Configuration.Upgrade.Firmware;
		set
		{
			Configuration.Upgrade.Firmware = value;
			GlobalEventBus.Publish<UIValueChangedEvent>(UIValueChangedEvent.Empty);
		}
	}
	/// <summary>
	/// A part counts as unavailable when the selected update has no file for it.
	/// </summary>
	private bool _firmwareBinDisabled
	{
		get => string.IsNullOrWhiteSpace(_firmwareBin);
	}
	private bool _packageBinChecked
	{
		get => Configuration.Upgrade.Package;
		set
		{
			Configuration.Upgrade.Package = value;
			GlobalEventBus.Publish<UIValueChangedEvent>(UIValueChangedEvent.Empty);
		}
	}
	private bool _packageBinDisabled
	{
		get => string.IsNullOrWhiteSpace(_packageBin);
	}
	private bool _hasDowngradeDevices
	{
		get => _downgradeDevices.Count > 0;
	}
	private ModalComponent _downgradeDevicesComponent { get; set; }
	private bool _fontBinChecked
	{
		get => Configuration.Upgrade.Fonts;
		set
		{
			Configuration.Upgrade.Fonts = value;
			GlobalEventBus.Publish<UIValueChangedEvent>(UIValueChangedEvent.Empty);
		}
	}
	private bool _fontBinDisabled
	{
		get => string.IsNullOrWhiteSpace(_fontBin);
	}
	private bool _bootloaderBinChecked
	{
		get => Configuration.Upgrade.Bootloader;
		set
		{
			Configuration.Upgrade.Bootloader = value;
			GlobalEventBus.Publish<UIValueChangedEvent>(UIValueChangedEvent.Empty);
		}
	}
	private bool _bootloaderBinDisabled
	{
		get => string.IsNullOrWhiteSpace(_bootloaderBin);
	}
	private bool _luaFileChecked
	{
		get => Configuration.Upgrade.Lua;
		set
		{
			Configuration.Upgrade.Lua = value;
			GlobalEventBus.Publish<UIValueChangedEvent>(UIValueChangedEvent.Empty);
		}
	}
	private bool _luaFileDisabled
	{
		get => string.IsNullOrWhiteSpace(_luaFile);
	}

	private bool _luaFileByCustomDisabled;
	private bool _vcmBinChecked
	{
		get => Configuration.Upgrade.ZigbeeVCM;
		set
		{
			Configuration.Upgrade.ZigbeeVCM = value;
			GlobalEventBus.Publish<UIValueChangedEvent>(UIValueChangedEvent.Empty);
		}
	}
	private bool _vcmBinDisabled
	{
		// VCM also needs firmware of at least 2.0.0, so firmware 1.9.0 disables it even when a VCM
		// file exists.
		get => string.IsNullOrWhiteSpace(_vcmBin) || firmwareVersion < VCM_MINIMUM_VERSION;
	}

	protected override async Task OnInitializedAsync()
	{
		// Each assignment goes through a setter and publishes UIValueChangedEvent. The
		// subscriptions are only added further down, so this component's own handler does not
		// receive these.
		_firmwareBinChecked = Configuration.Upgrade.Firmware;
		_fontBinChecked = Configuration.Upgrade.Fonts;
		_bootloaderBinChecked = Configuration.Upgrade.Bootloader;
		_luaFileChecked = Configuration.Upgrade.Lua;
		_vcmBinChecked = Configuration.Upgrade.ZigbeeVCM;

		// Reloads the last used file; a load failure clears the stored filename so it is not
		// retried next time.
		if (!string.IsNullOrEmpty(Configuration.Upgrade.Filename))
		{
			if (!await LoadFM8(Configuration.Upgrade.Filename, false))
			{
				Configuration.Upgrade.Filename = string.Empty;
			}
		}

		SubscriptionTokens.AddMany(new[]
		{
			GlobalEventBus.SubscribeAsync<ComPortSelectionChangedEvent>(EventBusOnComPortSelectionChanged),
			GlobalEventBus.Subscribe<LuaFileEvent>(EventBusOnLuaFileChanged),
			GlobalEventBus.Subscribe<UIValueChangedEvent>(EventBusOnUIValueChanged),
		});
		await base.OnInitializedAsync();
	}

	private void EventBusOnLuaFileChanged(LuaFileEvent evt)
	{
		// A Lua file option blocks the custom Lua checkbox and unchecks Lua in the configuration.
		if (evt.Type == LuaOptionType.File)
		{
			_luaFileByCustomDisabled = evt.Type == LuaOptionType.File;
			Configuration.Upgrade.Lua = false;
		}

		StateHasChanged();
	}

	protected void EventBusOnUIValueChanged(UIValueChangedEvent evt)
	{
		UpdateDowngradeDeviceList();
	}

	private void ClearFm8()
	{
		// The setters in ClearPartsUpload publish UIValueChangedEvent. An empty
		// FirmwareUpdateVersionChanged event then reports that no firmware or package is selected.
		Configuration.Upgrade.Filename = null;
		Configuration.Upgrade.Update = null;
		ClearPartsUpload();
	}

	private void ClearPartsUpload()
	{
		_firmwareBinChecked = false;
		_firmwareBin = string.Empty;
		_packageBinChecked = false;
		_packageBin = string.Empty;
		_fontBinChecked = false;
		_fontBin = string.Empty;
		_bootloaderBinChecked = false;
		_bootloaderBin = string.Empty;
		_luaFileChecked = false;
		_luaFile = string.Empty;
		_vcmBinChecked = false;
		_vcmBin = string.Empty;
		GlobalEventBus.Publish(FirmwareUpdateVersionChanged.Create(string.Empty, string.Empty));
	}

	private void UpdateDowngradeDeviceList()
	{
		List<DeviceContext> downgradeDevices = new();

		// The list is only filled when the package part is checked; otherwise it is replaced by an
		// empty list.
		if (_packageBinChecked)
		{
			var update = Configuration.Upgrade.Update;
			var config = Manager?.Loader?.Ini?.GetCurrentConfig(update!);

			if (config is {IsSuccess: true, Value: var currentConfig})
			{
				// Overwrites the version set by OnDropdownUpdatesAction with the one from the
				// current config of the stored update.
				packageVersion = currentConfig.PackageVersion;

				foreach (var device in Manager.SelectedDeviceContexts)
				{
					if (device.Thermostat.IsVersionDowngrade(packageVersion))
						downgradeDevices.Add(device);
				}
			}
		}

		_downgradeDevices = downgradeDevices;
	}

	private async Task OnFm8PickedFromModelSelection()
	{
		await PickFm8(true);
	}

	private async Task OnFilePickerFM8Action()
	{
		await PickFm8();
	}

	private async Task PickFm8(bool fromModelSelection = false)
	{
		try
		{
			// The dialog returns a Result; a cancelled dialog is not a success and changes nothing
			// except the finally block.
			var dialog = FileDialogs.Open(
				Localizer.GetString("IDS_UPGRADE_FILE_TITLE"),
				new Dictionary<string, string>
				{
					{Localizer.GetString("IDS_UPGRADE_FILTERSPEC"), "*.fm8"}
				},
				Configuration.Upgrade.LastDirectory,
				"fm8",
				FileDialogFlags.OFN_FILEMUSTEXIST);

			if (dialog is {IsSuccess: true, Value: var file})
			{
				Configuration.Upgrade.LastDirectory = new FileInfo(file)!.DirectoryName;

				// In the modal flow the file is only remembered here; NextUnknownDeviceStep loads
				// it after the model step.
				if (fromModelSelection)
				{
					_file = file;
				}
				else if (await LoadFM8(file))
				{
					Configuration.Upgrade.Filename = file;
				}
				else
				{
					ClearFm8();
				}
			}
		}
		finally
		{
			StateHasChanged();
			GlobalEventBus.Publish(UIValueChangedEvent.Empty);
		}
	}

	private async Task<bool> LoadFM8(string filename, bool fromModelSelection = false)
	{
		try
		{
			// Serializes loads with the update clearing in EventBusOnComPortSelectionChanged. The
			// lock stays held while the model prompt waits for input.
			using var _ = await _loadSync.WaitAsyncAndScope();

			// Set here to make sure a wrong filename is displayed on failure
			Configuration.Upgrade.Filename = filename;

			FileStream stream;

			try
			{
				stream = File.OpenRead(filename);
			}
			catch (Exception)
			{
				// The filename set above stays; callers decide whether to clear it.
				return false;
			}

			// A failed decode clears the update list and reports failure; the previous
			// Manager.Loader is not replaced.
			Result<FM8Loader, TelroFenException> loaderResult = await FM8Loader.Create(stream, "FM8_CIPHER_KEY_PLACEHOLDER");

			if (!loaderResult.IsSuccess)
			{
				_updates.Clear();
				return false;
			}

			// Store for later use
			Manager.Loader = loaderResult.Value;

			// When any allowed platform has updates in this file, the configurator preference is
			// turned on and its change event is published without being awaited.
			if (RoomControllerUploader.Code.Constants.Configuration.CONFIGURATOR_ALLOWED_PLATFORM.Any(platform => Manager.Loader.Ini.GetUpdatesForPlatform(platform).Any()))
			{
				Microsoft.Maui.Storage.Preferences.Default.Set("show_uploader_configurator", true);

				GlobalEventBus.PublishAsync(new ConfigurationUploaderPreferenceChanged());
			}

			if (fromModelSelection)
			{
				// Throws OperationCanceledException if the prompt is cancelled; the outer catch
				// turns that into false.
				await AskUserInputForModelAndPlatform();
			}

			if (Manager.SelectedDeviceContexts.Count > 0)
			{
				var firstContext = Manager.SelectedDeviceContexts.First();
				// A numeric platform is used as is; otherwise the first character is dropped, so
				// "X12" gives 12.
				var platform = firstContext.Thermostat.Platform.IsInt() ? firstContext.Thermostat.Platform.ToInt() : firstContext.Thermostat.Platform[1..].ToInt();
				var model = firstContext.Thermostat.Model;

				if (fromModelSelection)
				{
					// An empty model or platform choice deselects the first device and republishes
					// the selection before failing.
					if (string.IsNullOrEmpty(_selectedModel) || string.IsNullOrEmpty(_selectedPlatform))
					{
						Manager.SelectedDeviceContexts.FirstOrDefault()!.Selected = false;
						GlobalEventBus.Publish<ComPortSelectionChangedEvent>(ComPortSelectionChangedEvent.Create(Manager.SelectedDeviceContexts.FirstOrDefault()!, Manager.SelectedDeviceContexts));
						GlobalEventBus.Publish<UIValueChangedEvent>(UIValueChangedEvent.SelectionChanged);

						return false;
					}

					// Takes trailing digits in parentheses, so "Name (42)" gives model 42; with no
					// match the model is null.
					var modelRegex = Regex.Match(_selectedModel, @"\((?<model>[0-9]+)\)$", RegexOptions.IgnoreCase);
					model = modelRegex.Success ? modelRegex.Groups["model"].Value.ToInt() : null;
					platform = _selectedPlatform.ToInt();
				}

				var fm8Update = Configuration.Upgrade.Update;

				// Each matching update maps to whether it is the stored update. The dropdown then
				// starts on that one, or on the first entry when none matches.
				_updates = Manager.Loader.Ini.GetUpdatesForPlatformAndModel(platform, model).ToDictionary(x => x, x => x.ProductVersion.Equals(fm8Update));

				if (_updates.Count() > 0)
				{
					_controlsDisabled = false;

					await OnDropdownUpdatesAction((_updates.FirstOrDefault(u => u.Value).Key ?? _updates.First().Key).Label);
				}
				else
				{
					ClearUpdate();
				}
			}
			else
			{
				ClearUpdate();
			}

			UpdateDowngradeDeviceList();

			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	private void ClearUpdate()
	{
		_updates.Clear();
		Configuration.Upgrade.Update = null;
		ClearPartsUpload();
	}

	private async Task AskUserInputForModelAndPlatform()
	{
		await UpdateModelsAndPlatforms();
		await _modalModelSelection.ShowAsync();
		
		// Completes when ConfirmModel releases the semaphore, or throws when the token is
		// cancelled.
		await _waitForPopupInput.WaitAsync(_modelCancellationTokenSource.Token);
		// Sets up a fresh semaphore with zero count for the next prompt.
		_waitForPopupInput = new(0, 1);
	}

	private async Task UpdateModelsAndPlatforms()
	{
		_models.Clear();
		_platforms.Clear();

		ExtractModelAndPlatformFromIniConfigFile();

		UpdateDowngradeDeviceList();

		await StateHasChangedAsync();
	}

	private void ExtractModelAndPlatformFromIniConfigFile()
	{		
		foreach (var config in Manager.Loader.Ini.GetConfigs())
		{
			foreach (var platformAndModel in config.PlatformModels)
			{
				SplitAndAddPlatformAndModel(platformAndModel, _platforms, _models);
			}
		}
	}

	void SplitAndAddPlatformAndModel(string platformAndModel, HashSet<string> platforms, HashSet<string> models)
	{
		// An entry "5,12" adds platform "5" and model "12"; an entry with no comma adds only a
		// platform. The sets drop duplicates.
		string[] parts = platformAndModel.Split(",");
		platforms.Add(parts[0]);
		if(parts.Length > 1)
		{
			models.Add(parts[1]);
		}
	}

	private async Task OnDropdownUpdatesAction(string updateLabel)
	{
		// Single throws if no update, or more than one, has this label.
		var uploadItem = _updates.Keys.Single(u => u.Label == updateLabel);
		var previousFirmwareBin = _firmwareBin;
		var previousPackageFirmwareBin = _packageBin;

		_firmwareBin = uploadItem.Firmware;
		_fontBin = uploadItem.Graphics;
		_bootloaderBin = uploadItem.BootLoader;
		_luaFile = uploadItem.Lua;
		_vcmBin = uploadItem.VCM;
		_packageBin = uploadItem.Package;

		firmwareVersion = uploadItem.FirmwareVersion;
		packageVersion = uploadItem.PackageVersion;

		// Uses the versions just assigned, so the VCM check sees the new firmware version.
		if (_vcmBinDisabled)
		{
			_vcmBinChecked = false;
			_vcmBin = string.Empty;
		}

		if (_luaFileDisabled)
		{
			_luaFileChecked = false;
		}

		Configuration.Upgrade.Update = uploadItem.ProductVersion;
		// The loader extracts the contract for the chosen product version before listeners react
		// to the events below.
		await Manager.Loader!.ExtractContract(uploadItem.ProductVersion);

		// The version change is only announced when the firmware or package file actually changed.
		if (previousFirmwareBin != _firmwareBin || previousPackageFirmwareBin != _packageBin)
		{
			GlobalEventBus.Publish(FirmwareUpdateVersionChanged.Create(_firmwareBin, _packageBin));
		}

		GlobalEventBus.Publish(UpgradeUpdateChangedEvent.Empty);
		GlobalEventBus.Publish(UIValueChangedEvent.Empty);
	}

	protected async Task EventBusOnComPortSelectionChanged(ComPortSelectionChangedEvent evt)
	{
		using (await _loadSync.WaitAsyncAndScope())
		{
			_updates?.Clear();
		}

		// No selected device disables the controls, and the loader is dropped so the file gets
		// reloaded for the new selection.
		_controlsDisabled = Manager.SelectedDeviceContexts.Count == 0;

		Manager.Loader = null;

		if (!_controlsDisabled && !string.IsNullOrEmpty(Configuration.Upgrade.Filename))
		{
			// A device with no firmware string needs the model prompt, so the modal opens on the
			// file step with the stored filename.
			if (Manager.SelectedDeviceContexts.Any(x => string.IsNullOrEmpty(x.Thermostat.Firmware)))
			{
				_file = Configuration.Upgrade.Filename;
				_pickFm8Step = true;
				await _modalModelSelection.ShowAsync();
			}
			else
			{
				await LoadFM8(Configuration.Upgrade.Filename, false);
			}
		}

		UpdateDowngradeDeviceList();
		await StateHasChangedAsync();
	}

	private async Task Cancel()
	{
		_selectedModel = "";
		_selectedPlatform = "";
		// A zero count means ConfirmModel has not released, so a pending prompt is cancelled.
		if (_waitForPopupInput.CurrentCount == 0)
		{
			_modelCancellationTokenSource?.Cancel();
		}

		// Both choices were just cleared, so this deselects the first device and republishes the
		// selection.
		if (string.IsNullOrEmpty(_selectedModel) || string.IsNullOrEmpty(_selectedPlatform))
		{
			if (Manager.SelectedDeviceContexts.FirstOrDefault() is { } firstContext)
			{
				firstContext.Selected = false;
			}
			GlobalEventBus.Publish<ComPortSelectionChangedEvent>(ComPortSelectionChangedEvent.Create(Manager.SelectedDeviceContexts.FirstOrDefault()!, Manager.SelectedDeviceContexts));
			GlobalEventBus.Publish<UIValueChangedEvent>(UIValueChangedEvent.SelectionChanged);
		}

		await _modalModelSelection.HideAsync();
		await StateHasChangedAsync();
	}

	private async Task ConfirmModel()
	{
		// Lets the waiting AskUserInputForModelAndPlatform continue; LoadFM8 then reads
		// _selectedModel and _selectedPlatform.
		_waitForPopupInput.Release();
		await _modalModelSelection.HideAsync();
		await StateHasChangedAsync();
	}

	private async Task NextUnknownDeviceStep()
	{
		// Reset the cancellation token
		_modelCancellationTokenSource = new();

		// File/Model selection page
		_pickFm8Step = false;

		// reload modal state for FM8 model/platform selection
		await StateHasChangedAsync();

		// Extract fm8 model and platform
		await LoadFM8(_file, true);
	}

	private async Task BackUnknownDeviceStep()
	{
		// Cancel the waiting loop for platform/model choice
		_modelCancellationTokenSource?.Cancel();

		// FIle/Model selection page
		_pickFm8Step = true;

		// Reload modal state for FM8 file selection
		await StateHasChangedAsync();
	}

	private void DowngradeDevicesWarningClicked()
	{
		// Shows the list of devices held in _downgradeDevices.
		_downgradeDevicesComponent.Open();
	}

	private bool _pickFm8Step = true;

	private HashSet<string> _models = new HashSet<string>();
	private HashSet<string> _platforms = new HashSet<string>();
	private string _selectedPlatform = "";
	private string _selectedModel = "";

	/// <summary>
	/// One at a time: LoadFM8 and the update clearing on port changes.
	/// </summary>
	private SemaphoreSlim _loadSync = new SemaphoreSlim(1, 1);
	private SemaphoreSlim _waitForPopupInput = new SemaphoreSlim(0, 1);

	/// <summary>
	/// Update configs of the loaded file for the current device, each flagged true when it is the
	/// stored update.
	/// </summary>
	private Dictionary<UploaderIniConfig, bool> _updates = new();

	private string _firmwareBin = string.Empty;
	private string _packageBin = string.Empty;
	private List<DeviceContext> _downgradeDevices = new();
	private string _fontBin = string.Empty;
	private string _bootloaderBin = string.Empty;
	private string _luaFile = string.Empty;
	private string _vcmBin = string.Empty;

	[Inject]
	private ThermostatModels ThermostatModels { get; set; }

	private static readonly Version VCM_MINIMUM_VERSION = new Version(2, 0, 0);
	private Version firmwareVersion = new Version(0, 0, 0);
	private Version packageVersion = new Version(0, 0, 0);
}
