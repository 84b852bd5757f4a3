using System;

namespace BrabeVio.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    internal readonly partial record struct ClientStatusResult
    {
    }

    // Everything that decides the client state, as a value: a record struct gets value equality for free.
    internal readonly record struct ClientStatusInputs(
        bool IsDownloading,
        string DownloadErrorMessage,
        (int done, int total)? VerifyProgress,
        bool IsChecking,
        bool IsOffline,
        bool IsInstalled,
        bool IsLoggedIn,
        int PendingUpdateCount,
        string LastCheckedVersion,
        bool AutoUpdateEnabled,
        string DataMissingFor = null,
        string RunningGame = null,
        string RebuildNeededFor = null,
        TimeSpan? RunningFor = null,
        string RunningActivity = null);
}
