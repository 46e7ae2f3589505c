/*
 * Renders a card where the user chooses between no Lua script and a Lua script loaded from a file,
 * and keeps that choice in Configuration.Lua. Picking the file option sets the type first and then
 * opens a file dialog. The chosen file is kept only if LuaFileLoader accepts it; otherwise the
 * type falls back to None and a warning toast is shown. The component publishes LuaFileEvent after
 * its first render and after each option change, and publishes UIValueChangedEvent after edits.
 * Its radios stay disabled until an upgrade update is set and at least one device is selected, and
 * this is rechecked on three bus events.
 */
namespace RoomControllerUploader.Pages
{
  using RoomControllerUploader.Code;
  using RoomControllerUploader.WinUI;

  using BlazorStrap;
  using BlazorStrap.V5;

  using CSharpFunctionalExtensions;

  using Microsoft.AspNetCore.Components;
  using Microsoft.AspNetCore.Components.Rendering;
  using Microsoft.AspNetCore.Components.Web;
  using Microsoft.UI.Xaml.Controls;

  using TelroFen.Lib.Enums;
  using TelroFen.Lib.Events;
  using TelroFen.Lib.Exceptions;
  using TelroFen.Lib.Extensions;
  using TelroFen.Lib.Loaders;

  public class LuaComponent : BaseComponent
  {
    #region Methods

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match elements between renders. Each
    /// radio option is wrapped in its own region at 15 and 16.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "card lua");
      builder.AddAttribute(2, CssScope);

      builder.OpenElement(3, "div");
      builder.AddAttribute(4, "class", "card-title");
      builder.AddAttribute(5, CssScope);
      builder.OpenElement(6, "h5");
      builder.AddAttribute(7, CssScope);
      builder.AddContent(8, Localizer.GetString("IDS_LUA_GROUP").Value);
      builder.CloseElement();
      builder.CloseElement();

      builder.OpenElement(9, "div");
      builder.AddAttribute(10, "class", "card-body");
      builder.AddAttribute(11, CssScope);

      builder.OpenElement(12, "div");
      builder.AddAttribute(13, "class", "input-group mb-3");
      builder.AddAttribute(14, CssScope);
      BuildLuaOption(builder, 15, "lua-none", LuaOptionType.None, "IDS_LUA_NONE");
      BuildLuaOption(builder, 16, "lua-file", LuaOptionType.File, "IDS_LUA_FROM_FILE");
      builder.CloseElement();

