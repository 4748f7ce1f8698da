using SelroTro.Domain.Builds;

namespace SelroTro.Domain.PublicActions;

/// <summary>
/// Champion-select side contract: what the draft button applies. Pure data,
/// no UI, no network. The resolved payload rides along with the context.
/// </summary>
public sealed record DraftActionContext(
    string SessionId,
    int ChampionId,
    string ChampionName,
    string Role,
    MetaModeRoute Mode,
    ExportBuildPayload Payload,
    RecommendationBasis Basis,
    string Opponent,
    ExportProvider Provider,
    bool Fallback);
