/*
 * Shorthand constructors for the three BlitzOutcome cases, plus Propagate, which re-types a
 * failure.
 */
namespace SelroTro.Domain.Blitz;

public static class BlitzOutcome
{
    public static BlitzOutcome<T> Ok<T>(T value) => new BlitzOutcome<T>.OkCase(value);

    public static BlitzOutcome<T> NoCoverage<T>(string reason) => new BlitzOutcome<T>.NoCoverageCase(reason);

    public static BlitzOutcome<T> Error<T>(string reason) => new BlitzOutcome<T>.ErrorCase(reason);

    /// <summary>
    /// It keeps the failure kind and reason, so NoCoverage stays NoCoverage; passing an ok outcome
    /// throws.
    /// </summary>
    public static BlitzOutcome<TOut> Propagate<TIn, TOut>(BlitzOutcome<TIn> failed) => failed switch
    {
        BlitzOutcome<TIn>.NoCoverageCase n => NoCoverage<TOut>(n.Reason),
        BlitzOutcome<TIn>.ErrorCase e => Error<TOut>(e.Reason),
        _ => throw new InvalidOperationException("cannot propagate an ok outcome")
    };
}
