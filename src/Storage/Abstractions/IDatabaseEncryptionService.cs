namespace Peltebex.ProofMate.Storage.Abstractions;

/// <summary>
/// 数据库中敏感字段的加密/解密抽象。
/// </summary>
public interface IDatabaseEncryptionService
{
    /// <summary>存储字段加密</summary>
    string EncryptForStorage(string plainText, string userId);

    /// <summary>导出 PRF 包字段加密</summary>
    string EncryptForExport(string plainText);

    /// <summary>存储字段解密</summary>
    string DecryptForStorage(string cipherText, string userId);

    /// <summary>导出 PRF 包字段解密</summary>
    string DecryptForExport(string cipherText);
}
