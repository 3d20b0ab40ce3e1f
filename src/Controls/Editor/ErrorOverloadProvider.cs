/*
 * Backs the overload window with a list of spell errors, where SelectedIndex chooses one of them.
 * A change of index raises notifications for the index text, header and content so the window
 * updates. The header is the error message and the content shows the wrong words, an arrow and the
 * correction. The index text is 1-based, so the second of five errors shows "2/5".
 */
using AvaloniaEdit.CodeCompletion;
using CommunityToolkit.Mvvm.ComponentModel;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Controls;

/// <summary>
/// 错误提示窗口的数据源：每个拼写错误是一项，上下键在错误之间切换。
/// </summary>
public sealed class ErrorOverloadProvider : ObservableObject, IOverloadProvider
{
    private readonly IList<TibetSpellErrorRsp> _errors;
    private int _selectedIndex;

    public ErrorOverloadProvider(IList<TibetSpellErrorRsp> errors)
    {
        _errors = errors;
    }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // The dependent notifications are raised only when the value actually changes.
            if (SetProperty(ref _selectedIndex, value))
            {
                OnPropertyChanged(nameof(CurrentIndexText));
                OnPropertyChanged(nameof(CurrentHeader));
                OnPropertyChanged(nameof(CurrentContent));
            }
        }
    }

    public int Count => _errors.Count;

    public string CurrentIndexText => $"{SelectedIndex + 1}/{Count}";

    public object CurrentHeader => _errors[SelectedIndex].ErrorMessage;

    public object CurrentContent => $"{_errors[SelectedIndex].ErrorWords} → {_errors[SelectedIndex].CorrectWords}";
}
