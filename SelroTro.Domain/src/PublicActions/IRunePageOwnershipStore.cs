namespace SelroTro.Domain.PublicActions;

/// <summary>
/// Per-PUUID storage of SelroTro's owned rune-page identity.
/// </summary>
public interface IRunePageOwnershipStore
{
    /// <summary>The owned page id, if one is recorded for this account.</summary>
    int? GetOwnedPageId(string puuid);

    /// <summary>
    /// Records (non-null) or clears (null) the owned page id. Returns
    /// true when this changed the persisted value.
    /// </summary>
    bool SetOwnedPageId(string puuid, int? pageId);

    /// <summary>
    /// The pending first creation, or null when none.
    /// </summary>
    RunePendingCreation? GetPendingCreation(string puuid);

    /// <summary>
    /// Records or clears the pending creation. Returns true when the
    /// persisted value changed.
    /// </summary>
    bool SetPendingCreation(string puuid, RunePendingCreation? pending);

    /// <summary>
    /// This account's allow-page-update consent. Null means never
    /// answered.
    /// </summary>
    bool? GetUpdateConsent(string puuid);

    /// <summary>
    /// Records or clears the account's consent. Returns true when the
    /// persisted value changed.
    /// </summary>
    bool SetUpdateConsent(string puuid, bool? consent);
}
