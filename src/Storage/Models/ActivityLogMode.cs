namespace Peltebex.ProofMate.Storage.Models
{
    /// <summary>
    /// Selects which log set GetActivityLogsAsync returns. The numeric values are stored, so keep
    /// them fixed.
    /// </summary>
    public enum ActivityLogMode
    {
        /// <summary>
        /// 校对模式。
        /// </summary>
        Proofreading = 0,

        /// <summary>
        /// 审查模式。
        /// </summary>
        Review = 1
    }
}
