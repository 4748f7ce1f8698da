/*
 * Defines records for a rune perk and for a rune path, which holds its perks grouped into rows. It
 * also defines a validation error that pairs a RuneValidationErrorKind with an optional number and
 * renders the pair as English text.
 */
using System.Globalization;

namespace SelroTro.Domain.Phone.Presets;

public sealed record RunePerk(long Id, string Name);

public sealed record RuneStyle(long Id, string Name, IReadOnlyList<IReadOnlyList<RunePerk>> Rows);

/// <summary>
/// Value defaults to 0. It appears in the message only for WrongPerkCount, UnknownStyle,
/// PrimaryRowMismatch and ShardRowMismatch; the other kinds ignore it.
/// </summary>
public sealed record RuneValidationError(RuneValidationErrorKind Kind, long Value = 0)
{
    /// <summary>
    /// For example, WrongPerkCount with Value 7 gives "A rune page needs 9 choices (has 7).". Any
    /// kind without an arm falls back to its enum member name, so Description always returns some
    /// text.
    /// </summary>
    public string Description => Kind switch
    {
        RuneValidationErrorKind.WrongPerkCount    => "A rune page needs 9 choices (has " + Inv(Value) + ").",
        RuneValidationErrorKind.UnknownStyle      => "Unknown rune path " + Inv(Value) + ".",
        RuneValidationErrorKind.SameStyleTwice    => "Primary and secondary paths must differ.",
        RuneValidationErrorKind.KeystoneNotInPrimary => "The keystone must come from the primary path.",
        RuneValidationErrorKind.PrimaryRowMismatch   => "Primary row " + Inv(Value) + " has a rune from another row or path.",
        RuneValidationErrorKind.SecondaryNotInSubStyle => "Secondary runes must come from rows 1–3 of the secondary path.",
        RuneValidationErrorKind.SecondarySameRow       => "Secondary runes must come from two different rows.",
        RuneValidationErrorKind.ShardRowMismatch       => "Stat shard " + Inv(Value) + " isn't valid for that row.",
        _ => Kind.ToString()
    };

    /// <summary>
    /// Overriding ToString makes logging and string interpolation show the message instead of the
    /// record's default listing of its members.
    /// </summary>
    public override string ToString() => Description;

    private static string Inv(long value) => value.ToString(CultureInfo.InvariantCulture);
}
