using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

/// <summary>One pending authored request awaiting a desktop share.</summary>
public sealed record IntentStatus(string Id, string Title, string Note);
