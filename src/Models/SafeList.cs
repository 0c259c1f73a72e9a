using System.Collections;

namespace ZenriTra.OrchardCore.ContentStudio.Api.Models;

/// <summary>A read-only list that copies its items when it is built, so later changes to the source do not show through.</summary>
public sealed class SafeList<T>(IEnumerable<T> items) : IReadOnlyList<T>
{
    /// <summary>
    /// The source is enumerated once, here. The items themselves are shared, not cloned.
    /// </summary>
    private readonly T[] _items = items.ToArray();

    public T this[int index] => _items[index];

    public int Count => _items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
