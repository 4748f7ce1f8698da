/*
 * Holds an immutable survey definition that System.Text.Json builds through the annotated
 * constructor: two questions, each with a list of id/label options. Equality compares every field,
 * with the option lists compared element by element in order. The hash uses only the id and the
 * two question texts, so equal configs always hash alike.
 */
using System.Text.Json.Serialization;

namespace SelroTro.Domain.Survey;

public sealed class SurveyConfig : IEquatable<SurveyConfig>
{
    public string SurveyId { get; }

    public string Question1 { get; }

    public IReadOnlyList<Option> Features { get; }

    public string Question2 { get; }

    public IReadOnlyList<Option> PriceTiers { get; }

    public string Id => SurveyId;

    [JsonConstructor]
    public SurveyConfig(string surveyId, string question1, IReadOnlyList<Option> features, string question2, IReadOnlyList<Option> priceTiers)
    {
        SurveyId = surveyId;
        Question1 = question1;
        Features = features;
        Question2 = question2;
        PriceTiers = priceTiers;
    }

    /// <summary>
    /// SequenceEqual relies on Option's record equality, so two lists match only when every id and
    /// label agrees at the same position.
    /// </summary>
    public bool Equals(SurveyConfig? other) =>
        other is not null
        && SurveyId == other.SurveyId
        && Question1 == other.Question1
        && Question2 == other.Question2
        && Features.SequenceEqual(other.Features)
        && PriceTiers.SequenceEqual(other.PriceTiers);

    public override bool Equals(object? obj) => Equals(obj as SurveyConfig);

    public override int GetHashCode() => HashCode.Combine(SurveyId, Question1, Question2);

    /// <summary>
    /// JsonPropertyName sets the names id and label used for this record when reading and writing
    /// JSON.
    /// </summary>
    public sealed record Option(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("label")] string Label);
}
