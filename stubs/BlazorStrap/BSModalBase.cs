// Stand-in for BlazorStrap (not served here): the modal's state and parameters. BSModal (BlazorStrap.V5) renders it;
// the modal stays in the DOM, hidden until shown. ShowAsync/HideAsync re-render and complete once the change is rendered.
using BlazorStrap.Shared.Components;
using Microsoft.AspNetCore.Components;

namespace BlazorStrap.Shared.Components.Modal
{
    public abstract class BSModalBase : BSComponentBase
    {
        private TaskCompletionSource? _rendered;

        [Parameter] public bool IsCentered { get; set; }
        [Parameter] public bool HasCloseButton { get; set; } = true;
        /// <summary>Accepted for compatibility: the page behind the modal is never scroll-locked here.</summary>
        [Parameter] public bool AllowScroll { get; set; }
        /// <summary>When true, a click on the backdrop does not close the modal.</summary>
        [Parameter] public bool IsStaticBackdrop { get; set; }
        [Parameter] public RenderFragment? Header { get; set; }
        [Parameter] public RenderFragment<BSModalBase>? Content { get; set; }
        [Parameter] public RenderFragment<BSModalBase>? Footer { get; set; }

        public bool Shown { get; private set; }

        public Task ShowAsync() => SetShownAsync(true);

        public Task HideAsync() => SetShownAsync(false);

        public Task ToggleAsync() => SetShownAsync(!Shown);

        private async Task SetShownAsync(bool shown)
        {
            var rendered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            await InvokeAsync(() =>
            {
                // On the renderer's context, like OnAfterRender, so only the render queued here completes it.
                _rendered?.TrySetResult();
                _rendered = rendered;
                Shown = shown;
                StateHasChanged();
            });
            // Callers focus controls inside the modal right after ShowAsync: wait until the render has reached the page.
            await Task.WhenAny(rendered.Task, Task.Delay(2000));
        }

        protected override void OnAfterRender(bool firstRender)
        {
            var rendered = _rendered;
            _rendered = null;
            rendered?.TrySetResult();
        }

        protected Task OnBackdropClickAsync() => IsStaticBackdrop ? Task.CompletedTask : HideAsync();
    }
}
