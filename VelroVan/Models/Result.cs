namespace VelroVan.Models;

/// <summary>
/// Outcome of an import or download step; Error holds the reason on failure.
/// </summary>
public class Result
{
    public bool IsSuccess { get; private init; }
    public bool IsFailure => !IsSuccess;
    public string? Error { get; private init; }

    public static Result Success() => new() { IsSuccess = true };
    public static Result Failure(string error) => new() { Error = error };
}
