namespace GalmeLin.APP.Services;

/// <summary>
/// Result of an admin or support-ticket call: success flag, payload, Persian error text and the
/// HTTP status (0 when no response was read).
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
