/*
 * Backs the home tab by loading a meta manifest once and exposing header strings taken from its
 * patch, plus a tier list filtered by the selected position. Assigning Manifest or
 * SelectedPosition raises change notifications for every property derived from them, so bindings
 * re-read Entries, HasEntries and the patch strings. Until LoadAsync has run, only the placeholder
 * eyebrow and title and an empty chip appear.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LorleNia.Windows.Localization;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.Meta;

namespace LorleNia.Windows.Shell;

public sealed class HomeTabViewModel : ObservableObject
{
    private readonly Action _openSettings;
    private MetaManifest? _manifest;
    private TierPosition _selectedPosition;
    private bool _loaded;

    public HomeTabViewModel(Action openSettings)
    {
        _openSettings = openSettings;
        OpenSettingsCommand = new RelayCommand(_openSettings);
        SelectPositionCommand = new RelayCommand<TierPosition?>(p =>
        {
            // A null parameter is ignored, so the current position stays as it was.
            if (p is { } pos) SelectedPosition = pos;
        });
    }

    public RelayCommand OpenSettingsCommand { get; }
    public RelayCommand<TierPosition?> SelectPositionCommand { get; }

    public MetaManifest? Manifest
    {
        get => _manifest;
        private set
        {
            // Derived properties are re-announced only when SetProperty reports a real change, so
            // assigning the same manifest again raises nothing.
            if (SetProperty(ref _manifest, value))
            {
                OnPropertyChanged(nameof(Entries));
                OnPropertyChanged(nameof(HasEntries));
                OnPropertyChanged(nameof(PatchEyebrow));
                OnPropertyChanged(nameof(PatchTitle));
                OnPropertyChanged(nameof(PatchChip));
            }
        }
    }

    /// <summary>
    /// Localized "PATCH {0}" eyebrow, or the generic eyebrow while no manifest is loaded.
    /// </summary>
    public string PatchEyebrow =>
        Manifest?.DisplayPatch is { } p
            ? "PATCH {0}".Translate(p)
            : "LORLENIA".Translate();

    public string PatchTitle =>
        Manifest?.DisplayPatch is { } p
            ? "Patch {0}".Translate(p)
            : "Welcome".Translate();

    /// <summary>
    /// Returns an empty string rather than null while no manifest is loaded, so the chip shows no
    /// text.
    /// </summary>
    public string PatchChip =>
        Manifest?.DisplayPatch is { } p ? "Patch {0}".Translate(p) : "";

    public TierPosition SelectedPosition
    {
        get => _selectedPosition;
        set
        {
            if (SetProperty(ref _selectedPosition, value))
            {
                OnPropertyChanged(nameof(Entries));
                OnPropertyChanged(nameof(HasEntries));
            }
        }
    }

    /// <summary>
    /// Recomputed on every read rather than cached, and HasEntries reads it again, so each lookup
    /// uses the current Manifest and SelectedPosition.
    /// </summary>
    public IReadOnlyList<TierEntry> Entries
        => MetaLookups.Entries(Manifest, SelectedPosition);

    public bool HasEntries => Entries.Count > 0;

    public async Task LoadAsync()
    {
        if (_loaded)
            return;
        // The flag is set before the await, so a second call made while the first is still
        // fetching returns at once. It stays set if the fetch throws, so LoadAsync never fetches
        // twice.
        _loaded = true;
        long fetchStart = StartupTrace.Start();
        MetaManifest? manifest;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the Manifest assignment and
            // its notifications run there. If the fetch throws, the finally still records the
            // elapsed time and the exception leaves with Manifest unset.
            manifest = await MetaManifestService.FetchAsync().ConfigureAwait(true);
        }
        finally
        {
            StartupTrace.End("Home.FetchElapsed", fetchStart);
        }

        // Timed separately because assigning Manifest synchronously raises PropertyChanged, so
        // this span covers whatever handlers run in response.
        long assignStart = StartupTrace.Start();
        try
        {
            Manifest = manifest;
        }
        finally
        {
            StartupTrace.End("Home.ManifestAssign", assignStart);
        }
    }

    /// <summary>
    /// Looks names up against an empty champion catalog rather than a loaded one.
    /// </summary>
    public string Alias(string championName) =>
        MetaLookups.Alias(SelroTro.Domain.Builds.ChampionCatalog.Empty, championName);
}
