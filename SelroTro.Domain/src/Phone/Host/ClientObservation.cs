namespace SelroTro.Domain.Phone.Host;

/// <summary>
/// Discriminated union for client observation results.
/// </summary>
public abstract record ClientObservation
{
    /// <summary>
    /// The private constructor limits derivation to the nested records, so the switches below see a
    /// closed set of cases and the default arms cover only ClientAbsent, AuthenticationFailed,
    /// SourceError and Invalid.
    /// </summary>
    private ClientObservation()
    {
    }

    /// <summary>
    /// Account identity if known (not NoAccount).
    /// </summary>
    public AccountIdentity? Account => this switch
    {
        NoAccount => null,
        OutsideDraft o => o.AccountID,
        ChampSelect c => c.AccountID,
        ReadyCheck r => r.AccountID,
        _ => null
    };

    /// <summary>
    /// Client generation ID, for diagnostic purposes.
    /// </summary>
    public string? ClientGeneration => this switch
    {
        NoAccount n => n.ClientGenerationID,
        OutsideDraft o => o.ClientGenerationID,
        ChampSelect c => c.ClientGenerationID,
        ReadyCheck r => r.ClientGenerationID,
        _ => null
    };

    /// <summary>
    /// Ready check state if in ReadyCheck observation.
    /// </summary>
    public ReadyCheckState? ReadyCheckState => (this as ReadyCheck)?.State;

    /// <summary>
    /// Champ select state if in ChampSelect observation.
    /// </summary>
    public ChampSelectState? ChampSelectState => (this as ChampSelect)?.State;

    /// <summary>
    /// True only for OutsideDraft observation, which definitively means out of draft.
    /// </summary>
    public bool DefinitivelyOutsideDraft => this is OutsideDraft;

    /// <summary>
    /// Client absent observation.
    /// </summary>
    public sealed record ClientAbsent(string Detail) : ClientObservation;

    /// <summary>
    /// Authentication failed observation.
    /// </summary>
    public sealed record AuthenticationFailed() : ClientObservation;

    /// <summary>
    /// Source error observation.
    /// </summary>
    public sealed record SourceError(string Detail) : ClientObservation;

    /// <summary>
    /// Invalid observation.
    /// </summary>
    public sealed record Invalid(string Detail) : ClientObservation;

    /// <summary>
    /// No account observation.
    /// </summary>
    public sealed record NoAccount(string ClientGenerationID) : ClientObservation;

    /// <summary>
    /// Out of draft observation.
    /// </summary>
    public sealed record OutsideDraft(
        AccountIdentity AccountID,
        string ClientGenerationID,
        string Phase
    ) : ClientObservation;

    /// <summary>
    /// Champ select observation.
    /// </summary>
    public sealed record ChampSelect(
        AccountIdentity AccountID,
        string ClientGenerationID,
        ChampSelectState State
    ) : ClientObservation;

    /// <summary>
    /// Ready check observation.
    /// </summary>
    public sealed record ReadyCheck(
        AccountIdentity AccountID,
        string ClientGenerationID,
        ReadyCheckState State
    ) : ClientObservation;
}
