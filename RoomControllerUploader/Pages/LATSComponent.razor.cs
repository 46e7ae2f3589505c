/*
 * Lets the user build, edit, save and reopen an Mtc, which maps each IDU model to a CRC config
 * file path. Picking a LATS JSON file creates a new Mtc with an empty path for each distinct IDU
 * model, and the user fills these in one by one through file dialogs. Saving and loading go
 * through MtcLoader. _mtc holds the working copy and _refMtc holds its JSON as last loaded or
 * saved, and comparing the two tells whether there are unsaved edits. Loads and saves record the
 * file in Configuration.Mtc so that OnInitializedAsync can reopen it, and the parent is notified
 * through OnMtcLoad and OnMtcClear.
 */
namespace RoomControllerUploader.Pages;

using BlazorStrap;
using CSharpFunctionalExtensions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using RoomControllerUploader.Code;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Loaders;
using TelroFen.Lib.Loaders.LG;
using TelroFen.Lib.Utils;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

public partial class LATSComponent : BaseComponent
{
    [Inject]
    private ILogger _logger
    {
        get;
        set;
    }

    private Mtc _mtc { get; set; } = Mtc.Empty;

    /// <summary>
    /// Holds the JSON snapshot of the last loaded or saved state. Starting from Empty's JSON means
    /// a new component does not read as dirty.
    /// </summary>
    private string _refMtc { get; set; } = Mtc.Empty.ToJson();

    private MtcLoader _mtcLoader = new MtcLoader("MTC_LOADER_KEY_PLACEHOLDER");

    [Parameter]
    public EventCallback<Mtc> OnMtcLoad { get; set; }

    [Parameter]
    public EventCallback<Mtc> OnMtcClear { get; set; }

    /// <summary>
    /// Compares serialized forms, so any edit to the mapping that changes the JSON counts as
    /// unsaved.
    /// </summary>
    private bool _isMtcDirty => _mtc.ToJson() != _refMtc;

    /// <summary>
    /// A non-empty LoadedMTCMapPath is what marks the Mtc as opened from disk. It also decides
    /// whether saving reuses that path or asks the user for one.
    /// </summary>
    private bool _isMtcLoaded => !string.IsNullOrEmpty(_mtc.LoadedMTCMapPath);

    private bool _isLatsLoaded => _mtc.LATS != null;

    /// <summary>
    /// Saving needs at least one mapping, and every IDU model must have a non-blank CRC path. For
    /// example, models A and B with B still empty give false.
    /// </summary>
    private bool _canSave => !_mtc.IDUModelToCRCMapping.IsEmpty() && _mtc.IDUModelToCRCMapping.All(d => !string.IsNullOrWhiteSpace(d.Value));

    protected override async Task OnInitializedAsync()
    {
        _mtc = Mtc.Empty;

        await base.OnInitializedAsync();

        // An empty or whitespace LastFile, which Clear writes, skips the automatic reload.
        string mtcPath = Configuration.Mtc.LastFile;

        if (!string.IsNullOrWhiteSpace(mtcPath))
        {
            await LoadMtcFile(mtcPath);
        }

        await StateHasChangedAsync();
    }

    public async void Clear()
    {
        _mtc = Mtc.Empty;

        Configuration.Mtc.LastFile = string.Empty;

        await OnMtcClear.InvokeAsync();

        await StateHasChangedAsync();
    }

    public async Task OnLATSFilePicked()
    {
        // A LATS file cannot be picked while a saved Mtc is open, so the user must clear first.
        if (_isMtcLoaded)
        {
            return;
        }

        try
        {
            var picker = WinUI.FileDialogs.Open(
                Localizer.GetString("LATS_FILE"),
                new Dictionary<string, string>() { {
                        Localizer.GetString("LATS_FILE"),
                        "*.json"
                    }
                },
                initFolder: string.Empty,
                defaultExt: "json",
                flags: WinUI.FileDialogFlags.OFN_FILEMUSTEXIST);

            if (picker.IsFailure)
            {
                return;
            }

            var lats = LATSFileLoader.Load(picker.Value);

            // Devices with IDU models A, A and B yield the mapping {A: "", B: ""}. Distinct is
            // needed because ToDictionary throws on duplicate keys.
            _mtc = new Mtc
            {
                LATS = lats,
                IDUModelToCRCMapping = lats.Devices.Select(d => d.IDUModel).Distinct().ToDictionary(m => m, m => string.Empty)
            };

            // Raises the clear callback rather than the load one, because this new mapping has not
            // been saved yet.
            await OnMtcClear.InvokeAsync();
        }
        catch (Exception e)
        {
            _logger.LogException(e);
            DisplayToast("FILE_LOAD_FAIL", BSColor.Danger);
        }

        await StateHasChangedAsync();
    }

