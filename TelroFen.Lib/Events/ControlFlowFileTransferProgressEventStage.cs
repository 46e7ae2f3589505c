/*
 * Stages reported for a file transfer: started, progress, skipped, or ended.
 */
namespace TelroFen.Lib.Events;

public enum ControlFlowFileTransferProgressEventStage
{
    Started,
    Progress,
    Skiped,
    Ended
}
