using System.Text.Json;

namespace SelroTro.Domain.Account;

/// <summary>
/// Sends one request and reads the whole response.
/// </summary>
public interface IRcHttpTransport
{
    /// <summary>
    /// Completes once the connection attempt and any response have concluded.
    /// </summary>
    Task<RcHttpResponse> SendAsync(RcHttpRequest request, CancellationToken cancellationToken);
}