    void OnCRCPicked(string IDUModel)
    {
        var initFolder = Configuration.BackupRestore.LastDirectory;

        // The dialog opens in the folder of the first CRC file already chosen, and falls back to
        // the last backup/restore directory otherwise.
        if (_mtc.IDUModelToCRCMapping.Any(m => m.Value.Length > 0))
        {
            initFolder = Path.GetDirectoryName(_mtc.IDUModelToCRCMapping.First(m => m.Value.Length > 0).Value);
        }

        var picker = WinUI.FileDialogs.Open(
                Localizer.GetString("CRC_CONFIG_FILE"),
                new Dictionary<string, string>() {
                        { Localizer.GetString("CRC_CONFIG_FILE"), "*.fmb" }
                },
                initFolder: initFolder,
                defaultExt: "fmb",
                flags: WinUI.FileDialogFlags.OFN_FILEMUSTEXIST);

        if (picker.IsSuccess)
        {
            // A cancelled dialog leaves the model's current entry unchanged.
            _mtc.IDUModelToCRCMapping[IDUModel] = picker.Value;
        }
    }

    async void OnMTCFileSave()
    {
        try
        {
            string pathToSave;

            // An Mtc opened from disk is overwritten in place, and only a new one prompts for a
            // target file.
            if (_isMtcLoaded)
            {
                pathToSave = _mtc.LoadedMTCMapPath;
            }
            else
            {
                var picker = WinUI.FileDialogs.Save(
                    Localizer.GetString("SAVE_MTC"),
                    new Dictionary<string, string>() { { "mtc", "*.mtc" } },
                    Configuration.Mtc.LastDirectory,
                    "mtc");

                if (picker.IsFailure)
                {
                    return;
                }

                pathToSave = picker.Value;

                Configuration.Mtc.LastDirectory = new FileInfo(pathToSave).DirectoryName;
            }

            var save = _mtcLoader.Save(_mtc, pathToSave);

            if (save.IsFailure)
            {
                DisplayToast(save.Error.ResourceKey, BSColor.Danger);
                return;
            }

            // The snapshot is refreshed only after a successful save, which clears the dirty state
            // before the parent receives the saved Mtc.
            _refMtc = _mtc.ToJson();

            await OnMtcLoad.InvokeAsync(_mtc);

            Configuration.Mtc.LastFile = pathToSave;

            DisplayToast("FILE_SAVED_SUCCESS", BSColor.Success);
        }
        catch (Exception e)
        {
            _logger.LogException(e);
            DisplayToast("FILE_SAVED_FAILURE", BSColor.Danger);
        }
    }

    async void OnMTCFileLoad()
    {
        // Clear runs before the dialog opens, so cancelling the dialog leaves the component empty.
        Clear();

        try
        {
            var picker = WinUI.FileDialogs.Open(
                    Localizer.GetString("LOAD_MTC"),
                    new Dictionary<string, string>() { { "mtc", "*.mtc" } },
                    Configuration.Mtc.LastDirectory,
                    "mtc");

            if (picker.IsFailure)
            {
                return;
            }

            await LoadMtcFile(picker.Value);
        }
        catch (Exception e)
        {
            _logger.LogException(e);
            DisplayToast("FILE_LOAD_FAIL", BSColor.Danger);
        }

        await StateHasChangedAsync();
    }

    public async Task LoadMtcFile(string path)
    {
        try
        {
            var load = await _mtcLoader.Load(path);

            if (load.IsFailure)
            {
                DisplayToast(load.Error.ResourceKey, BSColor.Danger);
                _logger.LogException(load.Error);

                return;
            }

            // Configuration is updated only once the load has succeeded, so a failed load keeps
            // the previous last file.
            Configuration.Mtc.LastDirectory = new FileInfo(path).DirectoryName;
            Configuration.Mtc.LastFile = path;

            _mtc = load.Value;
            _refMtc = _mtc.ToJson();

            await OnMtcLoad.InvokeAsync(_mtc);
        }
        catch (Exception e)
        {
            _logger.LogException(e);
            DisplayToast("FILE_LOAD_FAIL", BSColor.Danger);
        }
    }

    /// <summary>
    /// Re-reads the file at LoadedMTCMapPath and replaces both the working Mtc and the snapshot
    /// with it, which discards any unsaved edits.
    /// </summary>
    public async Task OnMTCFinishedProgramming()
    {
        try
        {
            var load = await _mtcLoader.Load(_mtc.LoadedMTCMapPath);

            if (load.IsFailure)
            {
                DisplayToast(load.Error.ResourceKey, BSColor.Danger);
                return;
            }

            _mtc = load.Value;
            _refMtc = _mtc.ToJson();
        }
        catch (Exception e)
        {
            _logger.LogException(e);
            DisplayToast("FILE_LOAD_FAIL", BSColor.Danger);
        }

        await StateHasChangedAsync();
    }
}
