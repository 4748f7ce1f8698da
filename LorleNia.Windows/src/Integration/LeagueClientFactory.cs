using System;
using SelroTro.Domain.League;
using SelroTro.Domain.LiveClient;

namespace LorleNia.Windows.Integration;

// Client factories for the live-game and LCU endpoints; each client gets its own RiotPinnedHandler.
public static class LeagueClientFactory
{
    /// <summary>
    /// Each call builds a new handler and client, so callers own the returned client and should
    /// reuse it rather than create one per request.
    /// </summary>
    public static LiveClientDataClient CreateLiveClient(Action<string>? logError = null)
    {
        return new LiveClientDataClient(new RiotPinnedHandler(logError), logError);
    }

    public static LCUClient CreateLcuClient(ClientCredentials credentials, Action<string>? logError = null)
    {
        return new LCUClient(credentials, new RiotPinnedHandler(logError), logError);
    }
}
