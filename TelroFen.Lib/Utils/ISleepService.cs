/*
 * Declares a single parameterless Sleep call that returns nothing.
 */
using CSharpFunctionalExtensions;

namespace TelroFen.Lib.Utils;

public interface ISleepService
{
    void Sleep();
}
