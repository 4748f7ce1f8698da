/*
 * Enumerates account activation kinds, pipe listener start outcomes, send results, and URI scheme
 * registration decisions and outcomes, each with an explicit numeric value.
 */
namespace LorleNia.Windows.Phone.Activation;

public enum AccountActivationKind
{
    Show = 0,
    Callback = 1,
}

public enum AccountActivationPipeStartStatus
{
    Listening = 0,
    AlreadyListening = 1,
    NameInUse = 2,
    Failed = 3,
    Stopped = 4,
}

public enum AccountActivationSendResult
{
    Delivered = 0,
    Refused = 1,
    NoListener = 2,
    Failed = 3,
}

public enum AccountSchemeDecision
{
    Register = 0,
    AlreadyCurrent = 1,
    UpdateOwned = 2,
    Foreign = 3,
}

/// <summary>
/// Mirrors the four AccountSchemeDecision members and adds InvalidExecutable and Failed.
/// </summary>
public enum AccountSchemeRegistrationStatus
{
    Registered = 0,
    AlreadyRegistered = 1,
    Updated = 2,
    Foreign = 3,
    InvalidExecutable = 4,
    Failed = 5,
}

public enum AccountSchemeRemovalStatus
{
    Removed = 0,
    NotRegistered = 1,
    NotOwned = 2,
    Failed = 3,
}
