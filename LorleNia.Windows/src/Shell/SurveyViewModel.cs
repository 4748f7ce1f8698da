using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SelroTro.Domain.Storage;
using SelroTro.Domain.Survey;

namespace LorleNia.Windows.Shell;

/// <summary>
/// State behind the post-victory future-feature survey card: a multi-select feature
/// list, a required price tier, and a secondary feedback link when "Other" is
/// selected. The card shows an in-flight state while a submit is sent and lands in
/// Sent once the attempt has finished, whether or not it succeeded.
/// </summary>
public sealed class SurveyViewModel : ObservableObject
{
    private const string OtherId = "other";

    private readonly Func<string, IReadOnlyList<string>, string, Task> _submit;
    private readonly HashSet<string> _selectedFeatures = [];

    /// <summary>
    /// Invalidates late completions: Show() and the dismiss paths reset the same
    /// state a pending submit reports back into, so a completion from a previous
    /// card must not touch the new one.
    /// </summary>
    private int _generation;

    public SurveyViewModel(IKeyValueStore store)
        : this(CreateRealSubmit(store))
    {
    }

    private SurveyViewModel(Func<string, IReadOnlyList<string>, string, Task> submit)
    {
        _submit = submit;
        SubmitCommand = new RelayCommand(async () => await SubmitAsync(), () => CanSubmit);
        // A null id from the binding is ignored instead of being added to the set.
        ToggleFeatureCommand = new RelayCommand<string>(id =>
        {
            if (id != null)
                ToggleFeature(id);
        });
        // A null from the binding clears the tier, which disables submit.
        SelectPriceTierCommand = new RelayCommand<string>(id => SelectedPriceTier = id);
    }

    /// <summary>
    /// The real pipeline, backed by SurveyClient.
    /// </summary>
    private static Func<string, IReadOnlyList<string>, string, Task> CreateRealSubmit(IKeyValueStore store)
    {
        var client = new SurveyClient(store, AppVersionInfo.Current, httpClient: null);
        return async (surveyId, features, tier) =>
            await client.SubmitResponseAsync(surveyId, features.ToList(), tier).ConfigureAwait(true);
    }

    private SurveyConfig? _config;
    /// <summary>Null while no survey is showing; the card is collapsed then.</summary>
    public SurveyConfig? Config
    {
        get => _config;
        private set
        {
            if (SetProperty(ref _config, value))
            {
                OnPropertyChanged(nameof(IsOpen));
                OnPropertyChanged(nameof(ShowOtherFeedbackLink));
                OnPropertyChanged(nameof(CanSubmit));
            }
        }
    }

    public bool IsOpen => Config != null;

    public IReadOnlyCollection<string> SelectedFeatures => _selectedFeatures;
    public bool HasSelectedFeatures => _selectedFeatures.Count > 0;
    /// <summary>True when "Other" is among the selected features; drives the
    /// secondary feedback link on the card.</summary>
    public bool ShowOtherFeedbackLink => _selectedFeatures.Contains(OtherId);

    private string? _selectedPriceTier;
    public string? SelectedPriceTier
    {
        get => _selectedPriceTier;
        set
        {
            if (SetProperty(ref _selectedPriceTier, value))
                OnPropertyChanged(nameof(CanSubmit));
        }
    }

    private SurveyPhase _phase = SurveyPhase.Editing;
    public SurveyPhase Phase
    {
        get => _phase;
        private set
        {
            if (SetProperty(ref _phase, value))
            {
                OnPropertyChanged(nameof(CanSubmit));
                OnPropertyChanged(nameof(ShowEditor));
            }
        }
    }

    public bool ShowEditor => Phase != SurveyPhase.Sent;

    public bool CanSubmit => IsOpen
                             && Phase == SurveyPhase.Editing
                             && _selectedFeatures.Count > 0
                             && SelectedPriceTier != null;

    public RelayCommand SubmitCommand { get; }
    public RelayCommand<string> ToggleFeatureCommand { get; }
    public RelayCommand<string> SelectPriceTierCommand { get; }

    /// <summary>
    /// Raised once a submit has been attempted (success or failure), passing the
    /// survey id so the shell can record it. Not raised if the user instead
    /// follows the secondary feedback link.
    /// </summary>
    public event Action<string>? Answered;

    /// <summary>
    /// Raised only when the user leaves the card without submitting, passing the
    /// survey id so the shell can record the dismissal.
    /// </summary>
    public event Action<string>? DismissedWithoutAnswering;

    /// <summary>
    /// Raised when the user follows the secondary feedback link ("Other"). The
    /// shell should open the feedback card; the survey is not recorded.
    /// </summary>
    public event Action? OpenFeedbackRequested;

    /// <summary>Shows (or replaces) the active survey. Always starts from a clean
    /// form: no features picked, no price tier chosen.</summary>
    public void Show(SurveyConfig config)
    {
        // Bumped before resetting so a submit from the replaced card cannot mark this one Sent.
        _generation++;
        _selectedFeatures.Clear();
        SelectedPriceTier = null;
        Phase = SurveyPhase.Editing;
        Config = config;
        // Notified explicitly because clearing the set raises no change of its own.
        OnPropertyChanged(nameof(SelectedFeatures));
        OnPropertyChanged(nameof(HasSelectedFeatures));
    }

    public void ToggleFeature(string id)
    {
        // Remove returns false when the id was absent, so one call toggles it either way.
        if (!_selectedFeatures.Remove(id))
            _selectedFeatures.Add(id);

        OnPropertyChanged(nameof(SelectedFeatures));
        OnPropertyChanged(nameof(HasSelectedFeatures));
        OnPropertyChanged(nameof(ShowOtherFeedbackLink));
        OnPropertyChanged(nameof(CanSubmit));
    }

    public void OpenFeedback()
    {
        // The survey is closed before the event, so the feedback card never shows on top of it.
        _generation++;
        Config = null;
        OpenFeedbackRequested?.Invoke();
    }

    /// <summary>Invalidates any in-flight submit and closes the card; nothing is
    /// reported.</summary>
    public void Close()
    {
        _generation++;
        Config = null;
    }

    /// <summary>Like <see cref="Close"/>, but also raises
    /// <see cref="DismissedWithoutAnswering"/> so the shell can record the
    /// dismissal.</summary>
    public void DismissWithoutAnswering()
    {
        _generation++;
        // Read before clearing Config; when no survey is showing, nothing is raised.
        string? surveyId = Config?.SurveyId;
        Config = null;
        if (surveyId != null)
            DismissedWithoutAnswering?.Invoke(surveyId);
    }

    private async Task SubmitAsync()
    {
        if (!CanSubmit)
            return;

        SurveyConfig? config = Config;
        // Repeats the CanSubmit checks in a form the compiler can track for nullability.
        if (config is null || SelectedPriceTier is null)
            return;

        int generation = _generation;
        string surveyId = config.SurveyId;
        // Copied so toggles during the await cannot change what was submitted.
        List<string> features = _selectedFeatures.ToList();
        string tier = SelectedPriceTier;
        Phase = SurveyPhase.Sending;

        try
        {
            await _submit(surveyId, features, tier).ConfigureAwait(true);
        }
        catch
        {
            // A failed submit still counts as answered; the card closes either way.
        }

        // Only the card that started the submit moves to Sent; a replaced or closed card is left
        // alone.
        if (generation == _generation)
            Phase = SurveyPhase.Sent;

        // Raised even when the generation changed or the submit threw, so the attempt is always
        // recorded once.
        Answered?.Invoke(surveyId);
    }
}
