using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces
{
    /// <summary>
    /// Covers the authorisation codes needed before a token is self registered, keyed on identity
    /// source, user and serial number.
    /// </summary>
    public interface ITokenAuthorisationService
    {
        /// <summary>
        /// Reports whether an authorisation code must be given during self registration.
        /// </summary>
        Task<TokenSelfRegistrationAuthorisationRequirmentCheckResult> GetTokenSelfRegistrationAuthorisationRequirement(GetTokenSelfRegistrationAuthorisationRequirementRequest request);

        /// <summary>
        /// Returns false when the code does not match, rather than throwing.
        /// </summary>
        Task<bool> VerifyTokenAuthorisationCode(int identitySourceId, string userUuid, string serialNumber, string code);

        /// <summary>
        /// Removes the stored code for that user and token.
        /// </summary>
        Task RemoveTokenAuthorisationCode(int identitySourceId, string userUuid, string serialNumber);

        /// <summary>
        /// Used to check if the token authorisation is both turned on for an identity source and the token product enables it
        /// </summary>
        /// <param name="tokenProductType"></param>
        /// <returns></returns>
        Task<bool> IsAuthorisationCodeRequired(TokenProductType tokenProductType, string serialNumber);

        /// <summary>
        /// Gets the options for sending the code within the current session.
        /// </summary>
        Task<TokenSelfAuthorisationOptions> GetTokenSelfAuthorisationOptions(SessionData sessionData);

        /// <summary>
        /// The serial number picks the token that the code is sent for.
        /// </summary>
        Task<SendActivationCodeResult> SendAuthorisationCode(string sessionId, string channel, string serialNumber);
    }
}
