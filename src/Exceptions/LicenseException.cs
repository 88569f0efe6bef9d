namespace ApplicationCore.Exceptions;

/// <summary>
/// Thrown when the organisation has no valid licence for what a request asks.
/// </summary>
public class LicenseException : Exception
{
    public LicenseException() : base("Your organisation does not have a valid license to perform this action")
    {
    }
}
