/*
 * Wraps Ed25519Checker so that a checker exists only for a well-formed key, and every verification
 * path, exceptions included, ends in Valid or Invalid. The string and file paths both feed into
 * VerifySignature. The engine sets a per-download file guard: while it is set, the named file is
 * refused once its deferral token fires. Missing, empty or oversized files are refused before they
 * are read.
 */
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;
using SelroTro.Domain.Updates;

namespace LorleNia.Windows.Updates;

/// <summary>
/// Signature verifier that only holds a well-formed Ed25519 key and only
/// accepts well-formed signatures.
/// </summary>
public sealed class StrictUpdateSignatureVerifier : ISignatureVerifier
{
    private readonly Ed25519Checker? _checker;
    /// <summary>
    /// Volatile because the engine sets and clears the guard while verification may run on another
    /// thread; it is read into a local once per check.
    /// </summary>
    private volatile FileGuard? _guard;
    private int _fileReads;

    public StrictUpdateSignatureVerifier(string? publicKey)
    {
        // A malformed key leaves _checker null, so HasValidKeyInformation is false and every
        // verification returns Invalid.
        if (!UpdateFeedPolicy.IsWellFormedPublicKey(publicKey)) return;
        try
        {
            var checker = new Ed25519Checker(SecurityMode.OnlyVerifySoftwareDownloads, publicKey, null, false);
            if (checker.HasValidKeyInformation()) _checker = checker;
        }
        catch (Exception)
        {
            _checker = null;
        }
    }

    public SecurityMode SecurityMode
    {
        // The mode is fixed; the setter ignores any value it is given.
        get => SecurityMode.OnlyVerifySoftwareDownloads;
        set { }
    }

    public bool HasValidKeyInformation() => _checker is not null;

    internal int FileReads => Volatile.Read(ref _fileReads);

    internal void GuardFile(string fileName, CancellationToken deferral)
        => _guard = new FileGuard(fileName, deferral);

    internal void ReleaseFile() => _guard = null;

    public ValidationResult VerifySignature(string signature, byte[] dataToVerify)
    {
        if (_checker is null || dataToVerify is null || !UpdateFeedPolicy.IsWellFormedSignature(signature))
            return ValidationResult.Invalid;
        try
        {
            // Any result other than Valid, and any exception, becomes Invalid.
            return _checker.VerifySignature(signature, dataToVerify) == ValidationResult.Valid
                ? ValidationResult.Valid
                : ValidationResult.Invalid;
        }
        catch (Exception)
        {
            return ValidationResult.Invalid;
        }
    }

    /// <remarks>
    /// The guarded installer is refused once its download has been deferred.
    /// </remarks>
    public ValidationResult VerifySignatureOfFile(string signature, string binaryPath)
    {
        if (_checker is null || string.IsNullOrEmpty(binaryPath) || !UpdateFeedPolicy.IsWellFormedSignature(signature))
            return ValidationResult.Invalid;

        try
        {
            var guard = _guard;
            if (guard is not null)
            {
                var name = Path.GetFileName(binaryPath);
                // Only the guarded file name, compared without regard to case, is refused after
                // deferral; other files pass this step.
                if (guard.Deferral.IsCancellationRequested && string.Equals(name, guard.FileName, StringComparison.OrdinalIgnoreCase))
                    return ValidationResult.Invalid;
            }

            var info = new FileInfo(binaryPath);
            // The allowed size runs from 1 byte up to MaxInstallerBytes.
            if (!info.Exists || info.Length is <= 0 or > UpdateFeedPolicy.MaxInstallerBytes)
                return ValidationResult.Invalid;

            // Counted only after the guard and size checks have passed, just before the whole file
            // is read.
            Interlocked.Increment(ref _fileReads);
            return VerifySignature(signature, File.ReadAllBytes(binaryPath));
        }
        catch (Exception)
        {
            return ValidationResult.Invalid;
        }
    }

    public ValidationResult VerifySignatureOfString(string signature, string data)
    {
        if (data is null) return ValidationResult.Invalid;
        try
        {
            // An exception while encoding the string or verifying the signature yields Invalid.
            return VerifySignature(signature, UpdateTransport.StrictUtf8.GetBytes(data));
        }
        catch (Exception)
        {
            return ValidationResult.Invalid;
        }
    }

    private sealed record FileGuard(string FileName, CancellationToken Deferral);
}
