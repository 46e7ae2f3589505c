// Stand-in for BlazorStrap (not served here): common base of the stand-in components. Attributes that match
// no parameter (class, id, for, disabled, ...) are captured and rendered on the component's main element;
// a captured class is appended to the component's own Bootstrap classes.
using Microsoft.AspNetCore.Components;

namespace BlazorStrap.Shared.Components
{
    public abstract class BSComponentBase : ComponentBase
    {
        [Parameter(CaptureUnmatchedValues = true)]
        public Dictionary<string, object>? AdditionalAttributes { get; set; }

        /// <summary>The captured attributes except class (rendered through <see cref="ClassWith"/>).</summary>
        protected IEnumerable<KeyValuePair<string, object>>? Attributes =>
            AdditionalAttributes?.Where(a => !string.Equals(a.Key, "class", StringComparison.OrdinalIgnoreCase));

        /// <summary>The component's own classes followed by the caller's class, if any.</summary>
        protected string ClassWith(string ownClasses, string? extra = null)
        {
            var parts = new List<string> { ownClasses };
            if (!string.IsNullOrWhiteSpace(extra)) parts.Add(extra);
            if (AdditionalAttributes != null)
            {
                foreach (var a in AdditionalAttributes)
                {
                    if (string.Equals(a.Key, "class", StringComparison.OrdinalIgnoreCase) && a.Value is { } v)
                    {
                        var s = Convert.ToString(v);
                        if (!string.IsNullOrWhiteSpace(s)) parts.Add(s);
                    }
                }
            }
            return string.Join(" ", parts).Trim();
        }
    }
}
