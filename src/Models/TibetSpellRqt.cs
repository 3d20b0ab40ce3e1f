using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Peltebex.ProofMate.Models;

public record TibetanTongApiResponse<T> : ITibetanTongApiResponse
{
    /// <summary>
    /// 响应码
    /// </summary>
    public int Code { get; set; }

    /// <summary>
    /// 响应信息
    /// </summary>
    public string Msg { get; set; } = string.Empty;

    /// <summary>
    /// 响应数据体
    /// </summary>
    public T? Data { get; set; }

    /// <summary>
    /// 元数据
    /// </summary>
    public MetaModel? Meta { get; set; }

    /// <summary>
    /// 附加信息
    /// </summary>
    public object? Details { get; set; }

    /// <summary>
    /// Only the exact code 2000000 is success. A code matched by none of these checks, such as
    /// 5000000, makes every method return false.
    /// </summary>
    public bool IsSuccess() => Code == 2000000;

    public bool IsUnAuthorized()
    {
        // Any code from 4010000 through 4019999 counts as unauthorized, so new codes with the 401
        // prefix are covered without a change here.
        return Code is >= 4010000 and < 4020000;
    }

    /// <summary>
    /// 4291003 and 4291002 differ only in the last digit and map to separate checks, so neither can
    /// stand in for the other.
    /// </summary>
    public bool IsUserLimit() => Code == 4291003;

    /// <summary>
    /// Only these four codes count as insufficient; any other 4031xxx code returns false.
    /// </summary>
    public bool IsInsufficient() => Code is 4031001 or 4031002 or 4031003 or 4031004;

    public bool IsDailyLimit() => Code == 4291002;

    /// <summary>
    /// 元数据
    /// </summary>
    /// <param name="Limit">最大上限</param>
    /// <param name="Page">当前页</param>
    /// <param name="Total">总数</param>
    public record MetaModel(int Page, int Limit, int Total);
}

/// <summary>
/// 藏文校对请求模型
/// </summary>
/// <param name="RequestID">请求ID</param>
/// <param name="JsonData">校对文本数据</param>
/// <param name="IdStr">文本资源ID</param>
/// <param name="EncryptedType">加密方式，默认为2</param>
public record TibetSpellCheckRqt(
    string RequestID,
    string JsonData,
    string IdStr,
    int EncryptedType = 2);

/// <summary>
/// 响应包装类型
/// </summary>
/// <typeparam name="T">数据类型</typeparam>
/// <param name="Code">响应码</param>
/// <param name="Data">响应数据</param>
public record CommonRsp<T>(int Code, T Data);

/// <summary>
/// 拼写错误模型
/// </summary>
public partial class TibetSpellErrorRsp : ObservableObject
{
    /// <summary>
    /// 行号
    /// </summary>
    [JsonPropertyName("line_number")]
    public int LineNumber { get; set; }

    /// <summary>
    /// 错误信息
    /// </summary>
    [JsonPropertyName("error_message")]
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// 错误单词
    /// </summary>
    [JsonPropertyName("error_words")]
    public string ErrorWords { get; set; } = string.Empty;

    /// <summary>
    /// 纠正后的正确词汇
    /// </summary>
    [JsonPropertyName("correct_words")]
    public string CorrectWords { get; set; } = string.Empty;

    /// <summary>
    /// 上下文内容
    /// </summary>
    [JsonPropertyName("context")]
    public string Context { get; set; } = string.Empty;

    /// <summary>
    /// 行内位置
    /// </summary>
    [JsonPropertyName("position_in_line")]
    public int PositionInLine { get; set; }

    /// <summary>
    /// 错误长度
    /// </summary>
    [JsonPropertyName("error_length")]
    public int ErrorLength { get; set; }

    /// <summary>
    /// 是否阻止校对下一步
    /// </summary>
    [JsonPropertyName("blocking_alert")]
    public bool BlockingAlert { get; set; }

    /// <summary>
    /// 错误类型
    /// </summary>
    [JsonPropertyName("error_type")]
    public SpellingErrorType SpellingErrorType { get; set; }

    /// <summary>
    /// 界面状态，不参与序列化
    /// </summary>
    [ObservableProperty]
    [JsonIgnore]
    private bool view;
}

/// <summary>
/// 藏文拼写错误类型
/// </summary>
public partial class SpellingErrorTypeItem(int key, string name, bool isSelected = false) : ObservableObject
{
    /// <summary>
    /// 错误类型值
    /// </summary>
    public int Key { get; } = key;

    /// <summary>
    /// 错误类型名称
    /// </summary>
    public string Name { get; } = name;

    /// <summary>
    /// The generated IsSelected property raises change notifications; the field takes its start
    /// value from the constructor argument.
    /// </summary>
    [ObservableProperty]
    private bool isSelected = isSelected;
}
