/*
 * Builds, once per enum type, two lookup tables between enum cases and their wire names, then
 * caches them in a concurrent map keyed by the enum type. Name uses one table to turn a value into
 * its wire string, and TryParse uses the other for the reverse. Both build the table on first use.
 */
using System.Collections.Concurrent;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>
/// Round-trip codecs for the protocol enums: raw values are the case names with a
/// lower-cased first letter, and unknown values decode to nothing.
/// </summary>
public static class WireEnum
{
    /// <summary>
    /// Values are stored boxed; lookups box the T value, and boxed enum equality matches only the
    /// same enum type, which holds because each table is keyed by typeof(T).
    /// </summary>
    private static readonly ConcurrentDictionary<Type, (Dictionary<string, object> Parse, Dictionary<object, string> Name)> Tables = new();

    /// <summary>
    /// Only values produced by Enum.GetValues are in the table, so combined flags or undefined
    /// numeric values throw.
    /// </summary>
    public static string Name<T>(T value) where T : struct, Enum
    {
        var table = Table<T>();
        return table.Name.TryGetValue(value, out var name)
            ? name
            : throw new ArgumentOutOfRangeException(nameof(value), value, "Not a defined protocol case.");
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive: "readyCheck" parses but "ReadyCheck" does not. On
    /// failure, value is default(T).
    /// </summary>
    public static bool TryParse<T>(string raw, out T value) where T : struct, Enum
    {
        var table = Table<T>();
        if (table.Parse.TryGetValue(raw, out var found))
        {
            value = (T)found;
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>
    /// GetOrAdd may run the factory more than once under contention, but only one result is kept
    /// for the type.
    /// </summary>
    private static (Dictionary<string, object> Parse, Dictionary<object, string> Name) Table<T>() where T : struct, Enum
        => Tables.GetOrAdd(typeof(T), _ =>
        {
            var parse = new Dictionary<string, object>(StringComparer.Ordinal);
            var name = new Dictionary<object, string>();
            foreach (T value in Enum.GetValues<T>())
            {
                var raw = value.ToString();
                // For example, a case named ReadyCheck becomes "readyCheck". Enum names are never
                // empty, so raw[0] exists.
                var camel = string.Concat(char.ToLowerInvariant(raw[0]), raw[1..]);
                parse[camel] = value;
                name[value] = camel;
            }
            return (parse, name);
        });
}
