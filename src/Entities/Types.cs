/*
 * One-time-password kinds and hash choices; unset values default to Hotp and Sha1.
 */
namespace ApplicationCore.Entities;
public enum OtpType
{
    Hotp,
    Totp
}
public enum OtpHash
{
    Sha1,
    Sha256,
    Sha512
}
