namespace SelroTro.Domain.Updates;

/// <summary>One appcast entry offered as an update.</summary>
public sealed record UpdateCandidate(
    string Version,
    string Channel,
    string OperatingSystem,
    string DownloadUrl,
    string Signature,
    long Length,
    bool IsCritical);
