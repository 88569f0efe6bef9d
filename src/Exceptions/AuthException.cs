namespace ApplicationCore.Exceptions;

/// <summary>
/// An authentication step that failed for a reason the user is told (access is denied).
/// </summary>
public class AuthException : Exception
{
}
