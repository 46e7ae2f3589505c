/*
 * Backs a page where the user chooses the standby image: none, a built-in resource, or a BMP file.
 * It keeps Configuration.StandbyImage in step with a base64 BMP preview. On initialization it
 * drops a remembered file that is missing or fails to load, reloads the chosen image, and
 * subscribes to three bus events that recompute whether controls are disabled. The option change
 * handler clears the fields of the other options and then hands off to the resource or file picker
 * handler. These handlers publish UIValueChangedEvent so listeners refresh.
 */
using BlazorStrap;
using RoomControllerUploader.WinUI;
using TelroFen.Lib.Enums;
using TelroFen.Lib.Events;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Loaders;

namespace RoomControllerUploader.Pages;

public partial class StandbyImage
{
    /// <summary>
    /// Starts true, so controls stay disabled until the first bus event runs UpdateEnabled.
    /// </summary>
    private bool _controlsDisabled = true;
    private StandbyImageLoader _customStandbyImageLoader = null!;
    /// <summary>
    /// Empty means no preview; each successful load replaces it with the image's ToBase64BMP.
    /// </summary>
    private string _standbyImageBase64 = string.Empty;

    protected override async Task OnInitializedAsync()
    {
        _customStandbyImageLoader = StandbyImageLoader.Create();

        // A stored filename whose file no longer exists is cleared. If File was active, the type
        // falls back to None, so the switch below loads nothing.
        if (!string.IsNullOrEmpty(Configuration.StandbyImage.Filename) && !File.Exists(Configuration.StandbyImage.Filename))
        {
            Configuration.StandbyImage.Filename = string.Empty;

            if (Configuration.StandbyImage.Type == StandbyImageOptionType.File)
            {
                Configuration.StandbyImage.Type = StandbyImageOptionType.None;
            }
        }

        switch (Configuration.StandbyImage.Type)
        {
            case StandbyImageOptionType.File:
                var fileResult = await _customStandbyImageLoader.LoadFromFile(Configuration.StandbyImage.Filename);

                // On a failed load the filename and type are reset, so the settings stop pointing
                // at an unreadable file.
                if (!fileResult.IsSuccess)
                {
                    Configuration.StandbyImage.Filename = string.Empty;
                    Configuration.StandbyImage.Type = StandbyImageOptionType.None;
                }
                else
                {
                    _standbyImageBase64 = fileResult.Value.ToBase64BMP();
                }
                break;

            case StandbyImageOptionType.Resource:
                var resourceResult = await _customStandbyImageLoader.LoadFromResource(Configuration.StandbyImage.Resource);

                if (!resourceResult.IsSuccess)
                {
                    Configuration.StandbyImage.Resource = string.Empty;
                    Configuration.StandbyImage.Type = StandbyImageOptionType.None;
                }
                else
                {
                    _standbyImageBase64 = resourceResult.Value.ToBase64BMP();
                }
                break;
        }

        // All three events only recompute _controlsDisabled; the returned tokens are kept in
        // SubscriptionTokens.
        SubscriptionTokens.AddMany(GlobalEventBus.SubscribeAsync<UpgradeUpdateChangedEvent>(EventBusOnUpgradeUpdateChanged),
                GlobalEventBus.SubscribeAsync<ComPortSelectionChangedEvent>(EventBusOnComPortSelectionChanged),
                GlobalEventBus.SubscribeAsync<UIValueChangedEvent>(EventBusOnUIValueChanged));

        await base.OnInitializedAsync();
    }

    private async Task UpdateEnabled()
    {
        // Disabled while no upgrade update is set or no device context is selected. For example,
        // an update with zero selected devices still disables them.
        _controlsDisabled = string.IsNullOrEmpty(Configuration.Upgrade.Update) ||
                            Manager.SelectedDeviceContexts.Count == 0;

        await StateHasChangedAsync();
    }

    private async Task EventBusOnUpgradeUpdateChanged(UpgradeUpdateChangedEvent evt) => await UpdateEnabled();

