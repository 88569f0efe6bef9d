namespace ApplicationCore.Exceptions;

/// <summary>
/// Thrown when the user making a request may not do what it asks.
/// </summary>
public class AuthorizationException : Exception
{
    public AuthorizationException(string message) : base(message)
    {
    }
}
