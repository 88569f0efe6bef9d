/*
 * Extends the BulkToken entity with an error string for a single migration attempt.
 */
using ApplicationCore.Requests;

namespace ApplicationCore.Results;

public class BulkTokenEntraApiMigrationResult : Entities.BulkToken
{
    public string Error { get; set; }
}
