/*
 * Summarises a migration run: a completion flag, counts of migrated, inactive, shared and failed
 * tokens, and a Base64 CSV of unmigrated tokens.
 */
namespace ApplicationCore.Results;
public class EntraApiMigrationResult
{
    public bool MigrationComplete { get; set; }
    public int TotalNumberOfTokensMigrated { get; set; }
    public int TotalNumberOfInactiveTokens { get; set; }
    public int TotalNumberOfSharedTokens { get; set; }
    public int TotalNumberOfFailedTokenMigrations { get; set; }
    public string TokensNotMigratedCsvBase64 { get; set; }
}
