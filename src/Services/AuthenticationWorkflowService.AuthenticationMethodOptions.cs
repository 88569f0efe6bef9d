/*
 * Builds the list of authentication choices offered to a user for the current workflow step. The
 * step's comma-separated method codes are walked in order, and each recognised code adds at most
 * one AuthenticationMethodOption, so the result keeps the configured order. Some codes check
 * repositories for the user's token assignments or the organisation's token policy, and push asks
 * the push service for the user's authenticators. The grid card challenge case also writes to the
 * session: it records the chosen card in CurrentAuthenticatorId and stores fresh random
 * coordinates in ChallengeDataByAuthCode, so each call issues a new challenge.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Interfaces;
using ApplicationCore.Specifications;
using System.Net;
using System.Security.Cryptography;

namespace ApplicationCore.Services;

public partial class AuthenticationWorkflowService : IAuthenticationWorkflowService
{
    /// <summary>
    /// Returns one option per recognised code of the current step, in the step's order. An empty
    /// list comes back when no code matches. Reads sessionData throughout and, for GCCR only,
    /// updates it.
    /// </summary>
    public async Task<List<AuthenticationMethodOption>> GetAuthenticationMethodOptions(SessionData sessionData)
    {
        List<AuthenticationMethodOption> authMethodOptions = new ();

        // CurrentStep is treated as 1-based, so step 1 reads index 0. The string is split on
        // commas with no trimming, so each piece must match a case label exactly. For example,
        // "OTP,PUSH" yields two options, while "OTP, PUSH" leaves " PUSH" to the default branch
        // and yields only the OTP option.
        var stepAuthMethods = sessionData.SessionWorkflowSteps[sessionData.CurrentStep-1].AuthMethods.Split(",");
        for (var i = 0; i < stepAuthMethods.Length; i++)
        {
            var methodType = stepAuthMethods[i];
            switch (methodType)
            {
                case "OTP":

                    // Only the existence of an OATH OTP token assignment for this identity source
                    // and user is checked, not which token it is.
                    var hasOTPTokens = await _asyncTokenAssignmentRepository.AnyAsync(new TokenAssignmentByIdentitySourceIdAndUserUuidAndProductTypeSpecification(sessionData.AuthenticationUser.IdentitySourceId, sessionData.AuthenticationUser.Uuid, TokenProductType.OathOtpToken));
                    if (hasOTPTokens)
                    {

                        authMethodOptions.Add(new AuthenticationMethodOption()
                        {
                            AuthCode = stepAuthMethods[i],
                            AuthMethodName = "One time code",
                            Prompt = "Please enter your OTP code",
                            AuthenticatorRespondsInBand = true,
                            InputType = "number",
                            ResetPossible = false
                        });
                    }
                    else
                    {
                        // Without an assignment the method is still listed but flagged with
                        // NoActiveTokensAssigned, with no input type, so the user sees why it
                        // cannot be used.
                        authMethodOptions.Add(new AuthenticationMethodOption()
                        {
                            AuthCode = stepAuthMethods[i],
                            AuthMethodName = "One time code",
                            NoActiveTokensAssigned = true,
                            Prompt = "No active token assignment found. Please choose another method or contact your administrator"
                        });
                    }
                    break;
                case "PUSH":

                    // Push is answered out of band, so no InputType is set. NPS extension clients
                    // get a text prompt asking them to enter 0 to retry, and every other client is
                    // asked to pick a token.
                    AuthenticationMethodOption pushAuthenticatorListMethod = new ()
                    {
                        AuthCode = stepAuthMethods[i],
                        AuthMethodName = "Push",
                        Prompt = sessionData.ServiceProviderType == ServiceProviderType.NpsExtensionClient ? "Enter 0 to retry push authentication" : "Please select a token to use for push",
                        AuthenticatorRespondsInBand = false,
                    };

                    // The push service is asked for the user's authenticators only when PUSH is
                    // the first code of the step. Later in the list, the option carries no
                    // AuthenticatorOptions.
                    if (i == 0)
                    {
                        pushAuthenticatorListMethod.AuthenticatorOptions = await _pushAuthenticationService.GetPushAuthenticatorOptions(sessionData.AuthenticationUser.IdentitySourceId, sessionData.AuthenticationUser.Uuid);
                    }

                    pushAuthenticatorListMethod.ResetPossible = false;
                    authMethodOptions.Add(pushAuthenticatorListMethod);
                    break;
                case "RFID":
                    // The policies are fetched by org, then the entry for the user's own org is
                    // preferred, falling back to the first one flagged IsDefault. DFP and GCCR
                    // pick their policy the same way.
                    var rfidPolicies = await _asyncRfidTokenPolicyRepository.ListAsync(new RfidTokenPolicyByOrgIdSpecification(sessionData.AuthenticationUser.OrgId));
                    var userRfidPolicy = rfidPolicies.FirstOrDefault(x => x.OrgId == sessionData.AuthenticationUser.OrgId) ?? rfidPolicies.FirstOrDefault(x => x.IsDefault);
                    // Self-registration alone is enough to offer RFID. Because of the
                    // short-circuit, the assignment lookup runs only when the policy forbids
                    // self-registration.
                    if (userRfidPolicy.SelfRegistrationAllowed || await _asyncTokenAssignmentRepository.AnyAsync(new TokenAssignmentByIdentitySourceIdAndUserUuidAndProductTypeSpecification(sessionData.AuthenticationUser.IdentitySourceId, sessionData.AuthenticationUser.Uuid, TokenProductType.RfidToken)))
                    {
                        // The enrollment link appears only when self-registration is allowed, at
                        // least one attempt at this step has already been made, and no workflow
                        // sub-step is active. On a first attempt (WorkflowStepAttemptCount 0), the
                        // link stays hidden.
                        authMethodOptions.Add(new AuthenticationMethodOption()
                        {
                            AuthCode = stepAuthMethods[i],
                            AuthMethodName = "RFID Card",
                            Prompt = "Please place your RFID card on the reader",
                            AuthenticatorRespondsInBand = true,
                            InputType = "text",
                            ResetPossible = false,
                            ShowEnrollmentLink = userRfidPolicy.SelfRegistrationAllowed && sessionData.WorkflowStepAttemptCount > 0 && (sessionData.WorkflowSubStepType == null),
                            RequiresPin = userRfidPolicy.PinRequired,
                            SelfRegistrationAllowed = userRfidPolicy.SelfRegistrationAllowed
                        });
                    }
                    else
                    {
                        authMethodOptions.Add(new AuthenticationMethodOption()
                        {
                            AuthCode = stepAuthMethods[i],
                            AuthMethodName = "RFID Card",
                            NoActiveTokensAssigned = true,
                            Prompt = "No active token assignment found. Please choose another method or contact your administrator"
                        });
                    }

                    break;
                // ESMS, EOTP, EPUSH, EPUSHNM, EVOICE and EVOICEOTP each add a fixed option without
                // any repository lookup.
                case "ESMS":
                    {
                        authMethodOptions.Add(new AuthenticationMethodOption()
                        {
                            AuthCode = stepAuthMethods[i],
                            AuthMethodName = "Entra SMS",
                            Prompt = "Please enter code",
                            AuthenticatorRespondsInBand = true,
                            InputType = "text",
                            ResetPossible = false
                        });
                    }
                    break;

                case "EOTP":
                    {
                        authMethodOptions.Add(new AuthenticationMethodOption()
                        {
                            AuthCode = stepAuthMethods[i],
                            AuthMethodName = "Entra OTP",
                            Prompt = "Please enter code",
                            AuthenticatorRespondsInBand = true,
                            InputType = "text",
                            ResetPossible = false
                        });
                    }
                    break;
                case "DFP":


                    var policies = await _asyncDeviceFingerprintTokenPolicyRepository.ListAsync(new DeviceFingerprintTokenPolicyByOrgIdSpecification(sessionData.AuthenticationUser.OrgId));
                    
                    // Device fingerprint is always offered without checking assignments. Only
                    // PinRequired and SelfRegistrationAllowed come from the chosen policy, and the
                    // prompt is left empty.
                    var devicePolicy = policies.FirstOrDefault(x => x.OrgId == sessionData.AuthenticationUser.OrgId) ?? policies.FirstOrDefault(x => x.IsDefault);

                    authMethodOptions.Add(new AuthenticationMethodOption()
                    {
                        AuthCode = stepAuthMethods[i],
                        AuthMethodName = "Device Fingerprint",
                        Prompt = "",
                        AuthenticatorRespondsInBand = true ,
                        InputType = "text",
                        ResetPossible = false,
                        RequiresPin = devicePolicy.PinRequired,
                        SelfRegistrationAllowed = devicePolicy.SelfRegistrationAllowed
                    });
                    break;
                // DOTP is matched but adds no option, just like an unrecognised code.
                case "DOTP":
                    break;
                case "SPASS":
                    {
                        var isLocal = false;
                        string? resetLink = null;
                        string? resetLinkText = null;

                        // Only users from a Local identity source get a reset link and
                        // ResetPossible. For any other source, the password option carries null
                        // link fields and ResetPossible false.
                        if (sessionData.AuthenticationUser.IdentitySourceType == IdentitySourceType.Local)
                        {
                            isLocal = true;
                            resetLinkText = $"To reset password please click on the link below.";
                            // The UPN is URL-encoded so characters such as "@" or "+" survive as
                            // the userName query value of the reset request page on the STS.
                            resetLink = $"{sessionData.StsUrl}/Account/ResetPasswordRequest?userName={WebUtility.UrlEncode(sessionData.AuthenticationUser.Upn)}";
                        }

                        authMethodOptions.Add(new AuthenticationMethodOption()
                        {
                            AuthCode = stepAuthMethods[i],
                            AuthMethodName = "Static Password",
                            Prompt = "Please enter your password",
                            AuthenticatorRespondsInBand = true,
                            InputType = "password",
                            ResetLink = resetLink,
                            ResetLinkText = resetLinkText,
                            ResetPossible = isLocal
                        });
                    }
                    break;
                // Answered out of band, since the user triggers the push with verify rather than
                // typing a code.
                case "EPUSH":
                    authMethodOptions.Add(new AuthenticationMethodOption()
                    {
                        AuthCode = stepAuthMethods[i],
                        AuthMethodName = "Entra Push",
                        Prompt = "Please click verify to send push",
                        AuthenticatorRespondsInBand = false,
                        InputType = "text",
                        ResetPossible = false
                    });
                    break;
                // Shows the user the same option as EPUSH; only the AuthCode differs.
                case "EPUSHNM":
                    authMethodOptions.Add(new AuthenticationMethodOption()
                    {
                        AuthCode = stepAuthMethods[i],
                        AuthMethodName = "Entra Push",
                        Prompt = "Please click verify to send push",
                        AuthenticatorRespondsInBand = false,
                        InputType = "text",
                        ResetPossible = false
                    });
                    break;
                case "EVOICE":
                    authMethodOptions.Add(new AuthenticationMethodOption()
                    {
                        AuthCode = stepAuthMethods[i],
                        AuthMethodName = "Entra Voice",
                        Prompt = "Please click verify to make call",
                        AuthenticatorRespondsInBand = false,
                        InputType = "text",
                        ResetPossible = false
                    });
                    break;
                case "EVOICEOTP":
                    authMethodOptions.Add(new AuthenticationMethodOption()
                    {
                        AuthCode = stepAuthMethods[i],
                        AuthMethodName = "Entra Voice OTP",
                        Prompt = "Please enter code",
                        AuthenticatorRespondsInBand = true,
                        InputType = "text",
                        ResetPossible = false
                    });
                    break;
                case "GCCR":

                    // Each tuple pairs a grid card token with an int, and only Item1 (the token)
                    // is used here.
                    var tokensWithCoord = await _gridCardTokenRepository.GetGridCardTokensByIdentitySouceIdAndUserUuid(sessionData.AuthenticationUser.IdentitySourceId, sessionData.AuthenticationUser.Uuid);

                    // With no grid card, the flagged option is added and the break leaves the
                    // switch, so no challenge is generated and the session is not touched.
                    if (!tokensWithCoord.Any())
                    {
                        authMethodOptions.Add(new AuthenticationMethodOption()
                        {
                            AuthCode = stepAuthMethods[i],
                            AuthMethodName = "Grid Card - Challenge & Response",
                            NoActiveTokensAssigned = true,
                            Prompt = "No active token assignment found. Please choose another method or contact your administrator"
                        });
                        break;
                    }

                    Tuple<GridCardToken, int>? gcToken;
                    // A CurrentAuthenticatorId that parses to the id of one of the user's cards
                    // keeps that card selected. A blank, non-numeric or unknown id falls back to
                    // the first card.
                    if (!string.IsNullOrWhiteSpace(sessionData.CurrentAuthenticatorId) && int.TryParse(sessionData.CurrentAuthenticatorId, out int tokenId))
                    {
                        gcToken = tokensWithCoord.FirstOrDefault(x => x.Item1.TokenId == tokenId);
                        gcToken ??= tokensWithCoord.First();
                    }
                    else
                    {
                        gcToken = tokensWithCoord.First();
                    }

                    // The selection is written back so that the next call builds the challenge for
                    // the same card unless the user picks another.
                    sessionData.CurrentAuthenticatorId = gcToken.Item1.TokenId.ToString();

                    var gridX = gcToken.Item1.Width;
                    var gridY = gcToken.Item1.Height;


                    var gridCardPolicies = await _asyncGridCardTokenPolicyRepository.ListAsync(new GridCardTokenPolicyByOrgIdSpecification(sessionData.AuthenticationUser.OrgId));
                    var gridCardUserPolicy = gridCardPolicies.FirstOrDefault(x => x.OrgId == sessionData.AuthenticationUser.OrgId) ?? gridCardPolicies.FirstOrDefault(x => x.IsDefault);

                    // The coordinates below must all be distinct, so a policy asking for more
                    // points than the card has cells is rejected. For example, a 2x2 card has 4
                    // cells, and a challenge length of 5 would throw here.
                    if (gridCardUserPolicy.ChallengeLength > (gridX*gridY))
                    {
                        throw new ArgumentException("Grid Card challenge length greater then number of coordinates on grid"); 
                    }


                    // The prompt states the card's dimensions, and the chosen positions are
                    // appended to it below.
                    var prompt = $"Current grid {gridX}x{gridY}. Please enter the letters/numbers at the following posistions: \r\n";
                    var challengePointsForChallenge = new List<Tuple<byte, byte>>();

                    // This loop picks ChallengeLength - 1 points, each appended with a trailing
                    // comma. The final point is picked separately so it can be prefixed with
                    // "and". With a length of 3, two entries ending in ", " are added here and the
                    // third gets "and " below.
                    for (var pos = 0; pos < gridCardUserPolicy.ChallengeLength - 1; pos++)
                    {
                        var gridCardFlag = false;
                        do
                        {
                            // RandomNumberGenerator.GetInt32 excludes its upper bound, so x lies
                            // in 0..Width-1 and y in 0..Height-1. The x index is looked up in
                            // gridXChars for display, while y is shown as its number.
                            var challengePoint = new Tuple<byte, byte>((byte)RandomNumberGenerator.GetInt32(0, gridX), (byte)RandomNumberGenerator.GetInt32(0, gridY));

                            // A point already drawn is discarded and the do-while redraws until an
                            // unused cell comes up. This terminates only because of the length
                            // check above.
                            if (!challengePointsForChallenge.Any(x => x.Item1 == challengePoint.Item1 && x.Item2 == challengePoint.Item2))
                            {
                                challengePointsForChallenge.Add(challengePoint);
                                prompt += $"{gridXChars[challengePoint.Item1]}{challengePoint.Item2}, ";
                                gridCardFlag = true;
                            }
                        }
                        while (!gridCardFlag);
                    }

                    // The closing point follows the same redraw-until-unique rule as the loop
                    // above.
                    var lastGridCardFlag = false;

                    do
                    {
                        var challengePoint = new Tuple<byte, byte>((byte)RandomNumberGenerator.GetInt32(0, gridX), (byte)RandomNumberGenerator.GetInt32(0, gridY));

                        if (!challengePointsForChallenge.Any(x => x.Item1 == challengePoint.Item1 && x.Item2 == challengePoint.Item2))
                        {
                            challengePointsForChallenge.Add(challengePoint);
                            prompt += $"and {gridXChars[challengePoint.Item1]}{challengePoint.Item2}";
                            lastGridCardFlag = true;
                        }
                    }
                    while (!lastGridCardFlag);

                    // Any earlier GCCR challenge in the session is replaced by the newly drawn
                    // points, so only the latest prompt's coordinates are kept.
                    if (!sessionData.ChallengeDataByAuthCode.ContainsKey("GCCR"))
                    {
                        sessionData.ChallengeDataByAuthCode.Add("GCCR", challengePointsForChallenge);
                    }
                    else
                    {
                        sessionData.ChallengeDataByAuthCode["GCCR"] = challengePointsForChallenge;
                    }

                    // The card list is offered only when the user has more than one card, and null
                    // otherwise. Switching cards requires a reload because the prompt and stored
                    // points were built for the selected card's size.
                    authMethodOptions.Add(new AuthenticationMethodOption()
                    {
                        AuthCode = stepAuthMethods[i],
                        AuthMethodName = "Grid Card - Challenge & Response",
                        Prompt = prompt,
                        AuthenticatorRespondsInBand = true,
                        InputType = "text",
                        ResetPossible = false,
                        AuthenticatorOptions = tokensWithCoord.Count() > 1 ? tokensWithCoord.Select(x=>x.Item1).Select(tk => new AuthenticatorOption()
                        {
                            AuthenticatorId = tk.TokenId.ToString(),
                            AuthenticatorName = tk.SerialNumber
                        }).ToList() : null,

                        AuthenticatorChangeRequiresReload = true
                    });

                    break;
                case "GCFN":

                    // Free navigation uses the same card lookup but draws no challenge and does
                    // not update the session.
                    var tokens = await _gridCardTokenRepository.GetGridCardTokensByIdentitySouceIdAndUserUuid(sessionData.AuthenticationUser.IdentitySourceId, sessionData.AuthenticationUser.Uuid);

                    if (!tokens.Any())
                    {
                        authMethodOptions.Add(new AuthenticationMethodOption()
                        {
                            AuthCode = stepAuthMethods[i],
                            AuthMethodName = "Grid Card - Free Navigation",
                            NoActiveTokensAssigned = true,
                            Prompt = "No active token assignment found. Please choose another method or contact your administrator"
                        });

                        break;
                    }

                    // Unlike GCCR, changing the card here needs no reload, since the prompt does
                    // not depend on which card is selected.
                    authMethodOptions.Add(new AuthenticationMethodOption()
                    {
                        AuthCode = stepAuthMethods[i],
                        AuthMethodName = "Grid Card - Free Navigation",
                        Prompt = "Please enter code",
                        AuthenticatorRespondsInBand = true,
                        InputType = "text",
                        ResetPossible = false,
                        AuthenticatorOptions = tokens.Count() > 1 ? tokens.Select(x => x.Item1).Select(tk => new AuthenticatorOption()
                        {
                            AuthenticatorId = tk.TokenId.ToString(),
                            AuthenticatorName = tk.SerialNumber
                        }).ToList() : null,
                        AuthenticatorChangeRequiresReload = false
                    });

                    break;
                // Unknown codes are skipped silently, adding nothing to the result.
                default:
                    break;
            }
        }

        return authMethodOptions;
    }
}
