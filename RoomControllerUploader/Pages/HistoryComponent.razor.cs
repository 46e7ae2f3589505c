/*
 * Renders a history panel that lists HistoryEvent entries received from the global event bus. Each
 * entry appears with its time, severity and localized message. Three checkboxes pick which
 * severities are shown, and a fourth turns on autoscroll. Every checkbox reads from and changes
 * Configuration.History, and FilteredLogs rebuilds its predicate from those flags on each render.
 * Incoming events are appended to _logs and trigger a re-render, and a clear button empties the
 * list. After each render, if autoscroll is on, the logs container is scrolled to the bottom
 * through its element id.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using RoomControllerUploader.Code;
using TelroFen.Lib.Events;
using TelroFen.Lib.Extensions;
using HistoryOptions = TelroFen.Lib.Configuration.UploaderConfiguration.HistoryOptions;

namespace RoomControllerUploader.Pages;

public class HistoryComponent : BaseComponent
{
    private const string ScopeAttribute = "b-rfpgbfcu35";

    #region Fields

    /// <summary>
    /// Grows with each HistoryEvent received; entries are only removed by OnClearLogs.
    /// </summary>
    private List<HistoryEvent> _logs = new();

    #endregion

    #region Rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenScoped(builder, 0, "div", "card h-100 history");

        OpenScoped(builder, 3, "div", "card-title");
        builder.OpenElement(6, "h5");
        builder.AddAttribute(7, ScopeAttribute);
        // The shortcut is tied to "form-control-logs", the id of the log list rendered below.
        builder.AddContent(8, HtmlExtensions.MakeShortcut(Localizer.GetString("IDS_HISTORY_GROUP"), "form-control-logs"));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(9, "\r\n    ");

        OpenScoped(builder, 10, "div", "card-body d-flex flex-column h-100 w-100");
        OpenScoped(builder, 13, "div", "filters");

        OpenScoped(builder, 16, "div", "filter input-group mb-3");
        // AddCheckbox uses sequence numbers from sequence to sequence+16, so each following call
        // starts 18 higher: 19, 37, 55, then 76 for autoscroll, which ends at 92.
        AddCheckbox(builder, 19, "filter-info", Configuration.History.FilterInfo, h => h.FilterInfo, "form-control info", "IDS_HISTORY_FILTER_INFO");
        builder.AddMarkupContent(36, "\r\n\r\n                ");
        AddCheckbox(builder, 37, "filter-warning", Configuration.History.FilterWarning, h => h.FilterWarning, "form-control warning", "IDS_HISTORY_FILTER_WARNING");
        builder.AddMarkupContent(54, "\r\n\r\n                ");
        AddCheckbox(builder, 55, "filter-error", Configuration.History.FilterError, h => h.FilterError, "form-control error", "IDS_HISTORY_FILTER_ERROR");
        builder.CloseElement();

        builder.AddMarkupContent(72, "\r\n\r\n            ");

        OpenScoped(builder, 73, "div", "autoscroll input-group mb-3");
        AddCheckbox(builder, 76, "history-autoscroll", Configuration.History.Autoscroll, h => h.Autoscroll, "form-control", "IDS_HISTORY_AUTOSCROLL");
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(93, "\r\n\r\n        ");

        OpenScoped(builder, 94, "div", "h-100");

        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "logs scroll unselectable h-100");
        builder.AddAttribute(99, "id", "form-control-logs");
        builder.AddAttribute(100, ScopeAttribute);
        // Every entry reuses sequence numbers 101–116. Blazor allows this because each loop
        // iteration repeats the same code positions.
        foreach (var log in FilteredLogs)
        {
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "data-id");
            // The tooltip shows the event time as HH:mm:ss followed by the same localized text as
            // the message span, with log.Args filling the resource string.
            builder.AddAttribute(103, "title", $"{log.Time:HH:mm:ss} - {Localizer.GetString(log.ResourceKey, log.Args).Value}");
            builder.AddAttribute(104, "class", "log");
            builder.AddAttribute(105, ScopeAttribute);

            builder.OpenElement(106, "span");
            // The severity name, lowercased, becomes a CSS class beside "severity", so each level
            // can be styled separately.
            builder.AddAttribute(107, "class", "severity " + StringExtensions.ToLowerString(log.Severity));
            builder.AddAttribute(108, ScopeAttribute);
            builder.AddMarkupContent(109, "\r\n                            [");
            builder.AddContent(110, log.Severity.ToString());
            builder.AddMarkupContent(111, "]\r\n                        ");
            builder.CloseElement();

            builder.AddMarkupContent(112, "\r\n                        ");

            builder.OpenElement(113, "span");
            builder.AddAttribute(114, "class", "message");
            builder.AddAttribute(115, ScopeAttribute);
            builder.AddContent(116, Localizer.GetString(log.ResourceKey, log.Args).Value);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(117, "\r\n            ");

        builder.OpenElement(118, "button");
        builder.AddAttribute(119, "type", "button");
        builder.AddAttribute(120, "class", "btn btn-warning clear");
        builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClearLogs));
        builder.AddAttribute(122, ScopeAttribute);
        builder.AddContent(123, HtmlExtensions.MakeShortcut(Localizer.GetString("IDS_HISTORY_CLEAR"), null));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The checked state comes from the value passed in at render time. A change passes the
    /// Configuration.History member selected by option to HtmlExtensions.Not, which updates the
    /// stored setting behind this checkbox.
    /// </summary>
    private void AddCheckbox(RenderTreeBuilder builder, int sequence, string id, bool isChecked,
        Expression<Func<HistoryOptions, bool>> option, string labelClass, string resourceKey)
    {
        OpenScoped(builder, sequence, "div", "custom-checkbox");
        builder.OpenElement(sequence + 3, "input");
        builder.AddAttribute(sequence + 4, "id", id);
        builder.AddAttribute(sequence + 5, "class", "form-check-input");
        builder.AddAttribute(sequence + 6, "type", "checkbox");
        builder.AddAttribute(sequence + 7, "checked", isChecked);
        builder.AddAttribute(sequence + 8, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, _ => HtmlExtensions.Not(Configuration.History, option)));
        builder.AddAttribute(sequence + 9, ScopeAttribute);
        builder.CloseElement();
        // The empty label is tied to the input by id, so clicking it also activates the checkbox.
        builder.AddMarkupContent(sequence + 10, $"\r\n                    <label for=\"{id}\" {ScopeAttribute}></label>");
        builder.CloseElement();

        builder.AddMarkupContent(sequence + 11, "\r\n                ");

        builder.OpenElement(sequence + 12, "label");
        builder.AddAttribute(sequence + 13, "for", id);
        builder.AddAttribute(sequence + 14, "class", labelClass);
        builder.AddAttribute(sequence + 15, ScopeAttribute);
        builder.AddContent(sequence + 16, Localizer.GetString(resourceKey).Value);
        builder.CloseElement();
    }

    private static void OpenScoped(RenderTreeBuilder builder, int sequence, string elementName, string cssClass)
    {
        builder.OpenElement(sequence, elementName);
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddAttribute(sequence + 2, ScopeAttribute);
    }

    #endregion

    #region Life Cycle

    protected override void OnInitialized()
    {
        SubscriptionTokens.Add(GlobalEventBus.Subscribe<HistoryEvent>(EventBusOnHistoryArrived));
        
        base.OnInitialized();
    }

    #endregion

    #region Getters

    private IEnumerable<HistoryEvent> FilteredLogs
    {
        get
        {
            // Starts from an always-false predicate and ORs in one clause per enabled severity.
            // With Info and Error on, the result is false OR Info OR Error, which shows Info and
            // Error entries. With no filters on, the predicate stays false and the list is empty.
            Expression<Func<HistoryEvent, bool>> filter = PredicateBuilder.False<HistoryEvent>();

            if (Configuration.History.FilterInfo)
                filter = filter.Or(l => l.Severity == HistoryEvenSeverity.Info);
            if (Configuration.History.FilterWarning)
                filter = filter.Or(l => l.Severity == HistoryEvenSeverity.Warning);
            if (Configuration.History.FilterError)
                filter = filter.Or(l => l.Severity == HistoryEvenSeverity.Error);

            // The predicate is applied to _logs through AsQueryable at each render, so a change to
            // the filter flags takes effect on the next render.
            return _logs.AsQueryable().Where(filter);
        }
    }

    #endregion

    #region Event handlers

    private void EventBusOnHistoryArrived(HistoryEvent evt)
    {
        _logs.Add(evt);
        // Forces a re-render so the new entry appears; OnAfterRenderAsync then scrolls to it if
        // autoscroll is on.
        StateHasChanged();
    }

    private void OnClearLogs()
    {
        _logs.Clear();
    }

    #endregion

    #region Methods

    /// <summary>
    /// Runs after every render, not only the first, so the list keeps scrolling to the newest entry
    /// as long as autoscroll is on.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (Configuration.History.Autoscroll)
        {
            // The id must match the one set on the logs div in BuildRenderTree.
            await JsScrollBottom("form-control-logs");
        }

        await base.OnAfterRenderAsync(firstRender);
    }

    #endregion
}
