/*
 * Package step states, each tagged with a CSS class attribute for its icon; only InProgress adds a
 * spin class.
 */
using TelroFen.Lib.AppGeneral;

namespace TelroFen.Lib.ControlFlows.Package;

public enum PackageStepState
{
    [CssClass("fa-regular fa-hourglass")] Pending,
    [CssClass("fa-solid fa-spinner icon-spin")] InProgress,
    [CssClass("fa-solid fa-check icon-green")] Completed,
    [CssClass("fa-solid fa-x icon-red")] CompletedWithError,
    [CssClass("fa-solid fa-angles-right icon-orange")] Skiped,
    [CssClass("fa-solid fa-ban")] Canceled
}
