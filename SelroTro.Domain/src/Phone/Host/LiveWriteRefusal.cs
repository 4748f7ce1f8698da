using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

/// <summary>
/// The refusal a gate answers with when no legal clearance can be formed.
/// It is a concrete value, not an exception. The code carries the reason; the
/// message is the user-shown text and carries nothing else.
/// </summary>
public sealed record LiveWriteRefusal(RefusalCode Code, string Message);
