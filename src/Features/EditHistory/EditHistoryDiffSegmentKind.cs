/*
 * Marks a diff segment as equal, inserted or deleted, numbered 0 to 2.
 */
namespace Peltebex.ProofMate.Features.EditHistory;

public enum EditHistoryDiffSegmentKind
{
    Equal = 0,
    Insert = 1,
    Delete = 2,
}
