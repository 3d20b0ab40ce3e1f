/*
 * Base view model that adds change notification from ObservableObject and a small text lookup that
 * returns unknown keys unchanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Peltebex.ProofMate.ViewModels;

public class ViewModelBase : ObservableObject
{
    /// <summary>
    /// 按键取界面文本（ParagraphInitDialogViewModel 调用）。
    /// </summary>
    protected static string L(string key) => key switch
    {
        "statistics.nothing" => "尚未统计段落数",
        _ => key
    };
}
