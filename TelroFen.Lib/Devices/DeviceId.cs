namespace TelroFen.Lib.Devices;

/// <summary>
///     Identity of one connected thermostat: a unique id plus the COM port it was found on.
///     Two ids may share a port (see the duplicate-port check in <see cref="DeviceManager"/>).
/// </summary>
public sealed record DeviceId(Guid Id, int Port)
{
    public static DeviceId Create(int port) => new(Guid.NewGuid(), port);

    /// <summary>
    /// Shows only the first 8 characters of the guid, enough to tell ids on one port apart in logs.
    /// </summary>
    public override string ToString() => $"COM{Port}#{Id.ToString()[..8]}";
}
