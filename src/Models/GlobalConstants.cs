/*
 * Holds one process-wide integer setting that any code can change, defaulting to 3.
 */
namespace Peltebex.ProofMate.Models;

public static class GlobalConstants
{
    public static int BorderExpansion { get; set; } = 3;
}
