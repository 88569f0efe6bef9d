using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace ApplicationCore.Helpers;

/// <summary>
/// Checks an MS-CHAPv2 NT-Response (RFC 2759) against a known password, so a code can be verified
/// without the client sending it in clear. The challenge is the 16-byte authenticator challenge;
/// the response is the MS-CHAP2-Response value, either the 50-byte RADIUS form (Ident, Flags,
/// Peer-Challenge, Reserved, NT-Response) or the 49-byte PPP form (Peer-Challenge, Reserved,
/// NT-Response, Flags). Any other length fails.
/// </summary>
public static class Mschapv2Verifier
{
    public static bool VerifyChallengeResponse(string username, string password, byte[] challenge, byte[] response)
    {
        if (username == null || password == null || challenge == null || response == null || challenge.Length != 16)
        {
            return false;
        }

        byte[] peerChallenge;
        byte[] ntResponse;
        switch (response.Length)
        {
            case 50:
                peerChallenge = response[2..18];
                ntResponse = response[26..50];
                break;
            case 49:
                peerChallenge = response[0..16];
                ntResponse = response[24..48];
                break;
            default:
                return false;
        }

        var expected = GenerateNtResponse(challenge, peerChallenge, username, password);
        return CryptographicOperations.FixedTimeEquals(expected, ntResponse);
    }

    /// <summary>
    /// GenerateNTResponse of RFC 2759 section 8.1.
    /// </summary>
    public static byte[] GenerateNtResponse(byte[] authenticatorChallenge, byte[] peerChallenge, string username, string password)
    {
        var challengeHash = ChallengeHash(peerChallenge, authenticatorChallenge, username);
        var passwordHash = NtPasswordHash(password);
        return ChallengeResponse(challengeHash, passwordHash);
    }

    private static byte[] ChallengeHash(byte[] peerChallenge, byte[] authenticatorChallenge, string username)
    {
        // Only the user name, without any prepended domain ("DOMAIN\user"), goes into the hash.
        var backslash = username.LastIndexOf('\\');
        var userNameOnly = backslash >= 0 ? username[(backslash + 1)..] : username;
        var userNameBytes = Encoding.ASCII.GetBytes(userNameOnly);

        var input = new byte[peerChallenge.Length + authenticatorChallenge.Length + userNameBytes.Length];
        Buffer.BlockCopy(peerChallenge, 0, input, 0, peerChallenge.Length);
        Buffer.BlockCopy(authenticatorChallenge, 0, input, peerChallenge.Length, authenticatorChallenge.Length);
        Buffer.BlockCopy(userNameBytes, 0, input, peerChallenge.Length + authenticatorChallenge.Length, userNameBytes.Length);

        return SHA1.HashData(input)[..8];
    }

    private static byte[] NtPasswordHash(string password)
    {
        var passwordBytes = Encoding.Unicode.GetBytes(password);
        var md4 = new MD4Digest();
        md4.BlockUpdate(passwordBytes, 0, passwordBytes.Length);
        var hash = new byte[md4.GetDigestSize()];
        md4.DoFinal(hash, 0);
        return hash;
    }

    private static byte[] ChallengeResponse(byte[] challengeHash, byte[] passwordHash)
    {
        // The 16-byte hash is zero-padded to 21 bytes and split into three 7-byte DES keys.
        var zPasswordHash = new byte[21];
        Buffer.BlockCopy(passwordHash, 0, zPasswordHash, 0, passwordHash.Length);

        var result = new byte[24];
        for (var i = 0; i < 3; i++)
        {
            var des = new DesEngine();
            des.Init(true, new KeyParameter(ExpandDesKey(zPasswordHash, i * 7)));
            des.ProcessBlock(challengeHash, 0, result, i * 8);
        }

        return result;
    }

    /// <summary>
    /// Spreads 56 key bits over 8 bytes, 7 bits each in the high bits (the parity bit is unused).
    /// </summary>
    private static byte[] ExpandDesKey(byte[] source, int offset)
    {
        var k = new byte[7];
        Buffer.BlockCopy(source, offset, k, 0, 7);
        return new[]
        {
            (byte)(k[0] & 0xFE),
            (byte)(((k[0] << 7) | (k[1] >> 1)) & 0xFE),
            (byte)(((k[1] << 6) | (k[2] >> 2)) & 0xFE),
            (byte)(((k[2] << 5) | (k[3] >> 3)) & 0xFE),
            (byte)(((k[3] << 4) | (k[4] >> 4)) & 0xFE),
            (byte)(((k[4] << 3) | (k[5] >> 5)) & 0xFE),
            (byte)(((k[5] << 2) | (k[6] >> 6)) & 0xFE),
            (byte)((k[6] << 1) & 0xFE)
        };
    }
}
