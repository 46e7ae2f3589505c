// ReSharper disable UseNameofExpressionForPartOfTheString

using BlazorStrap;
using BlazorStrap.Extensions.BSModal;
using BlazorStrap.V5;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using RoomControllerUploader.Code;
using RoomControllerUploader.WinUI;
using TelroFen.Lib.Communication.Protocols.VLB;
using TelroFen.Lib.Communication.Protocols.VLB.Interfaces;
using TelroFen.Lib.Communication.SerialPort.Comm;
using TelroFen.Lib.Communication.SerialPort.Monitor;
using TelroFen.Lib.ControlFlows.Package;
using TelroFen.Lib.Events;

namespace RoomControllerUploader.Shared;

/// <summary>
/// A debug dropdown menu, built by hand in BuildRenderTree, whose items fire test actions on the
/// running app. Actions include publishing sample history events and toasts, clearing stored
/// preferences, and sending an EEPROM-clear request to every selected device. Other items suspend,
/// resume or reset the serial port monitor, and reboot each selected device into a chosen firmware
/// mode through its control flow. While a reboot runs, the monitor is paused and those devices'
/// ports are cleared from it before it resumes. JavaScript can call ToggleResources once the
/// component has handed it a .NET reference after the first render; it and the step-duration item
/// flip debug flags in Configuration.
/// </summary>
public class DebugComponent : BaseComponent
{
    /// <summary>
    /// Written as a valueless attribute on the root div and on the raw markup spans so that the
    /// component's scoped styles match them.
    /// </summary>
    private const string CssScope = "b-cxs5smd4zn";

    [Inject]
    private IVLB_Protocol _protocol { get; set; }

    [Inject]
    private SerialPortMonitor _monitor { get; set; }

