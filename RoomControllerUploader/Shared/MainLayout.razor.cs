/*
 * Builds the app shell: a header with the title, an optional debug component, an optional
 * uploader/configurator toggle and a settings button, then a toaster, the routed page body and a
 * settings modal. The modal offers the language choice, a switch between one and three
 * simultaneous file transfers, and the app version. Both settings live in MAUI Preferences. The
 * transfer count is loaded and checked on initialization and written through the static
 * ControlFlow.MaxSimultanousFileTransfer. The configurator toggle appears once the
 * show_uploader_configurator preference is set, which HandleDevicesChanged does when a device with
 * an allowed platform is seen. Event bus subscriptions drive re-renders.
 */
using System.Linq.Expressions;
using BlazorStrap;
using BlazorStrap.V5;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Redbus.Interfaces;
using RoomControllerUploader.Code.Constants;
using TelroFen.Lib.ControlFlows;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Enums;
using TelroFen.Lib.Events;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Utils;

namespace RoomControllerUploader.Shared;

public class MainLayout : LayoutComponentBase
{
    /// <summary>
    /// Flipped by clicks on the title link, not by any setting.
    /// </summary>
    private bool _displayDebugComponent;
    private bool _disableMaxSimultaneousUploads;
    /// <summary>
    /// True while the uploader page at "/" is shown, false on "/Configurator". It picks the toggle
    /// label and enables the transfer switch.
    /// </summary>
    private bool _showUploader = true;
    private bool _showUploaderConfigurator = false;

    /// <summary>
    /// Counts clicks on the title link; it is never reset.
    /// </summary>
    private int _showTestControlsCount;
    /// <summary>
    /// Only these two values are accepted; any other stored value is replaced by
    /// NORMAL_SIMULTANEOUS_UPLOAD on initialization.
    /// </summary>
    private const int SAFE_SIMULTANEOUS_UPLOAD = 1;
    private const int NORMAL_SIMULTANEOUS_UPLOAD = 3; 
    
    [Inject]
    protected DeviceManager Manager { get; set; }
    [Inject]
    private IEventBus GlobalEventBus { get; set; }
    [Inject]
    private ILocalizer Localizer { get; set; }
    [Inject]
    private NavigationManager NavManager { get; set; }
    /// <summary>
    /// Filled by the reference capture on the modal; the settings button calls Open on it.
    /// </summary>
    private ModalComponent _settingComponent { get; set; }

    // We store the simultaneous uploads settings persistently in the MAUI native preferences.
    // By default we use 3 simultaneous uploads and the user can change it to 1.
    private bool _safeSimultaneousUploads
    {
        // The switch reads this as "on" when exactly one transfer is allowed.
        get => _maxSimultaneousUploads == SAFE_SIMULTANEOUS_UPLOAD;
        set => _maxSimultaneousUploads = value ? SAFE_SIMULTANEOUS_UPLOAD : NORMAL_SIMULTANEOUS_UPLOAD;
    }
    
