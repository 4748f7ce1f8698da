// Stand-in for the NetSparkleUpdater package (not served by any registry here): the interfaces that
// LorleNia.Windows' Updates/ code implements or sets, written from those callers.
using System.ComponentModel;
using System.Text;
using NetSparkleUpdater.AppCastHandlers;
using NetSparkleUpdater.Enums;

namespace NetSparkleUpdater.Interfaces;

/// <summary>Checks Ed25519 signatures (base64) over the appcast text and the downloaded installer.</summary>
public interface ISignatureVerifier
{
    SecurityMode SecurityMode { get; set; }
    bool HasValidKeyInformation();
    ValidationResult VerifySignature(string signature, byte[] dataToVerify);
    ValidationResult VerifySignatureOfFile(string signature, string binaryPath);
    ValidationResult VerifySignatureOfString(string signature, string data);
}

/// <summary>Fetches the installer to a local path and reports the end through <see cref="DownloadFileCompleted"/>.</summary>
public interface IUpdateDownloader : IDisposable
{
    bool IsDownloading { get; }
    event DownloadProgressEvent DownloadProgressChanged;
    event DownloadFromPathToPathEvent DownloadStarted;
    event AsyncCompletedEventHandler DownloadFileCompleted;
    Task DownloadFile(Uri uri, string downloadFilePath);
    void CancelDownload();
    Task<string?> RetrieveDestinationFileNameAsync(AppCastItem item);
}

/// <summary>Chooses which appcast items may be offered, given the installed version.</summary>
public interface IAppCastFilter
{
    IEnumerable<AppCastItem> GetFilteredAppCastItems(SemVerLike installed, IEnumerable<AppCastItem> items);
}

/// <summary>The host's product text and installed version.</summary>
public interface IAssemblyAccessor
{
    string AssemblyCompany { get; }
    string AssemblyCopyright { get; }
    string AssemblyDescription { get; }
    string AssemblyTitle { get; }
    string AssemblyProduct { get; }
    string AssemblyVersion { get; }
}

/// <summary>Receives the updater's log lines.</summary>
public interface ILogger
{
    void PrintMessage(string message, params object[]? arguments);
}

/// <summary>Fetches the appcast and its detached signature as text; an empty string means the fetch failed.</summary>
public interface IAppCastDataDownloader
{
    string DownloadAndGetAppCastData(string url);
    Task<string> DownloadAndGetAppCastDataAsync(string url);
    Encoding GetAppCastEncoding();
}

/// <summary>The updater's user interface; a silent host sets none.</summary>
public interface IUIFactory
{
}
