/*
 * Carries an operation's outcome: optional data, a success flag, a message and flags naming the
 * kind of failure. The static factories build fixed combinations. Ok sets Success along with the
 * data. Cancelled, Unreachable, InUse and Fail leave Data at its default with Success false, and
 * each sets at most one reason flag.
 */
using System.Collections.Generic;

namespace MiteZo.Model;

public class ResultWrapper<T>
{
    public T? Data { get; set; }
    public bool Success { get; set; }
    public List<string> Warnings { get; set; } = new();
    public string? ErrorMessage { get; set; }
    public bool IsCancelled { get; set; }
    public bool IsServerUnreachable { get; set; }
    public bool IsInUse { get; set; }
    public bool IsFileInUse { get; set; }

    public ResultWrapper()
    {

    }

    public ResultWrapper(T? data, bool success, string? errorMessage = null, bool isCancelled = false)
    {
        Data = data;
        Success = success;
        ErrorMessage = errorMessage;
        IsCancelled = isCancelled;
    }

    public static ResultWrapper<T> Ok(T data)
    {
        return new ResultWrapper<T>(data, true, null, false);
    }

    /// <summary>
    /// On success the message still goes into ErrorMessage, so callers should read Success before
    /// treating that text as an error.
    /// </summary>
    public static ResultWrapper<T> Ok(T data, string message)
    {
        return new ResultWrapper<T>(data, true, message, false);
    }

    public static ResultWrapper<T> Ok(T data, List<string> warnings)
    {
        // The caller's list is stored as is, not copied.
        return new ResultWrapper<T>(data, true, null, false) { Warnings = warnings };
    }

    public static ResultWrapper<T> Cancelled(string message = "User cancelled the operation.")
    {
        return new ResultWrapper<T>(default, false, message, true);
    }

    public static ResultWrapper<T> Unreachable(string message)
    {
        return new ResultWrapper<T>(default, false, message, false) { IsServerUnreachable = true };
    }

    public static ResultWrapper<T> InUse(string message)
    {
        return new ResultWrapper<T>(default, false, message, false) { IsInUse = true };
    }

    public static ResultWrapper<T> Fail(string message)
    {
        return new ResultWrapper<T>(default, false, message, false);
    }
}
