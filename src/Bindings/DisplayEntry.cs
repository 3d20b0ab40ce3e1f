/*
 * One edit history row; EditHistoryMapper sets ChangeEntry only on change rows and sets LineNumber
 * to the row's group line.
 */
using System;
using System.Collections.Generic;
using Peltebex.ProofMate.Features.EditHistory;

namespace Bindings;

/// <summary>
/// 编辑历史列表中的一行：行标题或单条修改。
/// </summary>
internal sealed class DisplayEntry
{
    public ToggleState Kind { get; init; }

    public int LineNumber { get; init; }

    public IReadOnlyList<int> AffectedLines { get; init; } = Array.Empty<int>();

    public EditHistoryChangeEntry? ChangeEntry { get; init; }
}
