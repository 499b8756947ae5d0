// Stand-in for the unpublished Robotico.Result package: its error types, with only the members
// PelraNor.Storage uses.
namespace Robotico.Result.Errors;

public enum ErrorSeverity
{
    Error,
}

public interface IError
{
    string Message { get; }
}

public sealed record SimpleError(string Message, string Code, ErrorSeverity Severity) : IError;
