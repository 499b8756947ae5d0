// Stand-in for the unpublished Robotico.Result package: the success-or-error results that
// PelraNor.Storage returns, with only the members the library calls.
using System.Diagnostics.CodeAnalysis;
using Robotico.Result.Errors;

namespace Robotico.Result;

/// <summary>Outcome of an operation with no value: success, or the error that stopped it.</summary>
public readonly struct Result
{
    private readonly IError? _error;

    private Result(IError? error) => _error = error;

    public static Result Success() => new(null);

    public static Result Error(IError error) => new(error);

    public static Result<T> Success<T>(T value) => new(value, null);

    public static Result<T> Error<T>(IError error) => new(default, error);

    public bool IsError([NotNullWhen(true)] out IError? error)
    {
        error = _error;
        return error is not null;
    }
}

/// <summary>Outcome of an operation with a value: the value, or the error that stopped it.</summary>
public readonly struct Result<T>
{
    private readonly T? _value;
    private readonly IError? _error;

    internal Result(T? value, IError? error)
    {
        _value = value;
        _error = error;
    }

    public bool IsSuccess([MaybeNullWhen(false)] out T value, [NotNullWhen(false)] out IError? error)
    {
        value = _value;
        error = _error;
        return error is null;
    }
}
