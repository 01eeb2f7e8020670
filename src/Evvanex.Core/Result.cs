namespace Evvanex.Core;

/// <summary>Outcome of a repository call: a value, or the exception that explains why there is none.</summary>
public sealed class Result<T>
{
    /// <summary>
    /// Private, so only Success and Failure create instances and a success never carries an error.
    /// </summary>
    private Result(bool isSuccess, T value, Exception? error)
    {
        IsSuccess = isSuccess;
        Value = value;
        Error = error;
    }

    public bool IsSuccess { get; }

    /// <summary>The value on success; default on failure.</summary>
    public T Value { get; }

    /// <summary>The reason on failure; null on success.</summary>
    public Exception? Error { get; }

    public static Result<T> Success(T value) => new(true, value, null);

    /// <summary>
    /// On failure Value is default(T), such as null or 0; check IsSuccess before reading it.
    /// </summary>
    public static Result<T> Failure(Exception error) => new(false, default!, error);
}

/// <summary>The value of a call that succeeds with nothing to return.</summary>
public readonly record struct Unit;
