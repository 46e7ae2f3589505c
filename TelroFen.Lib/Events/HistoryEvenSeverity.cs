/*
 * Severity levels Info, Warning and Error, with values 0 through 2.
 */
namespace TelroFen.Lib.Events;

public enum HistoryEvenSeverity
{
    Info,
    Warning,
    Error
}
