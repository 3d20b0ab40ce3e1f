/*
 * Moves the selection in an attached search result grid by raising synthetic Up/Down key events on
 * it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Peltebex.ProofMate.Abstractions;

namespace Peltebex.ProofMate.Features.SystemParam;

/// <summary>
/// 在搜索结果树中模拟上下方向键，移动选中项
/// </summary>
public sealed class SearchTreeNavigator : ISearchTreeNavigator
{
    /// <summary>
    /// Null until Attach, and the arrow calls do nothing until then.
    /// </summary>
    private TreeDataGrid? _grid;

    public void Attach(TreeDataGrid grid) => _grid = grid;

    public void SimulateArrowUp() => Simulate(Key.Up);

    public void SimulateArrowDown() => Simulate(Key.Down);

    private void Simulate(Key key)
    {
        if (_grid == null) return;
        // Focus comes first, so the grid handles the keys as if typed.
        _grid.Focus();
        // 搜索结果面板在 KeyUp 上处理选中项，所以按下与抬起都要发出
        _grid.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, Source = _grid });
        _grid.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = key, Source = _grid });
    }
}
