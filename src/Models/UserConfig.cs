using CommunityToolkit.Mvvm.ComponentModel;

namespace Peltebex.ProofMate.Models;

/// <summary>
/// 用户配置类
/// </summary>
public partial class UserConfig : BaseObservableObject
{
    /// <summary>
    /// 获取或设置一个值，该值指示是否进行pfm文件夹的管理。
    /// </summary>
    [ObservableProperty]
    public partial bool PfmEnabled { get; set; } = false;

    /// <summary>
    /// 获取或设置一个值，该值指示是否启用批量替换功能。
    /// </summary>
    [ObservableProperty]
    public partial bool PfmGlobalReplace { get; set; } = false;

    /// <summary>
    /// 获取或设置一个值，该值指示是否在批量替换时启用整个段落的替换功能。
    /// </summary>
    [ObservableProperty]
    public partial bool PfmParagraph { get; set; } = false;

    /// <summary>
    /// 获取或设置一个值，该值指示整个段落是否包含背阿
    /// </summary>
    [ObservableProperty]
    public partial bool PfmParagraphBa { get; set; } = false;

    /// <summary>
    /// 获取或设置一个值，该值指示启动处理时间统计
    /// </summary>
    [ObservableProperty]
    public partial bool PfmProcessTime { get; set; } = false;

    /// <summary>
    /// 获取或设置一个值，该值指示处理时间统计是否计算半角
    /// </summary>
    [ObservableProperty]
    public partial bool PfmProcessTimeBa { get; set; } = false;

    /// <summary>
    /// 获取或设置一个值，该值指示是否在字数统计后添加背阿
    /// </summary>
    [ObservableProperty]
    public partial bool PfmRowBa { get; set; } = false;

    /// <summary>
    /// 统计几行（行尾）
    /// </summary>
    [ObservableProperty]
    public partial bool PfmRow { get; set; } = false;

    /// <summary>
    /// 获取或设置一个值，该值指示是否在需求相关操作后删除操作记录文件。
    /// </summary>
    [ObservableProperty]
    public partial bool PfmDeleteActivityLog { get; set; } = false;

    /// <summary>
    /// 获取或设置每秒钟显示的字符数量。
    /// </summary>
    [ObservableProperty]
    public partial int CharsPerSecond { get; set; } = 2;

    /// <summary>
    /// 获取或设置一个值，该值指示是否启用强制使用背阿。
    /// </summary>
    [ObservableProperty]
    public partial bool BlockingAlertBa { get; set; } = false;

    /// <summary>
    /// 获取或设置点汇率
    /// </summary>
    [ObservableProperty]
    public partial decimal PointRate { get; set; } = 1.5m;
}
