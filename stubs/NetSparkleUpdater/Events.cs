// Stand-in for the NetSparkleUpdater package (not served by any registry here): the download
// progress arguments, named by LorleNia.Windows' Updates/ code only as a delegate parameter.
namespace NetSparkleUpdater.Events;

/// <summary>Progress of an installer download.</summary>
public class ItemDownloadProgressEventArgs : EventArgs
{
}
