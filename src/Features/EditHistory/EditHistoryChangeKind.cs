/*
 * Kind of change in edit history, with explicit values from 0 to 3.
 */
namespace Peltebex.ProofMate.Features.EditHistory;

public enum EditHistoryChangeKind
{
    None = 0,
    Insert = 1,
    Edit = 2,
    Delete = 3,
}
