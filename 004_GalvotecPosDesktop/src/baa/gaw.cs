using System.Collections.ObjectModel;

namespace baa;

/// <summary>A read-only list over the given items.</summary>
internal sealed class gaw<T> : ReadOnlyCollection<T>
{
    public gaw(IList<T> items) : base(items)
    {
    }
}
