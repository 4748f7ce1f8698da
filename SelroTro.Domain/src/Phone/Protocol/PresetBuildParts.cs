/*
 * Plain records for a preset's item groups and skill plan, each with a FromJson that reads one
 * JSON object into the record; the value bounds live in BuildPreset.RichFieldErrors.
 */
using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>
/// FromJson always passes count from the JSON, so the default Count of 1 applies only when code
/// constructs a selection directly.
/// </summary>
public sealed record PresetItemSelection(long Id, long Count = 1)
{
    internal static PresetItemSelection FromJson(JsonElement e)
    {
        WireRead.Object(e);
        return new PresetItemSelection(WireRead.Int(e, "id"), WireRead.Int(e, "count"));
    }
}

public sealed record PresetItemBlock(string Kind, string? Label, ProtocolList<PresetItemSelection> Items)
{
    internal static PresetItemBlock FromJson(JsonElement e)
    {
        WireRead.Object(e);
        return new PresetItemBlock(
            WireRead.Str(e, "kind"),
            WireRead.OptStr(e, "label"),
            WireRead.List(e, "items", PresetItemSelection.FromJson));
    }
}

public sealed record PresetSkillPlan(ProtocolList<string> Opening, ProtocolList<string> MaxOrder)
{
    internal static PresetSkillPlan FromJson(JsonElement e)
    {
        WireRead.Object(e);
        return new PresetSkillPlan(
            WireRead.List(e, "opening", WireRead.String),
            WireRead.List(e, "maxOrder", WireRead.String));
    }
}
