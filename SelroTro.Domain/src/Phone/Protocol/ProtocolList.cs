/*
 * Holds an immutable array behind a read-only list with element-wise equality and hashing, so two
 * lists with equal items compare and hash equal. The public constructor and the implicit
 * conversions from arrays and List copy their input. Collection expressions go through
 * ProtocolList.Create, which copies the span once and passes that array to Own without a second
 * copy, and a zero-length result there shares the Empty instance.
 */
using System.Collections;
using System.Runtime.CompilerServices;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>
/// The immutable wire-list representation used by the protocol. Config and
/// protocol record call sites can keep their literals, arrays, and query
/// results while the domain uses one canonical type.
/// </summary>
[CollectionBuilder(typeof(ProtocolList), nameof(ProtocolList.Create))]
public sealed class ProtocolList<T> : IReadOnlyList<T>, IEquatable<ProtocolList<T>>
{
    private readonly T[] items;

    public ProtocolList(IEnumerable<T> items)
    {
        this.items = [.. items];
    }

    /// <summary>
    /// The unused flag only separates this non-copying constructor from the public one, so the
    /// array passed in must not be kept or mutated by the caller.
    /// </summary>
    private ProtocolList(T[] items, bool _)
    {
        this.items = items;
    }

    public int Count => items.Length;

    public T this[int index] => items[index];

    public static ProtocolList<T> Empty { get; } = new(Array.Empty<T>(), true);

    public static implicit operator ProtocolList<T>(T[] items) => new(items);

    public static implicit operator ProtocolList<T>(List<T> items) => new(items);

    public static bool operator ==(ProtocolList<T>? lhs, ProtocolList<T>? rhs)
    {
        // Two nulls are equal, and a null on only one side is unequal because Equals returns false
        // for null.
        return lhs is null ? rhs is null : lhs.Equals(rhs);
    }

    public static bool operator !=(ProtocolList<T>? lhs, ProtocolList<T>? rhs) => !(lhs == rhs);

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

    public bool Equals(ProtocolList<T>? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (other.items.Length != items.Length)
        {
            return false;
        }

        var comparer = EqualityComparer<T>.Default;
        for (int index = 0; index < items.Length; index++)
        {
            if (!comparer.Equals(items[index], other.items[index]))
            {
                return false;
            }
        }

        return true;
    }

    public override bool Equals(object? obj) => obj is ProtocolList<T> other && Equals(other);

    public override int GetHashCode()
    {
        // Items are hashed in order, matching Equals, so lists holding the same items in a
        // different order usually hash differently.
        HashCode hash = default;
        foreach (T item in items)
        {
            hash.Add(item);
        }

        return hash.ToHashCode();
    }

    public override string ToString() => "[" + string.Join(", ", items) + "]";

    internal static ProtocolList<T> Own(T[] items) => items.Length == 0 ? Empty : new(items, true);
}

/// <summary>
/// Factory helpers for collection expressions over <see cref="ProtocolList{T}"/>.
/// </summary>
public static class ProtocolList
{
    public static ProtocolList<T> Create<T>(ReadOnlySpan<T> items) => ProtocolList<T>.Own([.. items]);
}