    private async Task EventBusOnComPortSelectionChanged(ComPortSelectionChangedEvent evt) => await UpdateEnabled();

    private async Task EventBusOnUIValueChanged(UIValueChangedEvent evt) => await UpdateEnabled();

    private async Task OnFilePickerCustomStandbyImageAction()
    {
        // Does nothing unless File is active; OnStandbyImagesOptionChangeAction sets the type
        // before calling here.
        if (Configuration.StandbyImage.Type != StandbyImageOptionType.File) return;

        var filespec = new Dictionary<string, string>() { { Localizer.GetString("IDS_STANDBY_IMAGE_BMP_FILTERSPEC"), "*.bmp" } };

        var path = FileDialogs.Open(Localizer.GetString("IDS_STANDBY_IMAGE_BMP_FILE_TITLE"), filespec, Configuration.StandbyImage.LastDirectory, "bmp", FileDialogFlags.OFN_FILEMUSTEXIST);

        // A successful pick returns early without publishing. A load failure shows a toast and
        // keeps the previous filename.
        if (path.IsSuccess)
        {
            Configuration.StandbyImage.LastDirectory = new FileInfo(path.Value).DirectoryName;
            var result = await _customStandbyImageLoader.LoadFromFile(path.Value);

            if (!result.IsSuccess)
            {
                DisplayToast("IDS_STANDBY_IMAGE_MSG_INVALID_BMP_FILE", BSColor.Danger);
            }
            else
            {
                Configuration.StandbyImage.Filename = path.Value;
                _standbyImageBase64 = result.Value.ToBase64BMP();

                return;
            }
        }
        else if (string.IsNullOrEmpty(Configuration.StandbyImage.Filename))
        {
            // When the dialog is cancelled and no earlier file exists, this yields once and then
            // reverts the option to None.
            await Task.Delay(1);
            Configuration.StandbyImage.Type = StandbyImageOptionType.None;
        }

        GlobalEventBus.Publish(UIValueChangedEvent.Empty);
    }

    private async Task OnSelectImageResourceAction(string file = "")
    {
        if (Configuration.StandbyImage.Type != StandbyImageOptionType.Resource) return;
        // With no file given, the first entry of the loader's Images is used; First throws if that
        // list is empty.
        if (string.IsNullOrEmpty(file)) file = _customStandbyImageLoader.Images.First().Filename;

        Configuration.StandbyImage.Resource = file;

        var result = await _customStandbyImageLoader.LoadFromResource(file);

        // On failure the resource name stays stored and the previous preview is kept.
        if (result.IsSuccess)
        {
            _standbyImageBase64 = result.Value.ToBase64BMP();
        }

        GlobalEventBus.Publish(UIValueChangedEvent.Empty);
    }

    private async Task OnStandbyImagesOptionChangeAction(StandbyImageOptionType customStandbyImageOptionType)
    {
        // The type is set first because both delegated handlers return early unless it matches.
        Configuration.StandbyImage.Type = customStandbyImageOptionType;

        switch (customStandbyImageOptionType)
        {
            case StandbyImageOptionType.None:
                _standbyImageBase64 = string.Empty;
                Configuration.StandbyImage.Filename = string.Empty;
                Configuration.StandbyImage.Resource = string.Empty;
                break;

            case StandbyImageOptionType.Resource:
                Configuration.StandbyImage.Filename = string.Empty;
                await OnSelectImageResourceAction();
                break;

            case StandbyImageOptionType.File:
                _standbyImageBase64 = string.Empty;
                Configuration.StandbyImage.Resource = string.Empty;

                // The picker opens only when no filename is remembered. Otherwise the old filename
                // stays, while the preview was cleared above.
                if (string.IsNullOrEmpty(Configuration.StandbyImage.Filename))
                {
                    await OnFilePickerCustomStandbyImageAction();
                }
                break;
        }

        // Published even when a delegated handler already published, so listeners can receive it
        // twice.
        GlobalEventBus.Publish(UIValueChangedEvent.Empty);
    }
}
