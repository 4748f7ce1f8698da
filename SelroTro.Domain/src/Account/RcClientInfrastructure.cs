namespace SelroTro.Domain.Account;

/// <summary>
/// Storage for the desktop account session's bytes. Read returns null when nothing is stored and
/// throws when what is stored cannot be read this run; Delete reports whether the value is gone.
/// </summary>
public interface IRcSessionStorage
{
    /// <summary>
    /// Returns null when nothing is stored and throws when the value exists but cannot be read.
    /// </summary>
    byte[]? Read();
    void Write(byte[] data);
    /// <summary>
    /// Returns false when the value may still exist; RcSessionStore then writes a tombstone over
    /// it.
    /// </summary>
    bool Delete();
}

/// <summary>Opens a URL in the system browser; false when it could not be opened.</summary>
public interface IRcBrowser
{
    bool Open(Uri url);
}

/// <summary>Waits for a number of milliseconds.</summary>
public interface IRcDelay
{
    /// <summary>
    /// The delay is given in milliseconds as a long, and the token lets the wait be cancelled.
    /// </summary>
    Task DelayAsync(long milliseconds, CancellationToken cancellationToken);
}

/// <summary>Inhibits desktop session restore while the app holds a session.</summary>
public interface IRcRestoreGate
{
    bool IsInhibited { get; }
    void Inhibit();
    void Release();
}
