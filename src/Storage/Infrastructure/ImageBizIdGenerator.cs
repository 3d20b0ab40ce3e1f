namespace Peltebex.ProofMate.Storage.Infrastructure;

using FlakeId;

/// <summary>
/// Generates Snowflake IDs for image records.
/// </summary>
public static class ImageBizIdGenerator
{
    /// <summary>
    /// Casts the FlakeId value to long so it fits SQLite INTEGER columns.
    /// </summary>
    public static long NewId() => (long)Id.Create();
}
