/*
 * Checks whether a Version is the parameterless default 0.0, whose Build and Revision are -1, or
 * is zero in all four parts as 0.0.0.0. The two checks differ because unset parts are stored as
 * -1.
 */
using System;

namespace TelroFen.Lib.Extensions;

public static class VersionExtensions
{
    private static readonly Version _defaultVersion = new();

    public static bool IsNotSet(this Version v) => v.Major == _defaultVersion.Major && v.Minor == _defaultVersion.Minor && v.Build == _defaultVersion.Build && v.Revision == _defaultVersion.Revision;

    public static bool IsZero(this Version v) => v.Major == 0 && v.Minor == 0 && v.Build == 0 && v.Revision == 0;

    public static bool IsNotSetOrZero(this Version v) => v.IsNotSet() || v.IsZero();

    public static bool IsSame(this Version v, Version other) => v.CompareTo(other) == 0;
}
