namespace ApplicationCore.Exceptions;

/// <summary>
/// An error returned by the directory (Microsoft Graph), with its error code, e.g. "ResourceNotFound".
/// </summary>
public class AzureException : Exception
{
    public AzureException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; set; }
}
