/*
 * Shared invariant, case-insensitive comparer that sorts champion names.
 */
using System.Globalization;

namespace SelroTro.Domain.Phone.Presets;

internal static class PresetText
{
    internal static readonly StringComparer NameOrder =
        StringComparer.Create(CultureInfo.InvariantCulture, true);
}
