/*
 * Whether an activation code was sent during token self-registration, with the self-activation
 * options.
 */
using ApplicationCore.Entities;

namespace ApplicationCore.Results
{
    public class TokenSelfRegistrationActivationOptionsResult
    {
        public bool ActivationCodeSent { get; set; }
        public TokenSelfActivationOptions ActivationOptions { get; set; }
    }
}
