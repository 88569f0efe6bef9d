using System.Security.Cryptography;
using ApplicationCore.Common.Interfaces;
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using Microsoft.EntityFrameworkCore;

namespace Web;

/// <summary>
/// Seeds the key pair that device fingerprint tokens encrypt their secrets with, freshly generated
/// when the database is created.
/// </summary>
public class DeviceFingerprintKeyPairSeeder : IDBSeeder
{
    public void Initialize(ModelBuilder modelBuilder)
    {
        using var rsa = RSA.Create(2048);
        modelBuilder.Entity<SystemKeyPair>().HasData(new SystemKeyPair
        {
            SystemKeyPairId = 1, SystemKeyPairType = SystemKeyPairType.DeviceFingerprint, PrivateKey = rsa.ExportRSAPrivateKey()
        });
    }
}
