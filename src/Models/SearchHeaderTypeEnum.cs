namespace Peltebex.ProofMate.Models;

/// <summary>
/// 搜索结果节点类型
/// <para><see cref="SearchHeaderTypeEnum.SearchHeader"/>：表示搜索结果中的文件夹头部入口</para>
/// <para><see cref="SearchHeaderTypeEnum.FileHeader"/>：表示搜索结果中的文件入口</para>
/// <para><see cref="SearchHeaderTypeEnum.Result"/>：表示搜索命中的具体位置节点</para>
/// </summary>
public enum SearchHeaderTypeEnum
{
    /// <summary>
    /// Search Header Node
    /// </summary>
    SearchHeader,

    /// <summary>
    /// File Node
    /// </summary>
    FileHeader,

    /// <summary>
    /// Result Node
    /// </summary>
    Result,

    /// <summary>
    /// Replace Node
    /// </summary>
    Replace,

    /// <summary>
    /// File Node of a replace
    /// </summary>
    FileAndReplace,
}
