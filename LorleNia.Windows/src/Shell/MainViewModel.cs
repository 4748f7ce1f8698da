/*
 * Composes the shell's tab view models around one champion-select poll loop and a survey manager,
 * and derives the header's title, subtitle, search visibility and connection status from the
 * selected tab and the Live and Workspace view models. The constructor builds the children,
 * forwards survey outcomes to the manager, and subscribes to Live and Workspace property changes
 * so each derived header property is re-raised when an input it reads changes. OnWindowShown
 * starts the workspace, the poll loop and the live tab, then fires the survey check, unless the
 * availability gate is showing; ResumeFromUnavailable runs the same sequence once the gate clears.
 * OnWindowHidden stops polling and the live tab but leaves the workspace running. The SelectedTab
 * setter refuses the Phone and Account tabs when no phone view model exists, and refuses leaving
 * them while its modal is open.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using LorleNia.Windows.ChampSelect;
using LorleNia.Windows.Localization;
using LorleNia.Windows.Phone.UI;
using SelroTro.Domain.Settings;
using SelroTro.Domain.Storage;
using SelroTro.Domain.Survey;
using System.Windows;

namespace LorleNia.Windows.Shell;

public sealed class MainViewModel : ObservableObject, IDisposable
{
    private readonly ChampSelectPollLoop _champSelectPollLoop;
    private readonly SurveyManager _surveyManager;
    /// <summary>
    /// Null until a survey check returns a config; it backs SurveyAvailable and gates
    /// OpenSurveyCommand.
    /// </summary>
    private SurveyConfig? _latestSurveyConfig;
    private AppTab _selectedTab = AppTab.Home;

    public const string SupportUrl = "https://www.patreon.com/c/ExampleCreator";
    /// <summary>
    /// Falls back to DefaultOpenUrl when the constructor receives null.
    /// </summary>
    private readonly Action<string> _openUrl;
    /// <summary>
    /// After construction it is used only by Dispose; the same instance is also handed to the Live
    /// tab.
    /// </summary>
    private readonly DraftActionsViewModel? _draftActions;

    public MainViewModel(
        OverlaySettingsStore settings,
        IKeyValueStore keyValueStore,
        ChampSelectPollLoop champSelectPollLoop,
        Func<bool> inGameProvider,
        PublicWorkspaceViewModel? workspace = null,
        LiveSources? liveSources = null,
        Action<string>? openUrl = null,
        DraftActionsViewModel? draftActions = null,
        Func<Action, PhoneViewModel>? createPhone = null)
    {
        _draftActions = draftActions;
        _openUrl = openUrl ?? DefaultOpenUrl;
        Workspace = workspace ?? new PublicWorkspaceViewModel();
        _champSelectPollLoop = champSelectPollLoop;
        // Holds the fetcher delegate only; the real fetch runs on the first CheckAsync call.
        _surveyManager = new SurveyManager(keyValueStore, () =>
            new SurveyClient(keyValueStore, AppVersionInfo.Current).FetchCurrentSurveyAsync());

        Settings = new SettingsViewModel(settings);
        // The last argument is a delegate, so the Live tab reads the poll loop's latest
        // observation when it calls it, not a copy taken at construction.
        Live = new LiveTabViewModel(champSelectPollLoop.Engine, inGameProvider, Workspace, liveSources, draftActions,
            () => champSelectPollLoop.LatestObservation);
        // The callback goes through the SelectedTab setter, so the tab guards still apply.
        Home = new HomeTabViewModel(() => SelectedTab = AppTab.Settings);
        Feedback = new FeedbackViewModel(keyValueStore);
        Survey = new SurveyViewModel(keyValueStore);
        UpdateBanner = new UpdateBannerViewModel();
        Availability = new AvailabilityViewModel();

        // Survey outcomes are passed to the manager by survey id, so later checks can take them
        // into account.
        Survey.Answered += surveyId => _surveyManager.MarkAnswered(surveyId);
        Survey.DismissedWithoutAnswering += surveyId => _surveyManager.MarkDismissed(surveyId);
        Survey.OpenFeedbackRequested += () => Feedback.Open();

        // A null parameter is ignored, and a real tab still passes through the setter's guards.
        SelectTabCommand = new RelayCommand<AppTab?>(t => { if (t is { } tab) SelectedTab = tab; });
        OpenFeedbackCommand = new RelayCommand(() => Feedback.Open());
        OpenSupportCommand = new RelayCommand(() => _openUrl(SupportUrl));
        // The action and the can-execute predicate both test LatestSurveyConfig, so the command
        // does nothing until a check has stored a config.
        OpenSurveyCommand = new RelayCommand(() => { if (LatestSurveyConfig is { } c) Survey.Show(c); }, () => LatestSurveyConfig is not null);

        Live.PropertyChanged += OnLivePropertyChanged;
        Workspace.PropertyChanged += OnWorkspacePropertyChanged;
        // This class stays XAML-free: the shell hands the Phone tab's ViewModel factory in from outside.
        Phone = createPhone?.Invoke(() => SelectedTab = AppTab.Live);
    }

    public PhoneViewModel? Phone { get; }

    // Phone features are there once the shell has handed in the Phone tab's view model; every
    // phone-related visibility hangs on this flag.
    public bool PhoneFeaturesAvailable => Phone is not null;

    public Visibility PhoneFeaturesVisibility => PhoneFeaturesAvailable
        ? Visibility.Visible
        : Visibility.Collapsed;

    // The beta entry is shown to every build flavour.
    public Visibility UnsignedBetaVisibility => Visibility.Visible;

    public void ShowPhoneTab() => SelectedTab = AppTab.Phone;
    public void ShowAccountTab() => SelectedTab = AppTab.Account;

    public AppTab SelectedTab
    {
        get => _selectedTab;
        set
        {
            // No-op while the Phone and Account tabs are unavailable. Guards external
            // assignment and direct navigation too, not just the command path.
            if (!PhoneFeaturesAvailable && value is AppTab.Phone or AppTab.Account)
            {
                // Raising a change for the unchanged value makes two-way bindings read SelectedTab
                // back, so a tab control that already moved to the refused tab returns to the
                // current one.
                OnPropertyChanged();
                return;
            }
            // A phone modal pins the user to the Phone or Account tab. For example, with the modal
            // open on Phone, selecting Live leaves the tab on Phone; selecting Phone again passes
            // because the value does not change.
            if (value != _selectedTab && Phone is { IsModalOpen: true } && _selectedTab is AppTab.Phone or AppTab.Account)
            {
                OnPropertyChanged();
                return;
            }
            // Dependent header properties are raised only when the tab actually changed.
            if (SetProperty(ref _selectedTab, value))
            {
                OnPropertyChanged(nameof(HeaderTitle));
                OnPropertyChanged(nameof(HeaderSubtitle));
                OnPropertyChanged(nameof(ShowHeaderSearch));
            }
        }
    }

    public string HeaderTitle => SelectedTab.Title();

    // On the Live tab the subtitle follows whether the idle library or a champion study is showing.
    public string HeaderSubtitle => SelectedTab switch
    {
        AppTab.Live when Live.ShowIdle =>
            Workspace.HasSelection ? "Champion study".Translate() : "Champion library".Translate(),
        AppTab.Live =>
            "Runes, builds and matchups for your current game".Translate(),
        AppTab.Home => "Patch, tier list and data sources".Translate(),
        AppTab.Account => "Account and iPhone subscription".Translate(),
        AppTab.Phone => "Companion, presets and phone actions".Translate(),
        AppTab.WhatsNew => "Quick start, tips and release notes".Translate(),
        AppTab.Settings => "Overlay panels, layout and text size".Translate(),
        _ => "",
    };

    /// <summary>
    /// Search appears only on the Live tab: in the idle library while no champion is selected, and
    /// otherwise while the in-game wait or the study body is showing.
    /// </summary>
    public bool ShowHeaderSearch => SelectedTab switch
    {
        AppTab.Live => Live.ShowIdle
            ? !Workspace.HasSelection
            : Live.ShowInGameWaiting || Live.ShowStudyBody,
        _ => false,
    };

    /// <summary>
    /// Any phase other than Connecting and ClientOffline counts as connected.
    /// </summary>
    public string HeaderStatusText => Live.Phase switch
    {
        SelroTro.Domain.ChampSelect.Phase.Connecting => "Checking League…".Translate(),
        SelroTro.Domain.ChampSelect.Phase.ClientOffline => "League not running".Translate(),
        _ => "League connected".Translate(),
    };

    public string HeaderStatusTone => Live.Phase switch
    {
        SelroTro.Domain.ChampSelect.Phase.Connecting => "warn",
        SelroTro.Domain.ChampSelect.Phase.ClientOffline => "off",
        _ => "ok",
    };

    /// <summary>
    /// Maps each Live property to the header properties that read it. A new header property derived
    /// from Live needs a case here, or its binding will go stale.
    /// </summary>
    private void OnLivePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(LiveTabViewModel.Phase):
                OnPropertyChanged(nameof(HeaderStatusText));
                OnPropertyChanged(nameof(HeaderStatusTone));
                break;
            case nameof(LiveTabViewModel.ShowIdle):
                OnPropertyChanged(nameof(HeaderSubtitle));
                OnPropertyChanged(nameof(ShowHeaderSearch));
                break;
            case nameof(LiveTabViewModel.ShowInGameWaiting):
            case nameof(LiveTabViewModel.ShowStudyBody):
                OnPropertyChanged(nameof(ShowHeaderSearch));
                break;
        }
    }

    private void OnWorkspacePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // HasSelection affects the header only in the Live-and-idle branches of HeaderSubtitle and
        // ShowHeaderSearch, so other states skip the raise.
        if (e.PropertyName == nameof(PublicWorkspaceViewModel.HasSelection)
            && SelectedTab == AppTab.Live
            && Live.ShowIdle)
        {
            OnPropertyChanged(nameof(HeaderSubtitle));
            OnPropertyChanged(nameof(ShowHeaderSearch));
        }
    }

    public SettingsViewModel Settings { get; }
    public LiveTabViewModel Live { get; }
    public PublicWorkspaceViewModel Workspace { get; }
    public HomeTabViewModel Home { get; }
    public FeedbackViewModel Feedback { get; }
    public SurveyViewModel Survey { get; }
    public UpdateBannerViewModel UpdateBanner { get; }
    public AvailabilityViewModel Availability { get; }

    public SurveyConfig? LatestSurveyConfig
    {
        get => _latestSurveyConfig;
        private set
        {
            if (SetProperty(ref _latestSurveyConfig, value))
                OnPropertyChanged(nameof(SurveyAvailable));
        }
    }

    public bool SurveyAvailable => LatestSurveyConfig is not null;

    public RelayCommand<AppTab?> SelectTabCommand { get; }
    public RelayCommand OpenFeedbackCommand { get; }
    public RelayCommand OpenSupportCommand { get; }
    public RelayCommand OpenSurveyCommand { get; }

    private static void DefaultOpenUrl(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the system's default handler instead of treating it
            // as a file to execute.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Launching a browser is best-effort.
        }
    }

    public void JumpToLiveTab() => SelectedTab = AppTab.Live;

    public void OnWindowShown()
    {
        if (Availability.IsShowing)
            return;  // the gate shows over everything; leave polling and timers stopped until resolved
        // Each step is timed in its own try/finally, so its trace entry is written even if the
        // step throws. The exception still propagates and skips the remaining steps.
        var total = StartupTrace.Start();
        try
        {
            var step = StartupTrace.Start();
            try
            {
                Workspace.Start();
            }
            finally
            {
                StartupTrace.End("Workspace.Start", step, 1, null);
            }

            step = StartupTrace.Start();
            try
            {
                _champSelectPollLoop.Start();
            }
            finally
            {
                StartupTrace.End("PollLoop.Start", step, 1, null);
            }

            step = StartupTrace.Start();
            try
            {
                Live.OnWindowShown();
            }
            finally
            {
                StartupTrace.End("Live.OnWindowShown", step, 1, null);
            }

            step = StartupTrace.Start();
            try
            {
                // Started without awaiting. The timed step covers only the part of the check that
                // runs before its first pending await.
                _ = CheckSurveyOnWindowOpenAsync();
            }
            finally
            {
                StartupTrace.End("Survey.syncSlice", step, 1, null);
            }
        }
        finally
        {
            StartupTrace.End("MainViewModel.OnWindowShown", total, 1, null);
        }
    }

    public void OnWindowHidden()
    {
        // The workspace keeps running while hidden. On the next show, Workspace.Start returns at
        // once because of its own started flag.
        _champSelectPollLoop.Stop();
        Live.OnWindowHidden();
    }

    /// <summary>
    /// The availability gate has resolved to allow running - start the workspace, poll loop,
    /// live tab and survey check, unless the window is hidden in the background.
    /// </summary>
    public void ResumeFromUnavailable(bool windowVisible)
    {
        if (!windowVisible) return;
        // Same order as OnWindowShown, without startup tracing.
        Workspace.Start();
        _champSelectPollLoop.Start();
        Live.OnWindowShown();
        _ = CheckSurveyOnWindowOpenAsync();
    }

    public void Dispose()
    {
        // Handlers are detached before the children are disposed, so property changes raised
        // during their disposal no longer reach the header logic.
        Live.PropertyChanged -= OnLivePropertyChanged;
        Workspace.PropertyChanged -= OnWorkspacePropertyChanged;
        Live.Dispose();
        Phone?.Dispose();
        _draftActions?.Dispose();
        Workspace.Dispose();
    }

    public async Task CheckSurveyOnWindowOpenAsync()
    {
        // ConfigureAwait(true) resumes on the captured context, so the property setter and
        // Survey.Show run there. The config is stored even when it is not auto-shown, so
        // OpenSurveyCommand can still open it later.
        var result = await _surveyManager.CheckAsync().ConfigureAwait(true);
        LatestSurveyConfig = result.Config;
        if (result.ShouldAutoShow && result.Config is { } config)
            Survey.Show(config);
    }
}
