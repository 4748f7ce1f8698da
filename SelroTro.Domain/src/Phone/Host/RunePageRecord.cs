using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

/// <summary>An owned rune page — <see cref="Protocol.RunePageSpec"/> plus the numeric id the LCU assigned.</summary>
/// <param name="Id"><c>id</c> from the LCU's rune-page record.</param>
/// <param name="IsEditable"><c>true</c> only when the LCU marked it editable.</param>
/// <param name="Content">The input-shaped spec the LCU returned.</param>
public sealed record RunePageRecord(long Id, string Name, bool IsEditable, RunePageSpec Content);
