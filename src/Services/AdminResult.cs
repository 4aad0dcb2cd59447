namespace GalmeLin.APP.Services;

/// <summary>
/// Result of an admin or support-ticket call: the success flag, the payload, the Persian error text
/// and the HTTP status code (0 when the call never got an answer).
/// </summary>
public sealed class AdminResult<T>
{
    public bool IsSuccess { get; private set; }
    public T? Data { get; private set; }
    public string? Error { get; private set; }
    public int StatusCode { get; private set; }

    public static AdminResult<T> Succeeded(T data) => new() { IsSuccess = true, Data = data };

    public static AdminResult<T> Failed(string error, int statusCode = 0) => new() { Error = error, StatusCode = statusCode };
}
