/*
 * Imports tokens in bulk, or one RFID or device fingerprint token at a time; the
 * NoPermissionsCheck variants take raw ids and values instead of a request object.
 */
using ApplicationCore.Entities;
using ApplicationCore.EventArguments;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

/// <summary>
/// Service that handles importing tokens into the system.
/// </summary>
public interface ITokenImportService
{
    Task ImportTokens(BulkTokenImportRequest importRequest);
    Task<RfidToken> ImportRfidToken(RfidTokenImportRequest request);
    /// <summary>
    /// The uid argument is nullable and can be left out.
    /// </summary>
    Task<RfidToken> ImportRfidTokenNoPermissionsCheck(int orgId, int tokenProductId, string serialNumber, string? uid);
    Task<DeviceFingerprintToken> ImportDeviceFingerprintTokenNoPermissionsCheck(int orgId, string serialNumber, byte[] secret);
    event EventHandler<ProgressEventArgs> OnTaskProgress;
}
