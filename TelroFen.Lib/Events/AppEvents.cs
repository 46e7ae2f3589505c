/*
 * Declares the payload classes for events on the global bus, each deriving from Redbus's
 * EventBase. The code here only builds these objects. Several carry no data, and each Empty or
 * Create member is expression-bodied, so every call returns a new instance rather than a shared
 * one. Payloads that carry a DeviceContext, a dictionary or a token hold the references that were
 * passed in.
 */
using Redbus.Events;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Enums;
using TelroFen.Lib.Loaders.FM8.Models;
using TelroFen.Lib.Loaders.LG;

namespace TelroFen.Lib.Events;

// Events the app's components publish to each other on the global bus.

public class RefreshEvent : EventBase
{
    public static RefreshEvent Empty => new();
}

public class UpgradeUpdateChangedEvent : EventBase
{
    public static UpgradeUpdateChangedEvent Empty => new();
}

public class UIWifiValueChangedEvent : EventBase
{
    public static UIWifiValueChangedEvent Empty => new();
}

public class WifiConfigurationRestoredEvent : EventBase
{
    public static WifiConfigurationRestoredEvent Empty => new();
}

/// <summary>
/// Reset has no factory member, so it has to be built through the constructor.
/// </summary>
public class UIValueChangedEvent(UIValueChangedEvent.UIValueChangedValue value) : EventBase
{
    public enum UIValueChangedValue
    {
        None,
        Reset,
        SelectionChanged
    }

    public UIValueChangedValue Value { get; } = value;

    public static UIValueChangedEvent Empty => new(UIValueChangedValue.None);
    public static UIValueChangedEvent SelectionChanged => new(UIValueChangedValue.SelectionChanged);
}

public class FirmwareUpdateVersionChanged(string version, string packageVersion) : EventBase
{
    public string Version { get; } = version;
    public string PackageVersion { get; } = packageVersion;

    public static FirmwareUpdateVersionChanged Create(string version, string packageVersion) => new(version, packageVersion);
}

/// <summary>
/// Carries a cancellation token along with the event, so a handler can observe cancellation.
/// </summary>
public class WifiCanStartUploadEvent(CancellationToken token) : EventBase
{
    public CancellationToken CancellationToken { get; } = token;

    public static WifiCanStartUploadEvent Create(CancellationToken token) => new(token);
}

/// <summary>
/// Holds the live DeviceContext, not a snapshot of its state.
/// </summary>
public class WifiUploadDeviceCompletedEvent(DeviceContext deviceContext) : EventBase
{
    public DeviceContext DeviceContext { get; } = deviceContext;

    public static WifiUploadDeviceCompletedEvent Create(DeviceContext deviceContext) => new(deviceContext);
}

public class ControlFlowStepCompleted(DeviceContext deviceContext) : EventBase
{
    public DeviceContext DeviceContext { get; } = deviceContext;

    public static ControlFlowStepCompleted Create(DeviceContext deviceContext) => new(deviceContext);
}

public class RestoreCompleted(DeviceContext deviceContext) : EventBase
{
    public DeviceContext DeviceContext { get; } = deviceContext;

    public static RestoreCompleted Create(DeviceContext deviceContext) => new(deviceContext);
}

/// <summary>
/// Has no factory member. Time comes from the local clock when the event is constructed, not when
/// it is handled. ResourceKey and Args are kept unformatted.
/// </summary>
public class HistoryEvent(HistoryEvenSeverity severity, string resourceKey, params object[] args) : EventBase
{
    public HistoryEvenSeverity Severity { get; } = severity;
    public string ResourceKey { get; } = resourceKey;
    /// <summary>
    /// With no arguments given, params yields an empty array, not null.
    /// </summary>
    public object[] Args { get; } = args;
    public DateTime Time { get; } = DateTime.Now;
}

public class LuaFileEvent(LuaOptionType type) : EventBase
{
    public LuaOptionType Type { get; } = type;

    public static LuaFileEvent Create(LuaOptionType type) => new(type);
}

public class RestoreCanStartEvent(UploaderContractSaveRestore restoredContract, CancellationToken token) : EventBase
{
    public UploaderContractSaveRestore RestoredContract { get; } = restoredContract;
    public CancellationToken CancellationToken { get; } = token;

    public static RestoreCanStartEvent Create(UploaderContractSaveRestore restoredContract, CancellationToken token) => new(restoredContract, token);
}

/// <summary>
/// The dictionary is stored as passed and not copied, so later changes by the publisher are visible
/// to handlers.
/// </summary>
public class ProgrammingCanStartEvent(Dictionary<string, UploaderContractSaveRestore> restoredContracts, LATS lats, CancellationToken token) : EventBase
{
    public Dictionary<string, UploaderContractSaveRestore> RestoredContracts { get; } = restoredContracts;
    public LATS Lats { get; } = lats;
    public CancellationToken CancellationToken { get; } = token;

    public static ProgrammingCanStartEvent Create(Dictionary<string, UploaderContractSaveRestore> restoredContracts, LATS lats, CancellationToken token) => new(restoredContracts, lats, token);
}

/// <summary>
/// This DeviceId is a string, not the DeviceId record.
/// </summary>
public class ProgrammingCompletedEvent(string deviceId, bool isSuccess) : EventBase
{
    public string DeviceId { get; } = deviceId;
    public bool IsSuccess { get; } = isSuccess;

    public static ProgrammingCompletedEvent Create(string deviceId, bool isSuccess) => new(deviceId, isSuccess);
}