    /// <summary>
    /// Toggler and Content are separate render fragments; their sequence numbers continue this
    /// method's own (6–10 in the toggler, 12 onward in the menu) so no two call sites share a
    /// number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "debug");
        builder.AddAttribute(2, CssScope);
        builder.OpenComponent<BSDropdown>(3);
        builder.AddAttribute(4, "Class", "nav-item dropdown");
        builder.AddAttribute(5, "Toggler", (RenderFragment)BuildToggler);
        builder.AddAttribute(11, "Content", (RenderFragment)BuildMenu);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildToggler(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BSToggle>(6);
        builder.AddAttribute(7, "IsButton", true);
        builder.AddAttribute(8, "Color", BSColor.Danger);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content => content.AddContent(10, "Debug")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each AddMenuItem call uses four sequence numbers (start to start+3) and each divider uses
    /// two, so callers leave a gap of five after an item and three after a divider; for example,
    /// the item at 12 takes 12–15 and the next one starts at 17. The numbers must stay fixed per
    /// call site for Blazor's diffing to match frames between renders.
    /// </summary>
    private void BuildMenu(RenderTreeBuilder builder)
    {
        AddMenuItem(builder, 12, "Log Error",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTestLogAction(HistoryEvenSeverity.Error)));
        AddMenuItem(builder, 17, "Log Warning",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTestLogAction(HistoryEvenSeverity.Warning)));
        AddMenuItem(builder, 22, "Log Info",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTestLogAction(HistoryEvenSeverity.Info)));

        AddDivider(builder, 27);

        AddMenuItem(builder, 30, "Clear Preferences",
            EventCallback.Factory.Create<MouseEventArgs>(this, OnClearPreferencesAction));
        AddMenuItem(builder, 35, "Clear EEPROM",
            EventCallback.Factory.Create<MouseEventArgs>(this, OnClearEepromAction));

        AddDivider(builder, 40);

        AddMenuItem(builder, 43, "Toast Success",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToastAction(BSColor.Success)));
        AddMenuItem(builder, 48, "Toast Warning",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToastAction(BSColor.Warning)));
        AddMenuItem(builder, 53, "Toast Danger",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToastAction(BSColor.Danger)));

        AddDivider(builder, 58);

        AddMenuItem(builder, 61, "Com Monitor - Suspend",
            EventCallback.Factory.Create<MouseEventArgs>(this, ComMonitorSuspend));
        AddMenuItem(builder, 66, "Com Monitor - Resume",
            EventCallback.Factory.Create<MouseEventArgs>(this, ComMonitorResume));
        AddMenuItem(builder, 71, "Com Monitor - Reset",
            EventCallback.Factory.Create<MouseEventArgs>(this, ComMonitorReset));

        AddDivider(builder, 76);

        AddMenuItem(builder, 79, "Command - To Mini Bootloader",
            EventCallback.Factory.Create<MouseEventArgs>(this, RebootToMiniBootloader));
        AddMenuItem(builder, 84, "Command - To Bootloader",
            EventCallback.Factory.Create<MouseEventArgs>(this, RebootToBootloader));
        AddMenuItem(builder, 89, "Command - To Application",
            EventCallback.Factory.Create<MouseEventArgs>(this, RebootToApplication));

        AddDivider(builder, 94);

        AddMenuItem(builder, 97, "Set Window HD",
            EventCallback.Factory.Create<MouseEventArgs>(this, SetWindowHD));
        AddMenuItem(builder, 102, "Display/Hide Step Duration",
            EventCallback.Factory.Create<MouseEventArgs>(this, DisplayHideTaskDuration));

        // Written inline rather than through AddMenuItem because its content is two spans, the
        // label and a shortcut hint, instead of plain text.
        builder.OpenComponent<BSDropdownItem>(107);
        builder.AddAttribute(108, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleResources));
        builder.AddAttribute(109, "ChildContent", (RenderFragment)(content =>
        {
            // Raw markup does not receive the scope attribute automatically, so it is spliced into
            // the span text; the trailing line break and tab are emitted as literal whitespace
            // between the spans.
            content.AddMarkupContent(110, $"<span {CssScope}>Toggle Resources</span>\r\n\t            ");
            content.AddMarkupContent(111, $"<span class=\"shortcut\" {CssScope}>alt+r</span>");
        }));
        builder.CloseComponent();
    }

    private static void AddMenuItem(RenderTreeBuilder builder, int sequence, string text,
        EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenComponent<BSDropdownItem>(sequence);
        builder.AddAttribute(sequence + 1, "OnClick", onClick);
        // The lambda captures sequence and text, so the fragment renders the same number and label
        // each time it is invoked.
        builder.AddAttribute(sequence + 2, "ChildContent",
            (RenderFragment)(content => content.AddContent(sequence + 3, text)));
        builder.CloseComponent();
    }

    private static void AddDivider(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenComponent<BSDropdownItem>(sequence);
        builder.AddAttribute(sequence + 1, "IsDivider", true);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        await JsRuntime.InvokeVoidAsync("TelroFen.RegisterToggleResources");
    }


    /// <summary>
    /// Only the first render passes a DotNetObjectReference, which lets the script call back into
    /// ToggleResources by its JSInvokable name.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await JsRuntime.InvokeVoidAsync("TelroFen.RegisterToggleResources", DotNetObjectReference.Create(this));
        }              
    }


    private void OnTestLogAction(HistoryEvenSeverity severity)
    {
        // The event carries code LOG_TEST, the current Language, the value 1, the local time, and
        // the severity's name as its text.
        GlobalEventBus.Publish(new HistoryEvent(severity, "LOG_TEST", Language, 1, DateTime.Now,
            severity.ToString()));
    }

    private void OnClearPreferencesAction()
    {
        Preferences.Default.Clear();
    }

    /// <summary>
    /// Runs on all selected devices at once; a device with no SerialPortComm is skipped. The
    /// request is encoded with the injected protocol and given a 5000 timeout argument, and its
    /// response is discarded.
    /// </summary>
    private async Task OnClearEepromAction()
    {
        await Parallel.ForEachAsync(Manager.SelectedDeviceContexts, async (deviceContext, token) =>
        {
            var comm = deviceContext.SerialPortComm;
            if (comm != null)
            {
                await comm.Request(
                    VLB_Commands.EEPROMClearRequest(SerialPortComm.COM_PORT_ADDRESS).Encode(_protocol), 5000);
            }
        });
    }

    private void OnToastAction(BlazorStrap.BSColor color)
    {
        DisplayToast($"Message Test: {color}", color);
    }


    private void ComMonitorSuspend()
    {
        _monitor.PauseMonitor();
    }

    private void ComMonitorResume()
    {
        _monitor.ResumeMonitor();
    }

    private async Task ComMonitorReset()
    {
        await _monitor.DebugReset();
    }

    /// <summary>
    /// All three reboot actions follow the same order: pause the monitor, run a one-step package on
    /// every selected device in parallel, then drop those devices' ports from the monitor and
    /// resume it. The pause keeps the monitor off the ports while the devices restart.
    /// </summary>
    private async Task RebootToMiniBootloader()
    {
        _monitor.PauseMonitor();
        // This single list instance is handed to every device's control flow.
        var steps = new List<PackageStep>
        {
            new PackageStepRebootToMiniBootloader()
        };
        await Parallel.ForEachAsync(Manager.SelectedDeviceContexts, async (deviceContext, token) =>
        {
            await Manager.CreateControlFlow(deviceContext).ProcessPackageSteps(steps);
        });

        // Runs only after every device's step has finished, because the parallel loop is awaited
        // first.
        _monitor.ClearPorts(Manager.SelectedDeviceContexts.Select(x => x.Port));
        _monitor.ResumeMonitor();
    }

    private async Task RebootToBootloader()
    {
        _monitor.PauseMonitor();
        var steps = new List<PackageStep>
        {
            new PackageStepRebootToBootloader()
        };
        await Parallel.ForEachAsync(Manager.SelectedDeviceContexts, async (deviceContext, token) =>
        {
            await Manager.CreateControlFlow(deviceContext).ProcessPackageSteps(steps);
        });

        _monitor.ClearPorts(Manager.SelectedDeviceContexts.Select(x => x.Port));
        _monitor.ResumeMonitor();
    }

    private async Task RebootToApplication()
    {
        _monitor.PauseMonitor();
        var steps = new List<PackageStep>
        {
            new PackageStepRebootToApplication()
        };
        await Parallel.ForEachAsync(Manager.SelectedDeviceContexts, async (deviceContext, token) =>
        {
            await Manager.CreateControlFlow(deviceContext).ProcessPackageSteps(steps);
        });
        _monitor.ClearPorts(Manager.SelectedDeviceContexts.Select(x => x.Port));
        _monitor.ResumeMonitor();
    }


    private void SetWindowHD()
    {
        // The normal-position rectangle sets both Location/Size and X/Y/Width/Height to the same
        // values, so either pair yields a 2029 by 1073 window at (95, 34).
        var placement = new WindowPlacement
        {
            length = 44,
            flags = 0,
            showCmd = ShowWindowCommands.Normal,
            ptMinPosition = new System.Drawing.Point
            {
                X = -32000,
                Y = -32000
            },
            ptMaxPosition = new System.Drawing.Point
            {
                X = -1,
                Y = -1
            },
            rcNormalPosition = new System.Drawing.Rectangle
            {
                Location = new System.Drawing.Point
                {
                    X = 95,
                    Y = 34
                },
                Size = new System.Drawing.Size
                {
                    Width = 2029,
                    Height = 1073
                },
                X = 95,
                Y = 34,
                Width = 2029,
                Height = 1073
            }
        };
        // The explicit cast throws InvalidCastException if the current MAUI application is not
        // WinUI.App.
        NativeWindowUtilities.SetWindowPlacement(((WinUI.App)Microsoft.Maui.MauiWinUIApplication.Current).WindowHandle, placement);
    }


    private void DisplayHideTaskDuration()
    {
        // Only the flag flips here; no refresh event is published, unlike ToggleResources.
        Configuration.Debug.DisplayStepDuration = !Configuration.Debug.DisplayStepDuration;
    }


    /// <summary>
    /// Reached from the menu item and from script through the reference registered after the first
    /// render. It flips DisplayResourceKeys and then publishes RefreshEvent.Empty on the global
    /// bus.
    /// </summary>
    [JSInvokable("ToggleResources")]
    public void ToggleResources()
    {
        Configuration.Debug.DisplayResourceKeys = !Configuration.Debug.DisplayResourceKeys;
        GlobalEventBus.Publish(RefreshEvent.Empty);
    }
}
