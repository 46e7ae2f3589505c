/*
 * Backs a shared progress component that tracks a percentage, a three-state success flag and two
 * on-hold flags. A parent can push values through the parameter properties, and each setter
 * re-renders straight away. Code outside the render cycle uses the Set methods instead: each one
 * runs on the MAUI main thread, writes the backing field and awaits StateHasChangedAsync from the
 * base component. StepChanged chains two of these to reset the bar between steps.
 */
using Microsoft.AspNetCore.Components;
using RoomControllerUploader.Code;

namespace RoomControllerUploader.Shared;

public partial class Progress : BaseComponent
{
    int _percent;
    bool _isOnHold;
    bool _displayOnHold;
    /// <summary>
    /// Null is the third state, beside true and false; SetSuccess with no argument and StepChanged
    /// both restore it.
    /// </summary>
    bool? _success;

    [Parameter]
    public int Percent
    {
        get => _percent;

        set
        {
            _percent = value;
            // Blazor assigns parameters during the parent's render, so the setter calls
            // StateHasChanged directly instead of going through the main thread like the Set
            // methods below.
            StateHasChanged();
        }
    }

    [Parameter]
    public bool? Success
    {
        get => _success;

        set
        {
            _success = value;
            StateHasChanged();
        }
    }

    [Parameter]
    public bool IsOnHold
    {
        get => _isOnHold;

        set
        {
            _isOnHold = value;
            StateHasChanged();
        }
    }

    [Parameter]
    public bool DisplayOnHold
    {
        get => _displayOnHold;

        set
        {
            _displayOnHold = value;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Percent goes to 0 first and success back to null second, as two separate awaited main-thread
    /// updates, so a render can fall between them.
    /// </summary>
    public async Task StepChanged()
    {
        await SetPercent(0).ConfigureAwait(false);
        await SetSuccess().ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the field rather than the Percent property, so the awaited StateHasChangedAsync is
    /// the only re-render, and worker-thread callers can use it.
    /// </summary>
    public async Task SetPercent(int percent) => 
        await MainThread.InvokeOnMainThreadAsync(async () =>
                                                 {
                                                     _percent = percent;
                                                     await StateHasChangedAsync();
                                                 }).ConfigureAwait(false);

    public async Task SetSuccess(bool? value = null)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
                                                 {
                                                     _success = value;
                                                     await StateHasChangedAsync();
                                                 }).ConfigureAwait(false);
    }

    /// <summary>
    /// IsOnHold is the only on-hold flag with a main-thread setter; DisplayOnHold changes only as a
    /// parameter.
    /// </summary>
    public async Task SetIsOnHold(bool onHold)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
                                                 {
                                                     _isOnHold = onHold;
                                                     await StateHasChangedAsync();
                                                 }).ConfigureAwait(false);
    }
}
