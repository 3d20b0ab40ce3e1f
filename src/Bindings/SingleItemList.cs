/*
 * Read-only list wrapping exactly one item: index 0 returns it, any other index throws
 * ArgumentOutOfRangeException, and enumeration yields it once.
 */
using System.Collections;

namespace Bindings;

/// <summary>
/// 只含一个元素的只读列表，免去为单个元素分配数组。
/// </summary>
internal sealed class SingleItemList<T>(T item) : IReadOnlyList<T>
{
    public int Count => 1;

    public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));

    public IEnumerator<T> GetEnumerator()
    {
        yield return item;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
