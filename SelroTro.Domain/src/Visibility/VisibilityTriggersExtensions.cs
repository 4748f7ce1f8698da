/*
 * True only when every bit of the flag is set.
 */
namespace SelroTro.Domain.Visibility;

public static class VisibilityTriggersExtensions
{
    public static bool Contains(this VisibilityTriggers triggers, VisibilityTriggers flag) =>
        (triggers & flag) == flag;
}
