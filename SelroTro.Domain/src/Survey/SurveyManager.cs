using SelroTro.Domain.Storage;

namespace SelroTro.Domain.Survey;

public sealed record SurveyCheckResult(SurveyConfig? Config, bool ShouldAutoShow);

/// <summary>
/// Throttle logic owner: answering or dismissing a survey silences it; a survey-id change resets both.
///
/// The 3-launch threshold is hardcoded: the survey response has no launch-count threshold field,
/// so this is fixed client-side, not configured per-survey.
/// </summary>
public sealed class SurveyManager
{
    public const int LaunchThreshold = 3;

    private readonly IKeyValueStore _store;
    private readonly Func<Task<SurveyConfig?>> _fetchSurvey;

    public SurveyManager(IKeyValueStore store, Func<Task<SurveyConfig?>>? fetchSurvey = null)
    {
        _store = store;
        // Default fetcher builds a client on the same store, so the install id it may create lands
        // beside the survey keys.
        _fetchSurvey = fetchSurvey ?? (() => new SurveyClient(store).FetchCurrentSurveyAsync());
    }

    /// <summary>
    /// A missing count starts at 0, so the first launch stores 1.
    /// </summary>
    public void RecordLaunch() =>
        _store.SetInt(Key.LaunchCount, (_store.GetInt(Key.LaunchCount) ?? 0) + 1);

    public async Task<SurveyCheckResult> CheckAsync()
    {
        var config = await _fetchSurvey().ConfigureAwait(false);
        if (config is null) return new SurveyCheckResult(null, false);

        // Runs only when the served survey id differs from the last one seen; the same id on later
        // checks keeps earlier answers and dismissals.
        if (_store.GetString(Key.LastSeenSurveyId) != config.SurveyId)
        {
            _store.SetString(Key.LastSeenSurveyId, config.SurveyId);

            // A fresh survey has no history. Keeping the answered flag can block the survey forever,
            // because the prompt auto-shows only before an answered survey id is stored.
            // A new survey must also be able to prompt someone who once said "Not now" on the old one.
            if (_store.GetString(Key.AnsweredSurveyId) != config.SurveyId) _store.Remove(Key.AnsweredSurveyId);
            // Flags that already match the new id are kept, so returning to an id answered before
            // still stays silent.
            if (_store.GetString(Key.DismissedSurveyId) != config.SurveyId) _store.Remove(Key.DismissedSurveyId);
        }

        // Answered or dismissed for this exact id always means no auto-show, whatever the launch
        // count.
        if (_store.GetString(Key.AnsweredSurveyId) == config.SurveyId)
            return new SurveyCheckResult(config, false);
        if (_store.GetString(Key.DismissedSurveyId) == config.SurveyId)
            return new SurveyCheckResult(config, false);

        // Third launch is the first eligible one: counts 0–2 give false, 3 or more give true. The
        // launch count is never reset here.
        var eligible = (_store.GetInt(Key.LaunchCount) ?? 0) >= LaunchThreshold;
        return new SurveyCheckResult(config, eligible);
    }

    public void MarkAnswered(string surveyId) => _store.SetString(Key.AnsweredSurveyId, surveyId);

    public void MarkDismissed(string surveyId) => _store.SetString(Key.DismissedSurveyId, surveyId);

    private static class Key
    {
        public const string LaunchCount = "survey.launchCountForCurrentSurvey";
        public const string LastSeenSurveyId = "survey.lastSeenSurveyId";
        public const string AnsweredSurveyId = "survey.answeredSurveyId";
        public const string DismissedSurveyId = "survey.dismissedSurveyId";
    }
}
