using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.Versioning;
using SelroTro.Domain.League;

namespace LorleNia.Windows.Integration;

// Locates League's Client API (LCU): lockfiles next to running clients, then the default
// install path, then a WMI command-line lookup. Never throws.
[SupportedOSPlatform("windows")]
public static class LcuDiscovery
{
    private const string ProcessName = "LeagueClientUx";
    private const string ProcessImageName = "LeagueClientUx.exe";
    private const string DefaultLockfilePath = @"C:\Riot Games\League of Legends\lockfile";

    // logError receives one line per skipped failure; null silences.
    public static ClientCredentials? Discover(Action<string>? logError = null)
    {
        // The WMI query runs only when every lockfile candidate, including the default path,
        // yields nothing.
        return TryLockfileCandidates(logError) ?? TryWmiFallback(logError);
    }

    private static ClientCredentials? TryLockfileCandidates(Action<string>? logError)
    {
        foreach (var candidate in LockfilePathCandidates(logError))
        {
            var credentials = TryReadLockfile(candidate, logError);
            if (credentials is not null) return credentials;
        }
        return null;
    }

    private static IReadOnlyList<string> LockfilePathCandidates(Action<string>? logError)
    {
        Process[] processes;
        try
        {
            // A failure here still leaves the default path as a candidate rather than ending
            // discovery.
            processes = Process.GetProcessesByName(ProcessName);
        }
        catch (Exception ex)
        {
            logError?.Invoke($"LcuDiscovery: enumerating '{ProcessName}' processes failed: {ex.Message}");
            processes = [];
        }

        var candidates = new List<string>();
        foreach (var process in processes)
        {
            using (process)
            {
                string? imageFileName;
                try
                {
                    // MainModule can throw for processes this app cannot inspect; a null image
                    // path yields no derived candidate.
                    imageFileName = process.MainModule?.FileName;
                }
                catch (Exception)
                {                    // The module is not accessible — skip it.
                    imageFileName = null;
                }

                // Duplicate paths from several client processes are kept; reading one twice just
                // repeats a cheap attempt.
                var candidate = LcuLockfilePath.FromProcessImagePath(imageFileName);
                if (candidate is not null) candidates.Add(candidate);
            }
        }

        // Always include the default install path last,
        // it's still the right guess when enumeration or MainModule failed.
        candidates.Add(DefaultLockfilePath);
        return candidates;
    }

    internal static ClientCredentials? TryReadLockfile(string path, Action<string>? logError)
    {
        try
        {
            // FileShare.ReadWrite is needed because the client holds the file open for writing; a
            // stricter share mode makes the open fail.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);   // the client keeps its own handle on the lockfile
            using var reader = new StreamReader(stream);
            return ClientCredentials.FromLockfile(reader.ReadToEnd());
        }
        catch (FileNotFoundException)
        {            // Not running (or not finished starting); silent.
            return null;
        }
        catch (DirectoryNotFoundException)
        {            // Same, for a derived candidate path.
            return null;
        }
        catch (ClientCredentialsException)
        {            // Torn read while the client is still writing; silent, retried next poll.
            return null;
        }
        catch (Exception ex)
        {
            logError?.Invoke($"LcuDiscovery: reading lockfile '{path}' failed: {ex.Message}");
            return null;
        }
    }

    // Fallback: read the client's auth flags from its command line via WMI.
    private static ClientCredentials? TryWmiFallback(Action<string>? logError)
    {
        try
        {
            // ProcessImageName is a constant, so the interpolated WQL filter carries no outside
            // input.
            using var searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process " +
                $"WHERE Name = '{ProcessImageName}'");
            using var processes = searcher.Get();
            foreach (ManagementBaseObject process in processes)
            {
                using (process)
                {
                    if (process["CommandLine"] is not string commandLine ||
                        commandLine.Length == 0)
                    {
                        continue;
                    }
                    try
                    {
                        // Returns the first instance whose command line parses; later instances
                        // are not examined.
                        return ClientCredentials.FromProcessArgs(commandLine);
                    }
                    catch (ClientCredentialsException)
                    {                        // Malformed flags on one instance; silent
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logError?.Invoke($"LcuDiscovery: WMI fallback query failed: {ex.Message}");
        }
        return null;
    }
}
