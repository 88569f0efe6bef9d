/*
 * Checks TOTP codes against an OATH token's secret using Otp.NET and keeps the token's stored
 * clock skew, counted in time steps, in line with the codes it accepts. The normal checks start
 * from the stored skew and search a small window around it, while the resync checks ignore the
 * stored skew and search 35 steps either way. A successful match writes the new skew through the
 * token repository, and the plaintext checks also update the token object passed in. The token
 * product supplies the hash mode, digit count and step length.
 */
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;
using ApplicationCore.Helpers;
using OtpNet;

namespace ApplicationCore.Services;

public class OathTokenOtpVerificationService : IOathTokenOtpVerificationService
{
    private readonly IOathTokenRepository _oathTokenRepository;
    
    public OathTokenOtpVerificationService(IOathTokenRepository oathTokenRepository)
    {
        _oathTokenRepository = oathTokenRepository;
    }
    
    /// <summary>
    /// TimeCorrection moves the generator's clock by the stored skew in seconds, and the window
    /// accepts codes up to 2 steps either side of that. timeStepMatched is a step in corrected time
    /// while currentStep uses the real clock, so their difference is the whole new skew, which
    /// replaces the stored one. Example: 30-second steps, stored skew 1, code one step past the
    /// corrected time: matched is current+2, so skew 2 and 60 seconds are returned. No match
    /// returns (false, null) and leaves the skew as it was.
    /// </summary>
    public async Task<Tuple<bool, int?>> VerifyOtp(OathOtpToken oathOtpToken,
        OathOtpTokenProduct oathOtpTokenProduct, string otpToVerify)
    {
        var result = new Tuple<bool, int?>(false, null);
        var totp = new Totp(oathOtpToken.Secret, 
            step: oathOtpTokenProduct.TimeInterval,
            GetOtpHashModeFromOathOtpTokenProduct(oathOtpTokenProduct), 
            oathOtpTokenProduct.OtpDigits, 
            timeCorrection: new TimeCorrection(DateTime.UtcNow.AddSeconds(
                oathOtpToken.TimeSkewOrCounter * 
                oathOtpTokenProduct.TimeInterval)));
        var currentStep = (int)((DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds / oathOtpTokenProduct.TimeInterval);
        if (totp.VerifyTotp(otpToVerify, out var timeStepMatched, new VerificationWindow(2, 2)))
        {
            result = new Tuple<bool, int?>(true, 
                ((int)timeStepMatched - currentStep) * oathOtpTokenProduct.TimeInterval);
            await _oathTokenRepository.UpdateOathTokenTimeSkewOrCounter(oathOtpToken.TokenId, (int)timeStepMatched - currentStep);
            oathOtpToken.TimeSkewOrCounter = (int)timeStepMatched - currentStep;
        }        
        return result;
    }
    
    /// <summary>
    /// MS-CHAPv2 gives a challenge response instead of the code itself, so each candidate code is
    /// computed and checked in turn. Candidates lie around the corrected time in the order 0, +1,
    /// -1, +2, -2 steps, and the loop stops at the first match. Unlike the other checks, the offset
    /// found is added to the stored skew (stored 1 with a match at -1 stores 0), and the token
    /// object passed in is not changed.
    /// </summary>
    public async Task<bool> VerifyOtp(OathOtpToken oathOtpToken,
        OathOtpTokenProduct oathOtpTokenProduct, Mschapv2WorkflowStepResponse mschapv2WorkflowStepResponse, string username)
    {
        var totp = new Totp(oathOtpToken.Secret, 
            step: oathOtpTokenProduct.TimeInterval,
            GetOtpHashModeFromOathOtpTokenProduct(oathOtpTokenProduct), 
            oathOtpTokenProduct.OtpDigits, 
            timeCorrection: new TimeCorrection(DateTime.UtcNow.AddSeconds(
                oathOtpToken.TimeSkewOrCounter * 
                oathOtpTokenProduct.TimeInterval)));
        var matchFound = false;
        int? timeSkew = null;
        for (var i = 0; i <= 2; i++)
        {
            if (i == 0)
            {
                matchFound = Mschapv2Verifier.VerifyChallengeResponse(username, totp.ComputeTotp(), mschapv2WorkflowStepResponse.Challenge,
                    mschapv2WorkflowStepResponse.Response);
                if (matchFound)

                {
                    timeSkew = i;
                    break;
                }

                continue;
            }

            matchFound = Mschapv2Verifier.VerifyChallengeResponse(username,
                totp.ComputeTotp(DateTime.UtcNow.AddSeconds(i * oathOtpTokenProduct.TimeInterval)),
                mschapv2WorkflowStepResponse.Challenge,
                mschapv2WorkflowStepResponse.Response);

            if (matchFound)
            {
                timeSkew = i;
                break;
            }

            if (i > 0)
            {
                matchFound = Mschapv2Verifier.VerifyChallengeResponse(username,
                    totp.ComputeTotp(DateTime.UtcNow.AddSeconds(-i * oathOtpTokenProduct.TimeInterval)),
                    mschapv2WorkflowStepResponse.Challenge,
                    mschapv2WorkflowStepResponse.Response);

                if (matchFound)
                {
                    timeSkew = -i;
                    break;
                }
            }
        }

        if (matchFound)
        {
            // timeSkew is always set when matchFound is true, so the null-forgiving cast holds.
            await _oathTokenRepository.UpdateOathTokenTimeSkewOrCounter(oathOtpToken.TokenId, oathOtpToken.TimeSkewOrCounter + (int) timeSkew!);
        }
        
        return matchFound;
    }
    
    /// <summary>
    /// With no time correction the search runs around the real clock and the result is the absolute
    /// skew. Example: 30-second steps and a code matching 10 steps behind store -10 and return -300
    /// seconds.
    /// </summary>
    public async Task<Tuple<bool, int?>> VerifyOtpAndResyncToken(OathOtpToken oathOtpToken,
        OathOtpTokenProduct oathOtpTokenProduct, string otpToVerify)
    {
        var result = new Tuple<bool, int?>(false, null);
        var totp = new Totp(oathOtpToken.Secret, 
            step: oathOtpTokenProduct.TimeInterval,
            GetOtpHashModeFromOathOtpTokenProduct(oathOtpTokenProduct), 
            oathOtpTokenProduct.OtpDigits, timeCorrection: null);
        var currentStep = (int)((DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds / oathOtpTokenProduct.TimeInterval);
        // total resync matching 35 steps
        if (totp.VerifyTotp(otpToVerify, out var timeStepMatched, new VerificationWindow(35, 35)))
        {
            result = new Tuple<bool, int?>(true, ((int)timeStepMatched - currentStep) * oathOtpTokenProduct.TimeInterval);
            await _oathTokenRepository.UpdateOathTokenTimeSkewOrCounter(oathOtpToken.TokenId, (int)timeStepMatched - currentStep);
            oathOtpToken.TimeSkewOrCounter = (int)timeStepMatched - currentStep;
        }        
        return result;
    }
    
    /// <summary>
    /// Requires two codes that both fall within 35 steps and are exactly one step apart. This
    /// confirms the match as consecutive codes rather than a chance collision across the wide
    /// window.
    /// </summary>
    public async Task<Tuple<bool, int?>> VerifyTwoOtpsAndResyncToken(OathOtpToken oathOtpToken,
        OathOtpTokenProduct oathOtpTokenProduct, string otp1ToVerify, string otp2ToVerify)
    {
        var result = new Tuple<bool, int?>(false, null);
        var totp = new Totp(oathOtpToken.Secret, 
            step: oathOtpTokenProduct.TimeInterval,
            GetOtpHashModeFromOathOtpTokenProduct(oathOtpTokenProduct), oathOtpTokenProduct.OtpDigits, timeCorrection: null);
        var currentStep = (int)((DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds / oathOtpTokenProduct.TimeInterval);

        // 35 time steps plus/minus to current time
        if (totp.VerifyTotp(otp1ToVerify, out var timeStepMatched1, new VerificationWindow(35, 35)) && 
            totp.VerifyTotp(otp2ToVerify, out var timeStepMatched2, new VerificationWindow(35, 35)) &&
            Math.Abs(timeStepMatched1 - timeStepMatched2) == 1)
        {
            // The later of the two steps becomes the skew, and since the gap must be exactly 1,
            // the codes can come in either order. Example: matches at current-5 and current-4
            // store -4 and return -120 seconds with 30-second steps.
            var timeStepMatched = timeStepMatched1 > timeStepMatched2 ? timeStepMatched1 : timeStepMatched2;
            result = new Tuple<bool, int?>(true, ((int)timeStepMatched - currentStep) * oathOtpTokenProduct.TimeInterval);
            await _oathTokenRepository.UpdateOathTokenTimeSkewOrCounter(oathOtpToken.TokenId, (int)timeStepMatched - currentStep);
            oathOtpToken.TimeSkewOrCounter = (int)timeStepMatched - currentStep;
        }

        return result;
    }
    
    /// <summary>
    /// Maps HmacHash to an Otp.NET hash mode without regard to case; any other name throws
    /// ArgumentException, which no verify method catches.
    /// </summary>
    private OtpHashMode GetOtpHashModeFromOathOtpTokenProduct(OathOtpTokenProduct oathOtpTokenProduct)
    {
        var result = OtpHashMode.Sha1;
        switch (oathOtpTokenProduct.HmacHash.ToLower())
        {
            case "sha1":
                result = OtpHashMode.Sha1;
                break;
            case "sha256":
                result = OtpHashMode.Sha256;
                break;
            case "sha512":
                result = OtpHashMode.Sha512;
                break;
            default:
                throw new ArgumentException("Unexpected token product hash!");
        }

        return result;
    }
}
