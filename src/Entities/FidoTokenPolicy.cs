/*
 * A policy of PIN generation rules: a minimum length, a switch and a minimum count for each
 * character class, limits on repeated and sequential characters, and a helper that gives an
 * organisation's default.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

/// <summary>
/// Rules for generated FIDO PINs (UserTokenAssignmentService.GenerateRandomFidoPin).
/// </summary>
public class FidoTokenPolicy : Policy
{
    protected FidoTokenPolicy()
    {
    }

    public FidoTokenPolicy(int orgId, string name, string description, PolicyStatus status)
        : base(PolicyType.FidoToken, orgId, name, description, status)
    {
    }

    public int PinGeneratorMinimumPinLength { get; set; }

    /// <summary>
    /// Each character class comes as a switch paired with a count, and the count is kept whatever
    /// the switch holds.
    /// </summary>
    public bool PinGeneratorNumericalCharactersEnabled { get; set; }
    public int PinGeneratorMinimumNumberOfNumericalCharacters { get; set; }

    public bool PinGeneratorLowerCaseCharactersEnabled { get; set; }
    public int PinGeneratorMinimumNumberOfLowerCaseCharacters { get; set; }

    public bool PinGeneratorUpperCaseCharactersEnabled { get; set; }
    public int PinGeneratorMinimumNumberOfUpperCaseCharacters { get; set; }

    public bool PinGeneratorSpecialChractersEnabled { get; set; }
    public int PinGeneratorMinimumNumberOfSpecialChracters { get; set; }

    /// <summary>
    /// These two limits are maxima, unlike the class counts above, which are minima.
    /// </summary>
    public bool PinGeneratorRepeatingCharacterLimitEnabled { get; set; }
    public int PinGeneratorMaximumNumberOfRepeatingCharacters { get; set; }

    public bool PinGeneratorSeqenetialCharacterLimitEnabled { get; set; }
    public int PinGeneratorMaximumNumberOfSeqenetialCharacters { get; set; }

    /// <summary>
    /// Worked default: at least 8 characters, with at least 2 digits, 2 lower-case and 2 upper-case
    /// letters, so 6 places are claimed and 2 are free; special characters are off with a count of
    /// 0, repeats are capped at 2 and sequences at 3.
    /// </summary>
    public static FidoTokenPolicy GetDefaultFidoTokenPolicy(Organisation organisation)
    {
        return new FidoTokenPolicy(organisation.OrgId, "Default FIDO Token Policy", "Default FIDO token policy", PolicyStatus.Enabled)
        {
            IsDefault = true,
            PinGeneratorMinimumPinLength = 8,
            PinGeneratorNumericalCharactersEnabled = true,
            PinGeneratorMinimumNumberOfNumericalCharacters = 2,
            PinGeneratorLowerCaseCharactersEnabled = true,
            PinGeneratorMinimumNumberOfLowerCaseCharacters = 2,
            PinGeneratorUpperCaseCharactersEnabled = true,
            PinGeneratorMinimumNumberOfUpperCaseCharacters = 2,
            PinGeneratorSpecialChractersEnabled = false,
            PinGeneratorMinimumNumberOfSpecialChracters = 0,
            PinGeneratorRepeatingCharacterLimitEnabled = true,
            PinGeneratorMaximumNumberOfRepeatingCharacters = 2,
            PinGeneratorSeqenetialCharacterLimitEnabled = true,
            PinGeneratorMaximumNumberOfSeqenetialCharacters = 3
        };
    }
}
