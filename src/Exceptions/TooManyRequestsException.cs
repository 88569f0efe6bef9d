namespace ApplicationCore.Exceptions;

/// <summary>
/// The directory throttled the request (HTTP 429); the caller waits and tries again.
/// </summary>
public class TooManyRequestsException : Exception
{
}
