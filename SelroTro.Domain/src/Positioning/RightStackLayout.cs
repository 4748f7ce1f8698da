/*
 * Two fractions and a gap for a right-side stack, with Standard as a preset.
 */
namespace SelroTro.Domain.Positioning;

public readonly record struct RightStackLayout(
    double InsetFraction,
    double RaiseFraction,
    double Gap)
{
    public static readonly RightStackLayout Standard = new(InsetFraction: 0.1, RaiseFraction: 0.12, Gap: 12.0);
}
