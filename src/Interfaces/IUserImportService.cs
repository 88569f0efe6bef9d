namespace ApplicationCore.Interfaces;

/// <summary>
/// Service that imports a user from an identity source.
/// </summary>
public interface IUserImportService
{
    /// <summary>
    /// Runs the first import of users from the identity source.
    /// </summary>
    Task FirstUserImport(int identitySourceId);
}
