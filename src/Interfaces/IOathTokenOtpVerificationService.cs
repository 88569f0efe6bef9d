/*
 * Verifies OATH OTPs against a token and its product, with one OTP or two, and with or without
 * resync.
 */
using ApplicationCore.Entities;

namespace ApplicationCore.Interfaces;

public interface IOathTokenOtpVerificationService
{
    /// <summary>
    /// The Tuple forms return a success bool together with a nullable int.
    /// </summary>
    Task<Tuple<bool, int?>> VerifyOtpAndResyncToken(OathOtpToken oathOtpToken,
        OathOtpTokenProduct oathOtpTokenProduct, string otpToVerify);

    Task<Tuple<bool, int?>> VerifyTwoOtpsAndResyncToken(OathOtpToken oathOtpToken,
        OathOtpTokenProduct oathOtpTokenProduct, string otp1ToVerify, string otp2ToVerify);

    Task<Tuple<bool, int?>> VerifyOtp(OathOtpToken oathOtpToken, OathOtpTokenProduct oathOtpTokenProduct,
        string otpToVerify);

    /// <summary>
    /// This overload verifies from an Mschapv2WorkflowStepResponse and a username, and returns only
    /// a bool.
    /// </summary>
    Task<bool> VerifyOtp(OathOtpToken oathOtpToken, OathOtpTokenProduct oathOtpTokenProduct,
        Mschapv2WorkflowStepResponse mschapv2WorkflowStepResponse, string username);
}