    /// <summary>
    /// Holds no state of its own: reads and writes go to the static ControlFlow setting, so the
    /// change affects every control flow read after it.
    /// </summary>
    private int _maxSimultaneousUploads
    {
        get => ControlFlow.MaxSimultanousFileTransfer;
        set 
        {
            ControlFlow.MaxSimultanousFileTransfer = value;
            // The value is read back from ControlFlow rather than taken from the argument, so the
            // stored preference matches what ControlFlow holds.
            Microsoft.Maui.Storage.Preferences.Default.Set("max_simultaneous_file_transfer", ControlFlow.MaxSimultanousFileTransfer);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "navbar navbar-icon-top navbar-dark bg-dark");
        builder.OpenElement(4, "a");
        builder.AddAttribute(5, "class", "navbar-brand");
        builder.AddAttribute(6, "href", "#");
        // Each click here counts toward showing or hiding the debug component; see
        // OnShowTestControlsAction.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnShowTestControlsAction));
        builder.AddContent(7, (string)Localizer.GetString("IDS_PROGRAM_TITLE"));
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "toptoolbar content-right flex-grow-1");
        if (_displayDebugComponent)
        {
            builder.OpenComponent<DebugComponent>(10);
            builder.CloseComponent();
        }
        // Hidden until the show_uploader_configurator preference is true; see
        // UpdateUploaderConfigurator.
        if (_showUploaderConfigurator)
        {
            builder.OpenComponent<BSToggle>(11);
            builder.AddComponentParameter(12, "class", "right-space");
            builder.AddComponentParameter(13, "IsButton", true);
            builder.AddComponentParameter(14, "Color", BSColor.Secondary);
            builder.AddComponentParameter(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavigation));
            builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(toggle =>
            {
                // The label names the page the click leads to: CONFIGURATOR while the uploader is
                // shown, UPLOADER otherwise.
                toggle.AddContent(17, (string)Localizer.GetString(_showUploader ? "CONFIGURATOR" : "UPLOADER"));
            }));
            builder.CloseComponent();
        }
        builder.OpenComponent<BSButton>(18);
        builder.AddComponentParameter(19, "Color", BSColor.Secondary);
        builder.AddComponentParameter(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            _settingComponent.Open();
        }));
        builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(button =>
        {
            button.OpenComponent<BSImage>(22);
            button.AddComponentParameter(23, "class", "image-button");
            button.AddComponentParameter(24, "Source", "svg/settings.svg");
            button.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<BSToaster>(25);
        builder.CloseComponent();

        builder.OpenElement(26, "main");
        // The routed page is rendered here, between the toaster and the settings modal.
        builder.AddContent(27, Body);
        builder.OpenComponent<ModalComponent>(28);
        builder.AddComponentParameter(29, "Title", (RenderFragment)(title =>
        {
            title.AddContent(30, (string)Localizer.GetString("SETTINGS"));
        }));
        builder.AddComponentParameter(31, "Body", (RenderFragment)(settings =>
        {
            settings.OpenElement(32, "table");

            settings.OpenElement(33, "tr");
            settings.OpenElement(34, "td");
            settings.AddAttribute(35, "class", "settingTitle");
            settings.AddContent(36, (string)Localizer.GetString("LNG_LANGUAGES"));
            settings.CloseElement();
            settings.OpenElement(37, "td");
            settings.AddAttribute(38, "class", "settingValue");
            settings.OpenComponent<BSDropdown>(39);
            settings.AddComponentParameter(40, "Class", "nav-item dropdown");
            settings.AddComponentParameter(41, "Toggler", (RenderFragment)(toggler =>
            {
                toggler.OpenComponent<BSToggle>(42);
                toggler.AddComponentParameter(43, "IsButton", true);
                toggler.AddComponentParameter(44, "Color", BSColor.Secondary);
                toggler.AddComponentParameter(45, "ChildContent", (RenderFragment)(language =>
                {
                    // Shows the language stored in Preferences, not the localizer's current
                    // culture.
                    language.AddContent(46, (string)Localizer.GetString(HtmlExtensions.ResourceKey(CurrentLanguage)));
                }));
                toggler.CloseComponent();
            }));
            settings.AddComponentParameter(47, "Content", (RenderFragment)(content =>
            {
                content.OpenComponent<BSDropdownItem>(48);
                // Each item only stores the language code and shows an alert; it does not
                // re-render the page.
                content.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeLangue("en")));
                content.AddComponentParameter(50, "ChildContent", (RenderFragment)(item =>
                {
                    item.AddContent(51, (string)Localizer.GetString("LNG_ENGLISH"));
                }));
                content.CloseComponent();

                content.OpenComponent<BSDropdownItem>(52);
                content.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeLangue("fr")));
                content.AddComponentParameter(54, "ChildContent", (RenderFragment)(item =>
                {
                    item.AddContent(55, (string)Localizer.GetString("LNG_FRENCH"));
                }));
                content.CloseComponent();

                content.OpenComponent<BSDropdownItem>(56);
                content.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeLangue("es")));
                content.AddComponentParameter(58, "ChildContent", (RenderFragment)(item =>
                {
                    item.AddContent(59, (string)Localizer.GetString("LNG_SPANISH"));
                }));
                content.CloseComponent();
            }));
            settings.CloseComponent();
            settings.CloseElement();
            settings.CloseElement();

            settings.OpenElement(60, "tr");
            settings.OpenElement(61, "td");
            settings.AddAttribute(62, "class", "settingTitle");
            settings.OpenComponent<BSLabel>(63);
            settings.AddComponentParameter(64, "for", "safeToggle");
            settings.AddComponentParameter(65, "ChildContent", (RenderFragment)(label =>
            {
                // The localized format string gets ON or OFF according to whether the safe
                // single-transfer mode is active.
                label.AddContent(66, (string)Localizer.GetString("NB_SIMULTANEOUS_FILE",
                    _safeSimultaneousUploads ? Localizer.GetString("ON") : Localizer.GetString("OFF")));
            }));
            settings.CloseComponent();
            settings.CloseElement();
            settings.OpenElement(67, "td");
            settings.AddAttribute(68, "class", "settingValue");
            settings.OpenComponent<BSInputSwitch<bool>>(69);
            settings.AddComponentParameter(70, "id", "safeToggle");
            settings.AddComponentParameter(71, "class", "switch-toolbar");
            settings.AddComponentParameter(72, "CheckedValue", true);
            settings.AddComponentParameter(73, "UnCheckedValue", false);
            // The switch is disabled on the configurator page.
            settings.AddComponentParameter(74, "disabled", !_showUploader);
            settings.AddComponentParameter(75, "Value", _safeSimultaneousUploads);
            // Writing the property goes through both setters, so toggling sets ControlFlow to 1 or
            // 3 and saves it in Preferences at once.
            settings.AddComponentParameter(76, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _safeSimultaneousUploads = value));
            settings.AddComponentParameter(77, "ValueExpression", (Expression<Func<bool>>)(() => _safeSimultaneousUploads));
            settings.CloseComponent();
            settings.CloseElement();
            settings.CloseElement();

            settings.OpenElement(78, "tr");
            settings.OpenElement(79, "td");
            settings.AddAttribute(80, "class", "settingTitle");
            settings.AddContent(81, (string)Localizer.GetString("IDS_VERSION"));
            settings.CloseElement();
            settings.OpenElement(82, "td");
            settings.AddAttribute(83, "class", "settingValue");
            // Version reported by the MAUI VersionTracking service for the installed app.
            settings.AddContent(84, VersionTracking.Default.CurrentVersion);
            settings.CloseElement();
            settings.CloseElement();

            settings.CloseElement();
        }));
        builder.AddComponentReferenceCapture(85, component => _settingComponent = (ModalComponent)component);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }


    protected override void OnInitialized()
    {
        // Must run before the first render so the toggle's visibility matches the stored
        // preference.
        UpdateUploaderConfigurator();

        // Load the number of simultaneous uploads from the MAUI native preferences.
        _maxSimultaneousUploads = Microsoft.Maui.Storage.Preferences.Default.Get("max_simultaneous_file_transfer", NORMAL_SIMULTANEOUS_UPLOAD);
        // The loaded value goes through the setter, so it is written back to Preferences. A stored
        // 2, for example, is not 1 or 3, so it is replaced by 3 and that is saved.
        if (_maxSimultaneousUploads != SAFE_SIMULTANEOUS_UPLOAD && _maxSimultaneousUploads != NORMAL_SIMULTANEOUS_UPLOAD)
        {
            _maxSimultaneousUploads = NORMAL_SIMULTANEOUS_UPLOAD;
        }
        
        // The callback calls StateHasChanged directly, without InvokeAsync.
        GlobalEventBus.Subscribe<RefreshEvent>((evt) =>
        {
            StateHasChanged();
        });

        GlobalEventBus.Subscribe<DevicesChanged>(HandleDevicesChanged);

        // The handler re-reads the preference and re-renders through InvokeAsync, which runs
        // StateHasChanged on the component's dispatcher.
        GlobalEventBus.SubscribeAsync<ConfigurationUploaderPreferenceChanged>(async evt =>
        {
            UpdateUploaderConfigurator();
            await InvokeAsync(() =>
            {
                StateHasChanged();
            });
        });

        base.OnInitialized();
    }
    /// <summary>
    /// Parses the stored code, "en" if none is stored, into ApplicationLanguage through the ToEnum
    /// extension.
    /// </summary>
    public ApplicationLanguage CurrentLanguage => Preferences.Default.Get("language", "en").ToEnum<ApplicationLanguage>();

    public async Task ChangeLangue(string lang)
    {
        // Only the preference changes here; the alert is a native MAUI dialog on the current main
        // page.
        Preferences.Default.Set("language", lang);
        await Application.Current.MainPage.DisplayAlert(Localizer.GetString("ALERT_LANGUE_TITLE"), Localizer.GetString("ALERT_LANGUE_DESCRIPTION"), Localizer.GetString("ALERT_LANGUE_OK"));
    }

    
    private void OnShowTestControlsAction()
    {
        // The first click only counts. The second shows the debug component, and every later click
        // flips it again: the third hides it, the fourth shows it.
        if (++_showTestControlsCount >= 2)
        {
            _displayDebugComponent = !_displayDebugComponent;
        }
    }


    public void ToggleNavigation()
    {
        // Switches to whichever page is not shown now.
        if (_showUploader)
        {
            GoConfigurator();
        }
        else
        {
            GoUploader();
        }
    }
    
    public void GoUploader()
    {
        // Navigation is requested before the flag changes. The new label and switch state appear
        // on the layout's next render.
        NavManager.NavigateTo("/");
        _showUploader = true;
    }

    public void GoConfigurator()
    {
        NavManager.NavigateTo("/Configurator");
        _showUploader = false;
    }

    public void HandleDevicesChanged(DevicesChanged evt)
    {
        // Runs only while the preference is still false, and nothing in this class sets it back.
        // Once one device's platform number, converted by TryToInt(0), is in
        // CONFIGURATOR_ALLOWED_PLATFORM, the toggle stays enabled across launches.
        if (!Preferences.Default.Get("show_uploader_configurator", false) &&
            evt.AllDevices.Any(context => Configuration.CONFIGURATOR_ALLOWED_PLATFORM.Contains(context.Thermostat.Platform.TryToInt(0))))
        {
            Preferences.Default.Set("show_uploader_configurator", true);
            // The publish is not awaited. The ConfigurationUploaderPreferenceChanged subscription
            // above refreshes the toggle.
            GlobalEventBus.PublishAsync(new ConfigurationUploaderPreferenceChanged());
        }
    }

    public void UpdateUploaderConfigurator()
    {
        // The preference is only read here. It is set only in HandleDevicesChanged.
        _showUploaderConfigurator = Preferences.Default.Get("show_uploader_configurator", false);
    }
}
