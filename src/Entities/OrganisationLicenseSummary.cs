/*
 * Data holder for one organisation's licence figures: token counts by kind and assignment state,
 * licensed counts per console, MFA user licence use and log retention limits. It has no logic, so
 * nothing here ties the assigned and unassigned counts to their totals.
 */
namespace ApplicationCore.Entities;

/// <summary>
/// Token counts, licensed counts and log retention of one organisation.
/// </summary>
public class OrganisationLicenseSummary
{
    public int TokenCount { get; set; }

    public int NumberOfOathTokens { get; set; }
    public int NumberOfOathTokensAssigned { get; set; }
    public int NumberOfOathTokensUnassigned { get; set; }

    public int NumberOfFidoTokens { get; set; }
    public int NumberOfFidoTokensAssigned { get; set; }
    public int NumberOfFidoTokensUnassigned { get; set; }

    public int NumberOfProxTokens { get; set; }
    public int NumberOfProxTokensAssigned { get; set; }
    public int NumberOfProxTokensUnassigned { get; set; }

    /// <summary>
    /// A plain int, unlike TotalLicensedUcTokenCount, so it reads 0 rather than null when never
    /// set.
    /// </summary>
    public int TotalLicensedCacTokenCount { get; set; }
    public DateTime? CacDateTokenCountWillExceedLicensedTokenCount { get; set; }

    /// <summary>
    /// Null while no User Console licence is installed.
    /// </summary>
    public int? TotalLicensedUcTokenCount { get; set; }
    public DateTime? UcDateTokenCountWillExceedLicensedTokenCount { get; set; }

    /// <summary>
    /// Total and assigned counts share one type, so the assigned count can exceed the total;
    /// nothing here prevents it.
    /// </summary>
    public int TotalUserMfaLicenses { get; set; }
    public int UserMfaLicensesAssignmentCount { get; set; }
    public DateTime? DateUserMfaLicenseAssignmentCountWillExceedLicense { get; set; }

    /// <summary>
    /// The retention values are whole days; only DateExtraRetentionDaysExpire is a date, and it may
    /// be null.
    /// </summary>
    public int NumberOfDaysOfLogRetention { get; set; }
    public int DaysOfActivityLogRetention { get; set; }
    public int MaximumNumberOfDaysOfLogRetention { get; set; }
    public int MaximumNumberOfDaysWithoutLicense { get; set; }
    public DateTime? DateExtraRetentionDaysExpire { get; set; }
}
