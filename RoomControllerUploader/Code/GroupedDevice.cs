/*
 * Groups DeviceContext items under the key of an IGrouping, with a GroupDeviceInfo giving the
 * model and platform the group is shown under. GroupDeviceInfo is either unknown (from the
 * parameterless constructor) or a model name with a platform number parsed from text. The file
 * also declares the PortSelectionResult outcomes.
 */
using System.Collections.ObjectModel;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Extensions;

namespace RoomControllerUploader.Code;

/// <summary>Devices of one model and platform, as listed together in the thermostat list.</summary>
public class GroupedDevice : ObservableCollection<DeviceContext>
{
    public GroupedDevice(GroupDeviceInfo info, IGrouping<string, DeviceContext> items) : base(items)
    {
        Info = info;
        // The key comes from the grouping itself, not from info.
        Key = items.Key;
    }

    public string Key { get; }
    public GroupDeviceInfo Info { get; }
    /// <summary>
    /// An unknown group shows "?"; model "X" on platform 32 shows "X (32)".
    /// </summary>
    public string KeyModel => Info.IsUnknown ? "?" : $"{Info.ModelName} ({Info.Platform})";

    /// <summary>
    /// Raises a Reset notification without changing any items, so listeners treat the whole
    /// collection as changed.
    /// </summary>
    public void ForceUpdate() => OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
}

public class GroupDeviceInfo
{
    /// <summary>
    /// An unknown info keeps an empty ModelName and Platform 0.
    /// </summary>
    public GroupDeviceInfo()
    {
        IsUnknown = true;
    }

    public GroupDeviceInfo(string modelName, string platform)
    {
        ModelName = modelName;
        // The platform text is parsed with TryToInt, with 0 passed as the fallback.
        Platform = platform.TryToInt(0);
    }

    public string ModelName { get; } = string.Empty;
    public int Platform { get; }
    public bool IsUnknown { get; }
    /// <summary>
    /// True only for a known info with no model name and platform 0. The parameterless constructor
    /// sets IsUnknown, so it never produces an empty info.
    /// </summary>
    public bool IsEmpty => !IsUnknown && string.IsNullOrEmpty(ModelName) && Platform == 0;

    /// <summary>
    /// Compares all three fields, so any two unknown infos count as the same.
    /// </summary>
    public bool IsSame(GroupDeviceInfo other) => other.IsUnknown == IsUnknown && other.ModelName == ModelName && other.Platform == Platform;
}

public enum PortSelectionResult
{
    Valid,
    UnknownDevice,
    UnknownDeviceAlreadySelected,
    DifferentDeviceModel,
    DifferentDevicePlatform
}
