/*
 * Carries an auth call's outcome as either a non-null value or a failure whose kind may hold an
 * optional number; success is judged only by whether a value is present.
 */
using System;

namespace SelroTro.Domain.Account;

public readonly record struct RcAuthFailure(RcAuthFailureKind Kind, int? Value = null);

/// <summary>
/// Either a value or the reason there is none.
/// </summary>
public sealed class RcAuthResult<T> where T : class
{
    private RcAuthResult(T? value, RcAuthFailure? failure)
    {
        Value = value;
        Failure = failure;
    }

    public static RcAuthResult<T> Success(T value)
    {
        // IsSuccess checks only Value, so a null success would read as a failure; it is rejected
        // here instead.
        ArgumentNullException.ThrowIfNull(value);
        return new RcAuthResult<T>(value, null);
    }

    public static RcAuthResult<T> Failed(RcAuthFailure failure) => new(null, failure);

    public T? Value { get; }

    public RcAuthFailure? Failure { get; }

    public bool IsSuccess => Value is not null;

    public override string ToString() => IsSuccess ? $"Success({Value})" : $"Failed({Failure})";
}
