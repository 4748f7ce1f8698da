namespace SelroTro.Domain.ChampSelect;

public enum MetaRole
{
    Top,
    Jungle,
    Mid,
    /// <summary>
    /// The bottom lane is named Adc here but Bot in BlitzRole, so a mapping is needed between them.
    /// </summary>
    Adc,
    Support,
    Unknown,
}

public enum Phase
{
    Connecting,
    ClientOffline,
    Idle,
    InSelect,
    LoadingScreen,
}

public enum TierPosition
{
    Top,
    Jungle,
    Mid,
    Adc,
    Support,
}
