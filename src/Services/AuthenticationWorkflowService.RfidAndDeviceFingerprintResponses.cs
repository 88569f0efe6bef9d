/*
 * Verifies a user's answers to two authentication workflow steps: an RFID token step and a device
 * fingerprint step. Each check looks up the user's stored tokens by identity source and UUID. It
 * returns whether the answer matched and the matched token's position. RFID answers are compared
 * with each token's Base64-encoded UID. Device fingerprint answers carry a serial number and a
 * TOTP code checked against that token's secret.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Helpers;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using OtpNet;

namespace ApplicationCore.Services
{
    public partial class AuthenticationWorkflowService : IAuthenticationWorkflowService
    {
        public async Task<(bool, int?)> ReceiveAndVerifyRfidResponse(AuthenticationUser authenticationUser, WorkflowStepResponseType responseType, object response)
        {
            var rfidTokensAndPositions = await _rfidTokenRepository.GetRfidTokensByIdentitySouceIdAndUserUuid(authenticationUser.IdentitySourceId, authenticationUser.Uuid);
            Tuple<RfidToken, int>? rfidTokenAndPosition = null;

            foreach (var tap in rfidTokensAndPositions)
            {
                if (responseType == WorkflowStepResponseType.Plaintext)
                {
                    // The answer must equal the UID's Base64 text exactly; for example, UID bytes
                    // 0x01 0x02 need the answer "AQI=".
                    if ((string)response == Convert.ToBase64String(tap.Item1.Uid))
                    {
                        rfidTokenAndPosition = tap;
                    }
                }
                else
                {
                    // This throws only once a token exists, so a user with no tokens gets (false,
                    // null) for any response type.
                    throw new ArgumentException($"The response type {responseType} is not supported for OTP");
                }
                
                if (rfidTokenAndPosition != null)
                {
                    // Stopping at the first match means the earliest position wins if UIDs repeat.
                    break;
                }
            }

            return (rfidTokenAndPosition != null, rfidTokenAndPosition?.Item2);
        }

        public async Task<(bool, int?)> ReceiveAndVerifyDeviceFingerprintResponse(AuthenticationUser authenticationUser, WorkflowStepResponseType responseType, object response)
        {
            if (responseType == WorkflowStepResponseType.Mschapv2)
            {
                throw new ArgumentException($"The response type {responseType} is not supported for Device Fingerprint");
            }
            
            // The expected form is "serial_code", so "ABC123_492039" gives serial "ABC123" and
            // code "492039".
            var split = ((string)response).Split("_");
            var deviceFingerprintTokenAndPosition = await _deviceFingerprintTokenRepository.GetDeviceFingerprintTokenByIdentitySouceIdAndUserUuidAndSerialNumber(authenticationUser.IdentitySourceId, authenticationUser.Uuid, split[0]);

            var isCorrect = false;
            if (deviceFingerprintTokenAndPosition != null)
            {
                var totpInstance = new Totp(deviceFingerprintTokenAndPosition.Item1.Secret);
                // This window also accepts codes from the time step just before or after the
                // current one.
                isCorrect = totpInstance.VerifyTotp(split[1], out long _, VerificationWindow.RfcSpecifiedNetworkDelay);
            }

            // If the serial is found, its position is returned even when the code is wrong.
            return (isCorrect, deviceFingerprintTokenAndPosition?.Item2);
        }

    }
}
