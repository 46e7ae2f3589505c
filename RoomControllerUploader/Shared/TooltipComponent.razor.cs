/*
 * Wraps child content with a tooltip fragment; the tooltip gets the displayNone class unless
 * IsActivated is true.
 */
using Microsoft.AspNetCore.Components;

namespace RoomControllerUploader.Shared;

public partial class TooltipComponent : ComponentBase
{
    [Parameter] public bool IsActivated { get; set; } = false;
    [Parameter] public RenderFragment Tooltip { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }
    private string _tooltipClass => IsActivated == false ? "displayNone" : string.Empty;
}
