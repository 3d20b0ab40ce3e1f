/*
 * Carries three cleanup counts and sums deleted files and directories.
 */
namespace Peltebex.ProofMate.Abstractions;

public sealed record AppTempCleanupResult(int DeletedFiles, int DeletedDirectories, int FailedItems)
{
    public int DeletedItems => DeletedFiles + DeletedDirectories;
}
