/*
 * Names the champion-select phases, from connecting through the loading screen.
 */
namespace SelroTro.Domain.ChampSelect;

public enum Phase
{
    Connecting,
    ClientOffline,
    Idle,
    InSelect,
    LoadingScreen,
}