      builder.OpenElement(17, "div");
      builder.AddAttribute(18, "class", "input-group mb-3");
      // The click handler sits on the whole group, so clicking the label or the filename opens the
      // picker. The picker itself returns at once while the type is None.
      builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnFilePickerLuaAction));
      builder.AddAttribute(20, CssScope);

      builder.OpenElement(21, "label");
      builder.AddAttribute(22, "class", "input-group-text");
      builder.AddAttribute(23, CssScope);
      builder.AddContent(24, HtmlExtensions.MakeShortcut(Localizer.GetString("IDS_LUA_OPEN_BUTTON"), null));
      builder.CloseElement();

      // The filename span is styled as disabled whenever no file option is chosen. The full path
      // is both its text and its tooltip.
      var fileState = Configuration.Lua.Type == LuaOptionType.None ? "file-disabled" : "file-enabled";
      builder.OpenElement(25, "span");
      builder.AddAttribute(26, "name", "platform");
      builder.AddAttribute(27, "title", Configuration.Lua.Filename);
      builder.AddAttribute(28, "class", "form-control filename-picker " + fileState);
      builder.AddAttribute(29, CssScope);
      builder.AddContent(30, Configuration.Lua.Filename);
      builder.CloseElement();

      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();
    }

    private void BuildLuaOption(RenderTreeBuilder builder, int sequence, string id, LuaOptionType type, string textKey)
    {
      // The region gives this helper its own sequence space, so both calls can reuse the numbers 0
      // to 19 without clashing.
      builder.OpenRegion(sequence);

      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "custom-radio");
      builder.AddAttribute(2, CssScope);

      builder.OpenElement(3, "input");
      builder.AddAttribute(4, "class", "form-check-input");
      builder.AddAttribute(5, "type", "radio");
      builder.AddAttribute(6, "name", "lua-type");
      builder.AddAttribute(7, "id", id);
      // Bound to _controlsDisabled, which starts true, so both radios stay disabled until
      // UpdateEnabled first runs.
      builder.AddAttribute(8, "disabled", _controlsDisabled);
      builder.AddAttribute(9, "checked", Configuration.Lua.Type == type);
      // The lambda captures this option's type, so the change handler receives the type of the
      // radio that was clicked.
      builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => OnLuaOptionChangeAction(type)));
      builder.AddAttribute(11, CssScope);
      builder.CloseElement();

      builder.OpenElement(12, "label");
      builder.AddAttribute(13, "for", id);
      builder.AddAttribute(14, CssScope);
      builder.CloseElement();

      builder.CloseElement();

      builder.OpenElement(15, "label");
      builder.AddAttribute(16, "class", "form-control");
      builder.AddAttribute(17, "for", id);
      builder.AddAttribute(18, CssScope);
      builder.AddContent(19, Localizer.GetString(textKey).Value);
      builder.CloseElement();

      builder.CloseRegion();
    }

    protected override void OnInitialized()
    {
      var file = Configuration.Lua.Filename;
      // A saved file selection whose file no longer exists is dropped. For example, Type File with
      // a deleted path becomes an empty Filename and None.
      if (Configuration.Lua.Type == LuaOptionType.File && !File.Exists(file))
      {
        Configuration.Lua.Filename = string.Empty;
        Configuration.Lua.Type     = LuaOptionType.None;
      }

      SubscriptionTokens.AddMany(
       GlobalEventBus.SubscribeAsync<ComPortSelectionChangedEvent>(EventBusOnComPortSelectionChanged),
       GlobalEventBus.SubscribeAsync<UpgradeUpdateChangedEvent>(EventBusOnUpgradeUpdateChanged),
       GlobalEventBus.SubscribeAsync<UIValueChangedEvent>(EventBusOnUIValueChanged)
      );

      base.OnInitialized();
    }

    protected override void OnAfterRender(bool firstRender)
    {
      // Fires only once, so listeners learn the initial Lua type after the component first
      // appears.
      if (firstRender) GlobalEventBus.Publish(LuaFileEvent.Create(Configuration.Lua.Type));

      base.OnAfterRender(firstRender);
    }

    private async Task OnFilePickerLuaAction()
    {
      if (Configuration.Lua.Type is LuaOptionType.None)
        return;

      var filter = new Dictionary<string, string>
      {
        {
          Localizer.GetString("IDS_LUA_FILTERSPEC"), "*.lua"
        }
      };

      // The dialog opens in LastDirectory, shows only *.lua files and requires an existing file.
      Result<string, TelroFenException> result =
        FileDialogs.Open(Localizer.GetString("IDS_LUA_OPEN_FILE_TITLE"),
                         filter, Configuration.Lua.LastDirectory,
                         "lua", FileDialogFlags.OFN_FILEMUSTEXIST);
      
      if (result.IsSuccess)
      {
        // The file is accepted only if LuaFileLoader can load it. On success the method returns
        // early without publishing, and OnLuaOptionChangeAction publishes after it returns.
        if ((await LuaFileLoader.Create(File.OpenRead(result.Value))).IsSuccess)
        {
          Configuration.Lua.Filename = result.Value;
          return;
        }
        else
        {
          DisplayToast("IDS_LUA_MSG_INVALID", BSColor.Warning);
          // Yields once before resetting the type, so the reset runs in a later continuation than
          // the toast call.
          await Task.Delay(1);
          Configuration.Lua.Type = LuaOptionType.None;
        }       
      }
      else if (string.IsNullOrEmpty(Configuration.Lua.Filename))
      {
        await Task.Delay(1);
        Configuration.Lua.Type = LuaOptionType.None;
      }

      // Subscribers to this event include this component, so UpdateEnabled runs again.
      GlobalEventBus.Publish(UIValueChangedEvent.Empty);
    }

    private async Task OnLuaOptionChangeAction(LuaOptionType value)
    {
      // The type is set before the switch so the picker's None guard passes when File is chosen.
      Configuration.Lua.Type = value;
      switch (value)
      {
        case LuaOptionType.None:
          Configuration.Lua.Filename = string.Empty;
          break;
        case LuaOptionType.File:
          await OnFilePickerLuaAction();
          break;
      }

      // Publishes the type as it stands after the picker, which may already have reset it to None.
      GlobalEventBus.Publish(LuaFileEvent.Create(Configuration.Lua.Type));
      GlobalEventBus.Publish(UIValueChangedEvent.Empty);
    }

    private async Task UpdateEnabled()
    {
      // The radios are disabled when no upgrade update is configured or when no device context is
      // selected.
      _controlsDisabled = string.IsNullOrEmpty(Configuration.Upgrade.Update) || Manager.SelectedDeviceContexts.Count == 0;
      await StateHasChangedAsync();
    }

    #region Event handlers

    private async Task EventBusOnComPortSelectionChanged(ComPortSelectionChangedEvent evt)
    {
      await UpdateEnabled();
    }

    private async Task EventBusOnUpgradeUpdateChanged(UpgradeUpdateChangedEvent evt)
    {
      await UpdateEnabled();
    }

    private async Task EventBusOnUIValueChanged(UIValueChangedEvent evt)
    {
      await UpdateEnabled();
    }
    #endregion Event handlers

    #endregion Methods

    #region Fields

    /// <summary>
    /// Attached as a bare attribute to every rendered element so that isolated CSS selectors match
    /// them.
    /// </summary>
    private const string CssScope = "b-9ekpzd8gwy";

    /// <summary>
    /// Starts true so the radios render disabled before any bus event arrives.
    /// </summary>
    private bool _controlsDisabled = true;

    #endregion Fields
  }
}
