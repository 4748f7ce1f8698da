using System;
using System.Collections.Generic;
using System.IO;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using LorleNia.Windows.Updates;
using SelroTro.Domain.Updates;

namespace LorleNia.Windows.Updates;

/// <summary>An installer process start request (seam between the launcher and the host's Process — never the updater).</summary>
public sealed record InstallerStartRequest(string FileName, string WorkingDirectory, IReadOnlyList<string> Arguments);

/// <summary>Verifies the staged installer file before it may be handed to the OS installer. Verification is: valid
/// key information of the signature verifier, a file name that matches the candidate's version, a candidate length
/// that is positive and at most 400 MiB, a file length equal to the candidate's length, and a NetSparkle signature
/// check over the exact bytes read. The SHA-256 of those bytes is logged. Only after all of that does the file's path
/// go to the host's start callback, together with the fixed silent arguments.</summary>
public sealed class VerifiedInstallerLauncher
{
    /// <summary>Fixed Inno Setup silent-install arguments.</summary>
    public static readonly IReadOnlyList<string> SilentArguments = ["/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART"];

    private ISignatureVerifier _verifier;
    private Func<InstallerStartRequest, bool> _start;
    private Action<string>? _log;
    private readonly UpdateFeedProfile _profile;
    private System.IO.FileStream? _held;

    /// <param name="verifier">Signature verifier; its key information must be valid for any launch.</param>
    public VerifiedInstallerLauncher(ISignatureVerifier verifier, Func<InstallerStartRequest, bool> start, Action<string>? log = null, UpdateFeedProfile? profile = null)
    {
        _verifier = verifier;
        _start = start;
        _log = log;
        _profile = profile ?? UpdateFeedProfile.PrivateBeta;
    }

    /// <summary>SHA-256 lower-hex of the most recently verified installer file. Null until a verification succeeded.</summary>
    public string? LastVerifiedSha256 { get; private set; }

    /// <summary>Verifies the staged installer against <paramref name="candidate"/> (its version, length and signature),
    /// then hands off. <paramref name="finalGate"/> is the last app-side decision callback and runs only after
    /// verification succeeds.</summary>
    public UpdateLaunchResult Launch(string? installerPath, UpdateCandidate candidate, Func<bool> finalGate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(finalGate);
        FileStream? verified = null;
        try
        {
            // Without valid key information no signature check can pass, so the launch is refused
            // before the file is touched.
            if (string.IsNullOrEmpty(installerPath) || !_verifier.HasValidKeyInformation())
            {
                return UpdateLaunchResult.InvalidInstaller;
            }

            string full = Path.GetFullPath(installerPath);
            string directory = Path.GetDirectoryName(full);
            // The file name must equal exactly the name the profile builds for the candidate's
            // version, compared ordinally and so case-sensitively.
            if (string.IsNullOrEmpty(directory) || !string.Equals(Path.GetFileName(full), _profile.InstallerFileName(candidate.Version), StringComparison.Ordinal)
                || _profile.VersionFromInstallerFileName(Path.GetFileName(full)) == null
                || candidate.Length <= 0 || candidate.Length > UpdateFeedPolicy.MaxInstallerBytes)
            {
                return UpdateLaunchResult.InvalidInstaller;
            }

            byte[] bytes;
            try
            {
                // FileShare.Read admits other readers only: nobody can write to the file while it is held open.
                verified = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Local read problem (file in use or access denied): treated as an integrity failure, not a crash.
                return UpdateLaunchResult.InvalidInstaller;
            }

            // The length is compared on the opened handle, so the file checked is the one whose
            // bytes are read.
            if (verified.Length != candidate.Length)
            {
                return UpdateLaunchResult.InvalidInstaller;
            }

            // The whole file goes into one array because the signature and SHA-256 are both
            // computed over exactly these bytes.
            bytes = new byte[verified.Length];
            verified.ReadExactly(bytes);
            if (verified.ReadByte() != -1)
            {
                // A byte beyond the promised length appeared between the Length read and now: refuse rather than
                // verify a path that no longer contains the candidate's promised bytes.
                return UpdateLaunchResult.InvalidInstaller;
            }

            var validation = _verifier.VerifySignature(candidate.Signature, bytes);
            if (validation != ValidationResult.Valid)
            {
                return UpdateLaunchResult.InvalidInstaller;
            }

            // The hash is recorded only after the signature passed, so LastVerifiedSha256 never
            // names an unverified file.
            LastVerifiedSha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
            _log?.Invoke($"update: installer verified version={candidate.Version} bytes={bytes.Length} sha256={LastVerifiedSha256}");

            // The app's final gate is checked only after verification succeeded.
            if (!finalGate())
            {
                return UpdateLaunchResult.GateClosed;
            }
            // The started path is the full path checked above, and the working directory is the
            // installer's own folder.
            bool started = _start(new InstallerStartRequest(full, directory, SilentArguments));
            if (!started)
            {
                return UpdateLaunchResult.Failed;
            }

            // Keep the read-shared handle open so the verified file cannot be overwritten or deleted while the
            // installer runs.
            _held = verified;
            verified = null;
            return UpdateLaunchResult.Launched;
        }
        catch (Exception)
        {
            // Any unexpected failure is reported as a launch failure, never thrown.
            return UpdateLaunchResult.Failed;
        }
        finally
        {
            // Every refusal or failure path closes the handle here, releasing the file.
            verified?.Dispose();
        }
    }

    /// <summary>Real start via the process API: no shell, exact file path, fixed silent arguments only. Never throws (host path).</summary>
    public static bool StartProcess(InstallerStartRequest request)
    {
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo
            {
                FileName = request.FileName,
                WorkingDirectory = request.WorkingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var argument in request.Arguments)
            {
                // ArgumentList passes each argument separately, so the process API handles the
                // quoting.
                info.ArgumentList.Add(argument);
            }

            // Disposing the Process object only releases the handle; the installer keeps running.
            using var process = System.Diagnostics.Process.Start(info);
            return process is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
