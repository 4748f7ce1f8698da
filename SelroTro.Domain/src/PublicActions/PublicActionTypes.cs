/*
 * Declares the export provider enum and a rune transport with a discovery step that returns a bool
 * and a request/reply send.
 */
namespace SelroTro.Domain.PublicActions;

public enum ExportProvider
{
    Opgg,
    Other,
}

public interface IRuneLcuTransport
{
    Task<bool> DiscoverAsync(CancellationToken ct);
    Task<RuneLcuReply> SendAsync(RuneLcuRequest request, CancellationToken ct);
}
