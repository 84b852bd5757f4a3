/*
 * Keeps dependent state in step when generated observable properties change: download state is
 * copied to the settings view model, a changelog is split into current and earlier entries,
 * changelog tab switches start a load, the select-all flag is pushed to unfinished upscale clips,
 * and the pending install path is revalidated.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrabeVio.Models;
using BrabeVio.Services;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;
using Velopack;

namespace BrabeVio.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    partial void OnIsDownloadingChanged(bool value)
    {
        if (_settingsVm != null)
            _settingsVm.IsDownloading = value;
    }

    partial void OnChangelogChanged(ChangelogDocument? value)
    {
        // With three entries, the first becomes current and two go to the earlier list, while a
        // single entry leaves that list null.
        var all = value != null
            ? value.Entries.Select(e => new ChangelogEntryViewModel(e)).ToList()
            : null;
        CurrentChangelogEntry = all?.FirstOrDefault();
        PreviousChangelogEntries = all?.Count > 1 ? all.Skip(1).ToList() : null;
        OnPropertyChanged(nameof(CurrentChangelogEntry));
        OnPropertyChanged(nameof(PreviousChangelogEntries));
        ShowPreviousChangelogs = false;
    }

    partial void OnChangelogTabIndexChanged(int value)
    {
        // Only acts while the changelog modal is open and the index names a ChangelogKind value.
        if (ActiveModal != ModalType.Changelog || !Enum.IsDefined(typeof(ChangelogKind), value))
            return;
        _changelogLoad = ShowChangelogTabAsync((ChangelogKind)value);
    }

    partial void OnWhatsNewEntryChanged(ChangelogEntry? value)
    {
        OnPropertyChanged(nameof(WhatsNewVisible));
        OnPropertyChanged(nameof(WhatsNewTitle));
        OnPropertyChanged(nameof(WhatsNewLines));
    }

    partial void OnUpscaleAllChanged(bool value)
    {
        // Nested calls made while the loop runs return early, and finished clips keep their
        // selection.
        if (_syncingUpscale) return;
        _syncingUpscale = true;
        foreach (var clip in UpscaleClips.Where(c => !c.IsDone))
            clip.IsSelected = value;
        _syncingUpscale = false;
        RefreshUpscaleCounts();
    }

    partial void OnOnboardingStepChanged(OnboardingStep value)
    {
        if (value == OnboardingStep.InstallLocation)
            ValidatePendingInstallPath();
    }

    partial void OnPendingInstallPathChanged(string? value)
    {
        ValidatePendingInstallPath();
    }
}
