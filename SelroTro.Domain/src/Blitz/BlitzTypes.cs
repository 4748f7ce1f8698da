/*
 * Declares the enums and seams for fetching champion builds: a transport that GETs a URL, a source
 * that turns a lookup into build sections, and a provider of reference data.
 */
namespace SelroTro.Domain.Blitz;

public enum BlitzMetaSurface
{
    Popular,
    ChampSelect,
}

public enum BlitzQueue
{
    RankedSolo,
    Aram,
}

public enum BlitzRole
{
    Top,
    Jungle,
    Mid,
    Bot,
    Support,
}

public enum BlitzTransportFailureKind
{
    Http,
    Timeout,
    TooLarge,
    Network,
}

public interface IBlitzBuildSource
{
    Task<BlitzOutcome<BlitzSections>> FetchAsync(BlitzLookup lookup, CancellationToken ct);
}

public interface IBlitzReferenceProvider
{
    Task<BlitzReference> GetAsync(CancellationToken ct);
}

public interface IBlitzTransport
{
    Task<BlitzTransportResult> GetAsync(Uri url, CancellationToken ct);
}
