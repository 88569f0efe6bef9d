/*
 * Drives the program's IUserTokenAssignmentService over one organisation's FIDO, Diamond OATH,
 * RFID and device fingerprint tokens on an Azure directory. Seed saves the organisation, its
 * conditions, store, products, tokens and policies straight into the database, and puts two users
 * into the AzureTenants stub's tenant for that directory. Each test then calls the service and
 * checks what it left behind: assignment rows, FIDO PIN rows, keys on tenant users, sent mails,
 * activity logs and progress events. Service attaches a list to OnTaskProgress because several
 * steps report their outcome as a finished event, with an error flag, instead of throwing.
 */
using System.Text;
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.EventArguments;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using QRCoder;
using Stubs;
using Xunit;

namespace ApplicationCore.Tests;

public class TokenAssignmentAzureFidoDiamondTests
{
    /// <summary>
    /// The service's message whenever a step is counted against a licence; the seeded organisation
    /// has none, so such steps stop here.
    /// </summary>
    private const string LicenceRefusal = "License is not valid for token limit counts!";
    /// <summary>
    /// Three slash-separated parts. In lower case this SKU still finds the FIDO product coded YUB,
    /// Y5 and NFC, since the refusal test with it reaches the licence check.
    /// </summary>
    private const string Sku = "yub/y5/nfc";

    /// <summary>
    /// Organisation 1 (activity log on), an assignable default condition and a blocked one, the
    /// default store, FIDO, OATH, RFID and device fingerprint products with tokens, an Entra
    /// directory with one user per token and the users alice and bob in its tenant, org-wide
    /// RFID, device fingerprint and PIN policies, and a local directory.
    /// </summary>
    private sealed class Data
    {
        /// <summary>
        /// Ok can be assigned and is the default condition; Lost is neither.
        /// </summary>
        public TokenCondition Ok = null!, Lost = null!;
        public TokenStore Root = null!;
        /// <summary>
        /// F1 and F2 are free keys in the Ok condition. FLost has serial F3 and the Lost condition,
        /// so assigning it is refused.
        /// </summary>
        public FidoToken F1 = null!, F2 = null!, FLost = null!;
        public OathOtpToken Oath = null!;
        public RfidToken Rfid = null!;
        public DeviceFingerprintToken Dfp = null!;
        public RfidTokenProduct RfidProduct = null!;
        public AzureAdIdentitySource Azure = null!;
        public LocalIdentitySource Local = null!;
        /// <summary>
        /// The stub tenant tied to the Azure directory. Tests set its users and challenges and read
        /// the methods the service registers on it.
        /// </summary>
        public AzureTenants.Tenant Tenant = null!;
        public RfidTokenPolicy RfidPolicy = null!;
    }

    private static async Task<Data> Seed(TestApp app)
    {
        // Activity logging is on, so assignments and refusals leave ActivityLog rows for the
        // Ralmefen tests to read.
        var org = new Organisation("Org", 1, false, false, null, null, false, false, "uc", "cac", "org", false) { ActivityLogEnabled = true };
        var d = new Data
        {
            Ok = new TokenCondition { Name = "OK", CanBeAssigned = true, DefaultCondition = true },
            Lost = new TokenCondition { Name = "Lost" },
            Root = new TokenStore { OrgId = 1, DefaultStore = true },
            RfidProduct = new RfidTokenProduct { DisplayName = "RFID", SerialNumberRegEx = @"^R\d+$" },
            Azure = new AzureAdIdentitySource("Entra", 1, "app", "secret", "tenant", null, null, null, null, null, null,
                AzureMultitenantType.Disabled, true, false, false, false, null, null, false, false, EntraCloudType.Global, true),
        };
        var fido = new FidoTokenProduct { DisplayName = "Key", ManufacturerCode = "YUB", ModelCode = "Y5", ProductCode = "NFC", SerialNumberRegEx = @"^F\d+$" };
        var oath = new OathOtpTokenProduct { DisplayName = "Diamond", SerialNumberRegEx = @"^D\d+$", Algorithm = "TOTP", HmacHash = "SHA1", OtpDigits = 6, TimeInterval = 30 };
        var dfp = new DeviceFingerprintTokenProduct { DisplayName = "Device" };
        await app.Add(org);
        // Conditions, store and products are saved before any token, so their generated ids exist
        // when the token constructors below read them.
        await app.Add(d.Ok, d.Lost, d.Root, d.RfidProduct, d.Azure, fido, oath, dfp);
        // The organisation was already saved through another context. Clearing the navigation
        // after construction leaves only the identity source row for this context to insert.
        d.Local = await app.Add(new LocalIdentitySource("Local", org, false) { Organisation = null! });

        // The arguments are product id, store id, serial, secret, then a count, a flag and the
        // condition id, so every key lies in the default store.
        FidoToken Fido(string serial, TokenCondition condition) => new(fido.TokenProductId, d.Root.TokenStoreId, serial, [9], 1, false, condition.TokenConditionId, null);
        (d.F1, d.F2, d.FLost) = (Fido("F1", d.Ok), Fido("F2", d.Ok), Fido("F3", d.Lost));
        // Each token's serial fits its product's regex: D1, R1 and P1 for the Diamond, RFID and
        // device fingerprint products.
        d.Oath = new OathOtpToken(oath.TokenProductId, d.Root.TokenStoreId, "D1", [1, 2, 3], 0, 1, false, d.Ok.TokenConditionId, null);
        d.Rfid = new RfidToken(d.RfidProduct.TokenProductId, d.Root.TokenStoreId, "R1", [4, 5], 1, d.Ok.TokenConditionId);
        d.Dfp = new DeviceFingerprintToken(dfp.TokenProductId, d.Root.TokenStoreId, "P1", [6, 7], 1, d.Ok.TokenConditionId);
        // PinRequired is what makes an RFID assignment with a blank PIN fail against the policy.
        d.RfidPolicy = new RfidTokenPolicy(1, "RFID", "", PolicyStatus.Enabled) { PinRequired = true };
        // These are org-wide policies for RFID and device fingerprint tokens, plus the
        // organisation's default PIN policy.
        await app.Add(d.F1, d.F2, d.FLost, d.Oath, d.Rfid, d.Dfp, d.RfidPolicy,
            new DeviceFingerprintTokenPolicy(1, "DFP", "", PolicyStatus.Enabled, false), PinPolicy.GetDefaultPinPolicy(org));

        // For gives the tenant the AzureTenants stub keeps for this directory id. Users added to
        // it are the ones the service can find by UPN or id.
        d.Tenant = app.Stub<AzureTenants>().For(d.Azure.IdentitySourceId);
        d.Tenant.Users.Add(new AzureAdUser(null) { Id = "u-alice", Upn = "alice@contoso.com", DisplayName = "Alice Smith" });
        d.Tenant.Users.Add(new AzureAdUser(null) { Id = "u-bob", Upn = "bob@contoso.com", DisplayName = "Bob Jones" });
        return d;
    }

    private static IUserTokenAssignmentService Service(TestApp app, List<ProgressEventArgs> events)
    {
        var service = app.Get<IUserTokenAssignmentService>();
        // Each progress event, finished or not, is appended in the order raised.
        service.OnTaskProgress += (_, e) => events.Add(e);
        return service;
    }

    /// <summary>
    /// Reads through a fresh context, so the rows come from the database and not from the service's
    /// own tracked entities.
    /// </summary>
    private static List<TokenAssignment> Assignments(TestApp app) => app.Db().Set<TokenAssignment>().OrderBy(x => x.TokenAssignmentId).ToList();

    /// <summary>
    /// An assignment of the token to a user of the Entra directory, to put straight into the database.
    /// </summary>
    private static TokenAssignment Row(Data d, Token token, string uuid, TokenProductType type = TokenProductType.FidoToken, string? key = null) =>
        new() { TokenId = token.TokenId, IdentitySourceId = d.Azure.IdentitySourceId, IdentitySourceUserUuid = uuid, ExternalTokenId = key, OrgId = 1, TokenProductType = type };

    // ---------------------------------------------------------------- J42 FIDO tokens on Azure

    /// <summary>
    /// The result of a key's make-credential step for the user, answering the challenge that the
    /// tenant issued to that user.
    /// </summary>
    private static AzureAdFidoTokenAssignmentRequest FidoCompletion(Data d, string upn, string serial, string challenge, string pin,
        string claim = TestApp.AllPermissions) =>
        new(ServiceType.AdminConsole, "Admin", "admin-1", null)
        {
            IdentitySourceId = d.Azure.IdentitySourceId, Upn = upn, PermissionsClaimValue = claim,
            EmailForFidoPin = upn, EmailNameForFidoPin = upn.Split('@')[0],
            FidoMakeCredentialResult = new FidoMakeCredentialResult
            {
                SkuString = Sku, SerialNumber = serial, Pin = pin, AuthDataCborBytes = [1], Signature = [2],
                ClientData = Encoding.UTF8.GetBytes($"{{\"type\":\"webauthn.create\",\"challenge\":\"{challenge}\"}}"),
            },
        };

    [Fact]
    public async Task J42_FidoTokensOnAzure()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var events = new List<ProgressEventArgs>();
        var service = Service(app, events);

        // The make-credential request is counted against the licence, which no organisation has.
        var refused = await Assert.ThrowsAsync<ArgumentException>(() => service.GetAzureFidoMakeCredentialDataRequest(
            new AzureAdGetFidoMakeCredentialDataRequest(ServiceType.AdminConsole, "Admin", "admin-1", null)
            {
                IdentitySourceId = d.Azure.IdentitySourceId, Upn = "alice@contoso.com", SkuString = Sku, SerialNumber = "F1", PermissionsClaimValue = TestApp.AllPermissions,
            }));
        Assert.Equal(LicenceRefusal, refused.Message);

        // Completion: the challenges the tenant handed out are answered by two keys.
        d.Tenant.FidoChallenges["u-alice"] = "c-alice";
        d.Tenant.FidoChallenges["u-bob"] = "c-bob";
        // Completion is not held back by the licence: both keys are assigned.
        await service.CompleteAzureFidoTokenAssignment(FidoCompletion(d, "alice@contoso.com", "F1", "c-alice", "Pin-A1"));
        await service.CompleteAzureFidoTokenAssignment(FidoCompletion(d, "bob@contoso.com", "F2", "c-bob", "Pin-B2"));

        var keys = d.Tenant.Fido2Methods;
        // Each key is registered on its user under a display name that starts with the serial and
        // a slash.
        Assert.StartsWith("F1/", keys["u-alice"].Single().DisplayName);
        Assert.StartsWith("F2/", keys["u-bob"].Single().DisplayName);
        var rows = Assignments(app);
        // The rows hold the token, the user's id and the tenant's key id as ExternalTokenId, in
        // completion order.
        Assert.Equal([(d.F1.TokenId, "u-alice", keys["u-alice"][0].Id), (d.F2.TokenId, "u-bob", keys["u-bob"][0].Id)],
            rows.Select(x => (x.TokenId, x.IdentitySourceUserUuid, x.ExternalTokenId)));
        // Every row is a FIDO row, activated, in organisation 1.
        Assert.All(rows, x => Assert.Equal((TokenProductType.FidoToken, true, 1), (x.TokenProductType, x.Activated, x.OrgId)));
        // Each assignment keeps the PIN it was completed with, ordered like the rows.
        Assert.Equal(["Pin-A1", "Pin-B2"], app.Db().Set<FidoTokenAssignmentPin>().OrderBy(x => x.TokenAssignmentId).Select(x => x.Pin));
        // Mails are read from the stub's entry under key 1; each PIN goes to its own user's
        // address.
        var mails = app.Stub<EmailService>().SentMessages[1];
        Assert.Equal(["alice@contoso.com", "bob@contoso.com"], mails.Select(x => x.ToAddresses.Single().Address));
        Assert.Contains("Pin: Pin-B2", mails[1].Content);

        // Unassignment by the assignment's id removes the key from the user and the row.
        await service.UnassignFidoTokenFromAdUser(new AzureAdFidoTokenUnassignmentRequest(ServiceType.AdminConsole, "Admin", "admin-1", null)
        {
            IdentitySourceId = d.Azure.IdentitySourceId, TokenAssignmentId = rows[0].TokenAssignmentId, PermissionsClaimValue = TestApp.AllPermissions,
        });
        // The first user's key list is now empty.
        Assert.Empty(keys["u-alice"]);
        Assert.Equal([d.F2.TokenId], Assignments(app).Select(x => x.TokenId));

        // Sync: a row whose key the tenant no longer holds goes; bob's stays.
        await app.Add(Row(d, d.FLost, "u-alice", key: "gone"));
        await service.SyncIdentitySourceFidoTokens(new IdentitySourceFidoTokensSyncRequest(ServiceType.AdminConsole, "Admin", "admin-1", null)
        {
            IdentitySourceId = d.Azure.IdentitySourceId, PermissionsClaimValue = TestApp.AllPermissions,
        });
        // Sync removed the row whose key the tenant lacks and kept the one whose key is still
        // registered.
        Assert.Equal([d.F2.TokenId], Assignments(app).Select(x => x.TokenId));
        // The directory records when its FIDO tokens were last synced.
        Assert.NotNull(app.Db().Set<AzureAdIdentitySource>().Single().LastFidoSync);
        // The last progress event reports the sync's count.
        Assert.Equal("Token Sync Complete - 1 Tokens Synced", events.Last().Message);

        // An unknown directory.
        var unknown = await Assert.ThrowsAsync<ArgumentException>(() => service.CompleteAzureFidoTokenAssignment(
            new AzureAdFidoTokenAssignmentRequest(ServiceType.AdminConsole, "Admin", "admin-1", null) { IdentitySourceId = 99, PermissionsClaimValue = TestApp.AllPermissions }));
        Assert.Equal("User Directory not found", unknown.Message);
    }

    [Fact]
    public async Task FidoMakeCredentialChecksDirectoryUserTokenAndAssignmentBeforeTheLicence()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var service = Service(app, []);
        await app.Add(Row(d, d.F2, "u-bob"));

        // Each refusal uses the first user and key F1 unless a parameter changes one field, so
        // each message shows which check fails first.
        async Task<Exception> Refusal(string serial, string sku = Sku, string claim = TestApp.AllPermissions, int? directory = null) =>
            await Assert.ThrowsAnyAsync<Exception>(() => service.GetAzureFidoMakeCredentialDataRequest(
                new AzureAdGetFidoMakeCredentialDataRequest(ServiceType.AdminConsole, "Admin", "admin-1", null)
                {
                    IdentitySourceId = directory ?? d.Azure.IdentitySourceId, Upn = "alice@contoso.com", SkuString = sku, SerialNumber = serial, PermissionsClaimValue = claim,
                }));

        // A local directory is refused before the rights, the SKU or the token are looked at.
        Assert.Equal("User Directory type is not Azure", (await Refusal("F1", directory: d.Local.IdentitySourceId)).Message);
        // FIDO keys need their own right on the user: the plain assign right is not enough.
        var plain = await Refusal("F1", claim: "1/*~0/0/ASN/*");
        Assert.Equal((typeof(AuthorizationException), "You are not authorized to assgin tokens to this user"), (plain.GetType(), plain.Message));
        // Two parts do not make a SKU.
        Assert.Equal("Manufacturer And Sku String malformed", (await Refusal("F1", sku: "yub/y5")).Message);
        // A well-formed SKU naming no product.
        Assert.Equal("Token product not found!", (await Refusal("F1", sku: "yub/y5/usb")).Message);
        // No token with serial F9 exists for the product.
        Assert.Equal("Token not found!", (await Refusal("F9")).Message);
        // ASNF on USR passes the user check, but a TKS scope of 999 does not cover the default
        // store the key lies in.
        var store = await Refusal("F1", claim: "1/*~0/0/ASNF/USR,1/TKS~999/0/ASN/TOK");
        Assert.Equal((typeof(AuthorizationException), "You are not authorized to allocate Tokens from this Token Store"), (store.GetType(), store.Message));
        // F2 already has a row, so it is refused as taken.
        var taken = await Refusal("F2");
        Assert.Equal((typeof(AuthorizationException), "Token already assigned!"), (taken.GetType(), taken.Message));
        // With the user's right and the token store's, a free key reaches the licence check.
        Assert.Equal(LicenceRefusal, (await Refusal("F1", claim: "1/*~0/0/ASNF/USR,1/TKS~0/0/ASN/TOK")).Message);
    }

    [Fact]
    public void FidoPinFollowsThePolicyBehindTheMakeCredentialLicenceCheck()
    {
        using var app = new TestApp();
        // Cast to the concrete service so GenerateRandomFidoPin can be called directly, with no
        // licence check in front of it.
        var service = (ApplicationCore.Services.UserTokenAssignmentService)app.Get<IUserTokenAssignmentService>();
        var org = new Organisation("Org", 1, false, false, null, null, false, false, "uc", "cac", "org", false);
        // Two default policies; the second is changed on the next line.
        var standard = FidoTokenPolicy.GetDefaultFidoTokenPolicy(org);
        var special = FidoTokenPolicy.GetDefaultFidoTokenPolicy(org);
        (special.PinGeneratorMinimumPinLength, special.PinGeneratorSpecialChractersEnabled, special.PinGeneratorMinimumNumberOfSpecialChracters, special.PinGeneratorLowerCaseCharactersEnabled) = (4, true, 3, false);

        // The PINs are random, so each rule is checked over 50 draws.
        for (var i = 0; i < 50; i++)
        {
            var pin = service.GenerateRandomFidoPin(standard);
            // The default policy gives 8 characters, at least two each of digits, lower case and
            // upper case letters, and no special characters.
            Assert.Equal(8, pin.Length);
            Assert.True(pin.Count(char.IsDigit) >= 2 && pin.Count(char.IsLower) >= 2 && pin.Count(char.IsUpper) >= 2, pin);
            Assert.All(pin, c => Assert.True(char.IsLetterOrDigit(c), pin));
            // At most two equal characters in a row, and no run of four consecutive code points.
            Assert.DoesNotContain(Enumerable.Range(2, 6), j => pin[j] == pin[j - 1] && pin[j - 1] == pin[j - 2]);
            // j runs from 3 to 7 and tests the three steps up to pin[j]. Four characters such as
            // "abcd", "dcba" or "abab" have only steps of one code point and fail.
            Assert.DoesNotContain(Enumerable.Range(3, 5), j => Enumerable.Range(j - 2, 3).All(k => Math.Abs(pin[k] - pin[k - 1]) == 1));

            // Minimums that add up to more than the length make a longer PIN, of the enabled classes only.
            var longer = service.GenerateRandomFidoPin(special);
            // With lower case off, minimums of 2 digits, 2 upper case letters and 3 special
            // characters add up to 7, above the minimum length of 4. The PIN is therefore exactly
            // 7 characters with those counts.
            Assert.Equal((7, 2, 2, 3), (longer.Length, longer.Count(char.IsDigit), longer.Count(char.IsUpper), longer.Count(c => !char.IsLetterOrDigit(c))));
        }
    }

    [Fact]
    public async Task FidoCompletionRefusesWhatCannotBeAssignedAndWritesNothing()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var service = Service(app, []);
        await app.Add(Row(d, d.F2, "u-bob"));
        d.Tenant.FidoChallenges["u-alice"] = "c-alice";

        // A plain ASN claim lacks the right FIDO keys need on the user.
        var plain = await Assert.ThrowsAsync<AuthorizationException>(() => service.CompleteAzureFidoTokenAssignment(FidoCompletion(d, "alice@contoso.com", "F1", "c-alice", "P", "1/*~0/0/ASN/*")));
        // F3 is in the Lost condition and is refused with an ApplicationException.
        var lost = await Assert.ThrowsAsync<ApplicationException>(() => service.CompleteAzureFidoTokenAssignment(FidoCompletion(d, "alice@contoso.com", "F3", "c-alice", "P")));
        // F2 is already assigned.
        var taken = await Assert.ThrowsAsync<AuthorizationException>(() => service.CompleteAzureFidoTokenAssignment(FidoCompletion(d, "alice@contoso.com", "F2", "c-alice", "P")));
        // The key's answer to another challenge than the one issued is refused by the directory.
        await Assert.ThrowsAsync<AzureException>(() => service.CompleteAzureFidoTokenAssignment(FidoCompletion(d, "alice@contoso.com", "F1", "c-other", "P")));

        Assert.Equal(["You are not authorized to assgin tokens to this user", "This token cannot be assigned as its current condition is set to Lost", "Token already assigned!"],
            [plain.Message, lost.Message, taken.Message]);
        // Only the row added up front remains. The refused completions stored no row or PIN, sent
        // no mail, and registered no key on the user.
        Assert.Single(Assignments(app));
        Assert.Empty(app.Db().Set<FidoTokenAssignmentPin>());
        Assert.False(app.Stub<EmailService>().SentMessages.ContainsKey(1));
        Assert.False(d.Tenant.Fido2Methods.ContainsKey("u-alice"));
    }

    [Fact]
    public async Task FidoUnassignByUserAndKeyIdNeedsTheUnassignRight()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var service = Service(app, []);
        // The first user holds two keys: k1 has a row, and k2 was registered outside the service.
        d.Tenant.Fido2Methods["u-alice"] = [new() { Id = "k1", DisplayName = "F1" }, new() { Id = "k2", DisplayName = "outside" }];
        await app.Add(Row(d, d.F1, "u-alice", key: "k1"));
        AzureAdFidoTokenUnassignmentRequest Request(string key, string claim = TestApp.AllPermissions) =>
            new(ServiceType.AdminConsole, "Admin", "admin-1", null) { IdentitySourceId = d.Azure.IdentitySourceId, AzureUserId = "u-alice", AzureTokenId = key, PermissionsClaimValue = claim };

        // ASNF alone does not allow unassigning, and neither the keys nor the row change.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.UnassignFidoTokenFromAdUser(Request("k1", "1/*~0/0/ASNF/*")));
        Assert.Equal(2, d.Tenant.Fido2Methods["u-alice"].Count);
        Assert.Single(Assignments(app));

        // The row is found by user and key id; a key registered outside has no row and only goes from the user.
        await service.UnassignFidoTokenFromAdUser(Request("k1"));
        await service.UnassignFidoTokenFromAdUser(Request("k2"));
        Assert.Empty(d.Tenant.Fido2Methods["u-alice"]);
        Assert.Empty(Assignments(app));
    }

    [Fact]
    public async Task FidoSyncNeedsAnAzureDirectoryAndTheCreateRightAndKeepsOtherTokenTypes()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var service = Service(app, []);
        // The directory holds an RFID row and a FIDO row whose key "gone" is not in the tenant.
        await app.Add(Row(d, d.Rfid, "u-alice", TokenProductType.RfidToken), Row(d, d.F1, "u-alice", key: "gone"));
        IdentitySourceFidoTokensSyncRequest Request(int directory, string claim = TestApp.AllPermissions) =>
            new(ServiceType.AdminConsole, "Admin", "admin-1", null) { IdentitySourceId = directory, PermissionsClaimValue = claim };

        // A local directory cannot sync.
        var local = await Assert.ThrowsAsync<ArgumentException>(() => service.SyncIdentitySourceFidoTokens(Request(d.Local.IdentitySourceId)));
        Assert.Equal("User Directory does not support sync", local.Message);
        // A read right alone is refused, and both rows stay.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.SyncIdentitySourceFidoTokens(Request(d.Azure.IdentitySourceId, "1/*~0/0/RD/*")));
        Assert.Equal(2, Assignments(app).Count);

        // CR on this directory's own IDS scope is enough to sync.
        await service.SyncIdentitySourceFidoTokens(Request(d.Azure.IdentitySourceId, $"1/IDS~{d.Azure.IdentitySourceId}/0/CR/IDS"));
        // The orphan FIDO row went; the RFID row is left, so sync touches only FIDO rows.
        Assert.Equal([TokenProductType.RfidToken], Assignments(app).Select(x => x.TokenProductType));
    }

    // ---------------------------------------------------------------- J43 Diamond tokens on Azure

    /// <summary>
    /// A QR code PNG, in Base64, of an authenticator's otpauth URI for the user.
    /// </summary>
    private static string QrCode(string upn, string base32Secret)
    {
        // The otpauth URI carries the user as its label and the given Base32 secret, encoded at
        // error-correction level Q.
        var data = new QRCodeGenerator().CreateQrCode($"otpauth://totp/Contoso:{upn}?secret={base32Secret}&issuer=Contoso", QRCodeGenerator.ECCLevel.Q);
        // Each module is drawn 10 pixels wide, and the PNG is handed over as Base64, as the QR
        // request expects.
        return Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(10));
    }

    [Fact]
    public async Task J43_DiamondTokensOnAzure()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var events = new List<ProgressEventArgs>();
        var service = Service(app, events);
        var upn = "alice@contoso.com";

        // Every step is counted against the licence.
        var burn = await Assert.ThrowsAsync<ArgumentException>(() => service.GetAzureDiamondSeedBurnRequest(
            new AzureAdGetAzureDiamondSeedBurnRequest(ServiceType.AdminConsole, "Admin", "admin-1", null)
            {
                IdentitySourceId = d.Azure.IdentitySourceId, Upn = upn, SerialNumber = "D1", ReaderName = "R", PermissionsClaimValue = TestApp.AllPermissions,
            }));
        // The QR route fails on the same licence refusal, even with a well-formed code.
        var qrBurn = await Assert.ThrowsAsync<ArgumentException>(() => service.GetAzureDiamondSeedBurnRequestUsingQrCode(
            new AzureAdGetAzureDiamondQrSeedBurnRequest(ServiceType.AdminConsole, "Admin", "admin-1", null)
            {
                IdentitySourceId = d.Azure.IdentitySourceId, Upn = upn, QrCode = QrCode(upn, "JBSWY3DPEHPK3PXP"), ReaderName = "R", PermissionsClaimValue = TestApp.AllPermissions,
            }));
        // The completion steps do not throw; each ends with a finished event marked as an error.
        await service.CompleteAzureDiamondTokenAssignment(new AzureAdDiamondTokenAssignmentRequest(ServiceType.AdminConsole, "Admin", "admin-1", null)
        {
            IdentitySourceId = d.Azure.IdentitySourceId, Upn = upn, SerialNumber = "D1", Seed = [7, 7, 7], PermissionsClaimValue = TestApp.AllPermissions,
        });
        await service.CompleteAzureDiamondTokenAssignmentQrVersion(new AzureAdDiamondTokenAssignmentQrVersionRequest(ServiceType.AdminConsole, "Admin", "admin-1", null)
        {
            IdentitySourceId = d.Azure.IdentitySourceId, Upn = upn, SerialNumber = "D1", Seed = [7, 7, 7], ExistingSoftwareTokenOathIds = [], PermissionsClaimValue = TestApp.AllPermissions,
        });
        // Both request steps threw the licence refusal.
        Assert.Equal([LicenceRefusal, LicenceRefusal], [burn.Message, qrBurn.Message]);
        // Each finished event carries the refusal prefixed with "Error: " and has its error flag
        // set.
        Assert.All(events.Where(x => x.Finished), x => Assert.Equal(("Error: " + LicenceRefusal, true), (x.Message, x.Error)));
        // Four calls give two finished events, because only the two completions report this way.
        Assert.Equal(2, events.Count(x => x.Finished));

        // Nothing was done: no software OATH method for the user, the seed kept, no assignment.
        Assert.False(d.Tenant.SoftwareOathMethods.TryGetValue("u-alice", out var methods) && methods.Count > 0);
        // The token's secret is still the seeded one, not the [7, 7, 7] the completions sent.
        Assert.Equal([1, 2, 3], app.Db().Set<OathOtpToken>().Single().Secret);
        Assert.Empty(Assignments(app));

        // An unknown directory, in the wording of each step.
        var unknown = await Assert.ThrowsAsync<ArgumentException>(() => service.GetAzureDiamondSeedBurnRequest(
            new AzureAdGetAzureDiamondSeedBurnRequest(ServiceType.AdminConsole, "Admin", "admin-1", null) { IdentitySourceId = 99, Upn = upn, SerialNumber = "D1" }));
        // The QR step uses its own wording for the missing directory, so the two messages differ
        // only in case.
        var unknownQr = await Assert.ThrowsAsync<ArgumentException>(() => service.GetAzureDiamondSeedBurnRequestUsingQrCode(
            new AzureAdGetAzureDiamondQrSeedBurnRequest(ServiceType.AdminConsole, "Admin", "admin-1", null) { IdentitySourceId = 99, Upn = upn }));
        Assert.Equal(["User Directory not found", "User directory not found"], [unknown.Message, unknownQr.Message]);
    }

    [Fact]
    public async Task DiamondStepsCheckTheLicenceBeforeTheDirectoryTypeTheUserAndTheQrCode()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var events = new List<ProgressEventArgs>();
        var service = Service(app, events);
        var local = d.Local.IdentitySourceId;

        // A local directory, a caller without rights and a QR code that is no image all meet the licence refusal first.
        var burn = await Assert.ThrowsAsync<ArgumentException>(() => service.GetAzureDiamondSeedBurnRequest(
            new AzureAdGetAzureDiamondSeedBurnRequest(ServiceType.AdminConsole, "Admin", "admin-1", null) { IdentitySourceId = local, Upn = "x", SerialNumber = "D1", PermissionsClaimValue = "" }));
        // A QR string that is no image is also met by the licence refusal.
        var qrBurn = await Assert.ThrowsAsync<ArgumentException>(() => service.GetAzureDiamondSeedBurnRequestUsingQrCode(
            new AzureAdGetAzureDiamondQrSeedBurnRequest(ServiceType.AdminConsole, "Admin", "admin-1", null) { IdentitySourceId = d.Azure.IdentitySourceId, Upn = "alice@contoso.com", QrCode = "not a png", PermissionsClaimValue = "" }));
        // Completion on the local directory reports the licence refusal as a finished error event.
        await service.CompleteAzureDiamondTokenAssignment(new AzureAdDiamondTokenAssignmentRequest(ServiceType.AdminConsole, "Admin", "admin-1", null) { IdentitySourceId = local, Upn = "x", SerialNumber = "D1" });
        // Completion on directory 99 reports the missing directory instead of the licence.
        await service.CompleteAzureDiamondTokenAssignmentQrVersion(new AzureAdDiamondTokenAssignmentQrVersionRequest(ServiceType.AdminConsole, "Admin", "admin-1", null) { IdentitySourceId = 99, Upn = "x", SerialNumber = "D1" });

        Assert.Equal([LicenceRefusal, LicenceRefusal], [burn.Message, qrBurn.Message]);
        // The two completions' finished events, in call order.
        Assert.Equal([("Error: " + LicenceRefusal, true), ("Error: User Directory not found", true)], events.Where(x => x.Finished).Select(x => (x.Message, x.Error)));
    }

    // ---------------------------------------------------------------- J44 RFID and device fingerprint assignment

    private static RfidTokenRegistrationRequest RfidRegistration(Data d, string serial, string claim) =>
        new(ServiceType.AdminConsole, "Admin")
        {
            IdentitySourceId = d.Azure.IdentitySourceId, Upn = "alice@contoso.com", SerialNumber = serial, TokenProductId = d.RfidProduct.TokenProductId,
            TokenStoreId = d.Root.TokenStoreId, Uid = Convert.ToBase64String([1, 2]), Pin = "4321", PermissionsClaimValue = claim,
        };

    [Fact]
    public async Task J44_RfidAndDeviceFingerprintAssignment()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var service = Service(app, []);
        var azure = d.Azure.IdentitySourceId;

        // With the permission check: registration imports the token, which is counted against the
        // licence; without the right on the user it is refused before.
        var refused = await Assert.ThrowsAsync<ArgumentException>(() => service.RegisterRfidToken(RfidRegistration(d, "R9", TestApp.AllPermissions)));
        Assert.Equal("Your organisation does not have enough licenses to import the requested amount of tokens", refused.Message);
        // A read-only claim is refused on the user before anything is imported.
        var denied = await Assert.ThrowsAsync<AuthorizationException>(() => service.RegisterRfidToken(RfidRegistration(d, "R9", "1/*~0/0/RD/*")));
        Assert.Equal("You are not authorized to assign Tokens to this user", denied.Message);

        // Without it: register new tokens into the default store, and assign existing ones.
        var newRfid = await service.RegisterRfidTokenNoPermissionsCheck(1, azure, "u-alice", d.RfidProduct.TokenProductId, "R2", Convert.ToBase64String([8, 9]), "1111", true);
        // Assigns the seeded R1 by serial to the second user, with no PIN and Activated false.
        var oldRfid = await service.AssignRfidTokenNoPermissionsCheck(1, azure, "u-bob", "R1", null, false);
        // On the local directory the user is addressed by the id "7", and the device fingerprint
        // secret is given as bytes.
        var newDfp = await service.RegisterDeviceFingerprintTokenNoPermissionsCheck(1, d.Local.IdentitySourceId, "7", "P2", [3, 4], "2222", true);
        // Assigns the seeded P1 by serial with PIN 3333.
        var oldDfp = await service.AssignDeviceFingerprintTokenNoPermissionsCheck(1, azure, "u-bob", "P1", "3333", true);

        // Keyed by serial; every serial used here is distinct.
        var tokens = app.Db().Set<Token>().ToDictionary(x => x.SerialNumber);
        // The UID is stored decoded from Base64 as the bytes 8 and 9.
        Assert.Equal([8, 9], ((RfidToken)tokens["R2"]).Uid);
        Assert.Equal([3, 4], ((DeviceFingerprintToken)tokens["P2"]).Secret);
        // Newly registered tokens go into the default store with the default condition Ok.
        Assert.All(new[] { tokens["R2"], tokens["P2"] }, x => Assert.Equal((d.Root.TokenStoreId, d.Ok.TokenConditionId), (x.TokenStoreId, x.TokenConditionId)));
        Assert.Equal([
                (tokens["R2"].TokenId, azure, "u-alice", TokenProductType.RfidToken, "1111", true),
                (d.Rfid.TokenId, azure, "u-bob", TokenProductType.RfidToken, null, false),
                (tokens["P2"].TokenId, d.Local.IdentitySourceId, "7", TokenProductType.DeviceFingerprintToken, "2222", true),
                (d.Dfp.TokenId, azure, "u-bob", TokenProductType.DeviceFingerprintToken, "3333", true),
            ],
            Assignments(app).Select(x => (x.TokenId, x.IdentitySourceId, x.IdentitySourceUserUuid, x.TokenProductType, x.Pin, x.Activated)));
        // The returned assignments are the saved rows, in call order.
        Assert.Equal([newRfid.TokenAssignmentId, oldRfid.TokenAssignmentId, newDfp.TokenAssignmentId, oldDfp.TokenAssignmentId], Assignments(app).Select(x => x.TokenAssignmentId));

        // An unknown serial, and a serial of another token type.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AssignRfidTokenNoPermissionsCheck(1, azure, "u-bob", "R404", null, true));
        // R1 is an RFID token, so it is not found as a device fingerprint token.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AssignDeviceFingerprintTokenNoPermissionsCheck(1, azure, "u-bob", "R1", null, true));
    }

    [Fact]
    public async Task RfidRegistrationRefusesUnknownDirectoryUserAndKnownSerialBeforeImporting()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var service = Service(app, []);
        // A user of organisation 1, used here with the local directory.
        var localUser = await app.Add(new User("Lee", "Local", "lee@org", null, 1, false, false, false, "lee"));

        var directory = RfidRegistration(d, "R9", TestApp.AllPermissions);
        directory.IdentitySourceId = 99;
        var user = RfidRegistration(d, "R9", TestApp.AllPermissions);
        user.Upn = "nobody@contoso.com";
        // This claim is scoped to the local directory's own id.
        var local = RfidRegistration(d, "R9", $"1/IDS~{d.Local.IdentitySourceId}/0/*/*");
        (local.IdentitySourceId, local.UserId) = (d.Local.IdentitySourceId, localUser.UserId);

        var refusals = new List<string>();
        // Each request differs from a passing one in one respect: an unknown directory, an unknown
        // user, a serial already in stock, or a local user outside the claim's scope.
        foreach (var request in new[] { directory, user, RfidRegistration(d, "R1", TestApp.AllPermissions), local })
        {
            // ThrowsAnyAsync is used because the refusals are of different exception types.
            refusals.Add((await Assert.ThrowsAnyAsync<Exception>(() => service.RegisterRfidToken(request))).Message);
        }

        Assert.Equal([
            "Identity source does not exist",
            "User not found in Azure",
            "This token has already been added to the token inventory. Please assign the token to the user",
            // A local user is only within the local directory's scope, IDS -1 or 0, not its id.
            "You are not authorized to assign Tokens to this user",
        ], refusals);
        // None of the requests imported R9; only the seeded RFID token exists.
        Assert.Equal(["R1"], app.Db().Set<RfidToken>().Select(x => x.SerialNumber));
        Assert.Empty(Assignments(app));
    }

    // ---------------------------------------------------------------- J45 Ralmefen tokens

    private static RalmefenTokenAssignmentRequest RalmefenAssignment(Data d, string userId, int? tokenId = null, string? serial = null, string? pin = null,
        string claim = TestApp.AllPermissions) =>
        new(ServiceType.AdminConsole, "Admin")
        {
            OrgId = 1, IdentitySourceId = d.Azure.IdentitySourceId, UserId = userId, TokenId = tokenId, SerialNumber = serial!, Pin = pin!, PermissionsClaimValue = claim,
        };

    [Fact]
    public async Task J45_RalmefenTokens()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var events = new List<ProgressEventArgs>();
        var service = Service(app, events);

        // Assign an RFID token by id with its PIN mailed, and a device fingerprint token by serial.
        var rfid = RalmefenAssignment(d, "u-alice", tokenId: d.Rfid.TokenId, pin: "2468");
        (rfid.EmailPin, rfid.Email, rfid.EmailName, rfid.PinChangeAtNextLogin) = (true, "alice@contoso.com", "Alice Smith", true);
        // Assigns the RFID token by its id, with PIN 2468 mailed to the user and a change asked at
        // next login.
        await service.AssignRalmefenToken(rfid);
        // Assigns the device fingerprint token by serial, with no PIN.
        await service.AssignRalmefenToken(RalmefenAssignment(d, "u-bob", serial: "P1"));

        // PinSetDate is set only on the row that was given a PIN.
        Assert.Equal([
                (d.Rfid.TokenId, "u-alice", TokenProductType.RfidToken, "2468", true, true),
                (d.Dfp.TokenId, "u-bob", TokenProductType.DeviceFingerprintToken, null, false, false),
            ],
            Assignments(app).Select(x => (x.TokenId, x.IdentitySourceUserUuid, x.TokenProductType, x.Pin, x.PinSetDate != null, x.PinChangeAtNextLogin)));
        // A single mail, under key 1, carries the RFID PIN.
        var mail = app.Stub<EmailService>().SentMessages[1].Single();
        Assert.Equal("SafeID Token Service - RFID Pin", mail.Subject);
        // The greeting uses the first name from EmailName.
        Assert.Contains("Dear Alice,", mail.Content);
        Assert.Contains("Pin: 2468", mail.Content);
        // Each assignment ends with a finished success event naming the serial and the UPN. The
        // second UPN is found from the tenant's user id.
        Assert.Equal(["Token R1 has been successfully assigned to user alice@contoso.com", "Token P1 has been successfully assigned to user bob@contoso.com"],
            events.Where(x => x.Finished).Select(x => x.Message));
        // With logging on, each assignment writes an ActivityLog entry.
        Assert.Equal(["Token R1 assigned to user alice@contoso.com", "Token P1 assigned to user bob@contoso.com"],
            app.Db().Set<ActivityLog>().OrderBy(x => x.ActivityLogId).Select(x => x.ActivityDescription));

        // Unassignment is counted against the licence: refused, and the row stays.
        var row = Assignments(app)[0];
        // Cleared so only the unassignment events are checked below.
        events.Clear();
        // Unassigning by id is refused on the licence and reported as an event.
        await service.UnassignRalmefenToken(new RalmefenTokenUnassignmentRequest(ServiceType.AdminConsole, "Admin", "admin-1")
        {
            OrgId = 1, TokenAssignmentId = row.TokenAssignmentId, PermissionsClaimValue = TestApp.AllPermissions,
        });
        // A request with no TokenAssignmentId is refused for the missing id.
        await service.UnassignRalmefenToken(new RalmefenTokenUnassignmentRequest(ServiceType.AdminConsole, "Admin", "admin-1") { OrgId = 1, PermissionsClaimValue = TestApp.AllPermissions });
        Assert.Equal(["Error: " + LicenceRefusal, "Error: Token assignment or token assignment id not provided in request"],
            events.Where(x => x.Finished).Select(x => x.Message));
        // Both rows remain.
        Assert.Equal(2, Assignments(app).Count);
    }

    [Fact]
    public async Task RalmefenAssignmentRefusalsAreReportedAndLoggedWithoutStoring()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var events = new List<ProgressEventArgs>();
        var service = Service(app, events);
        // P1 already has a row, so a request for it meets the one-user-per-token rule.
        await app.Add(Row(d, d.Dfp, "u-bob", TokenProductType.DeviceFingerprintToken));
        // On the local directory, the user id "lee" cannot be parsed as a number.
        var local = RalmefenAssignment(d, "lee", serial: "R1", pin: "1");
        local.IdentitySourceId = d.Local.IdentitySourceId;

        foreach (var request in new[]
                 {
                     RalmefenAssignment(d, "u-nobody", serial: "R1", pin: "1"),
                     RalmefenAssignment(d, "u-alice", serial: "R1", pin: "1", claim: "1/*~0/0/ASN/TOK"),
                     RalmefenAssignment(d, "u-alice", serial: "R404", pin: "1"),
                     RalmefenAssignment(d, "u-alice", serial: "F3", pin: "1"),
                     RalmefenAssignment(d, "u-alice", serial: "P1"),
                     RalmefenAssignment(d, "u-alice", serial: "R1", pin: " "),
                     local,
                 })
        {
            // Each refusal is reported through events; none of these calls throws.
            await service.AssignRalmefenToken(request);
        }

        Assert.Equal([
            "Error: User not found",
            "Error: You are not authorized to assign Tokens to this user",
            "Error: Token not found",
            "Error: This token cannot be assigned as its current condition is set to Lost",
            // One user per token in this directory.
            "Error: Token already assigned!",
            // The RFID policy asks for a PIN.
            "Error: PIN provided does not comply with policy. PIN cannot be empty!",
            "Error: The input string 'lee' was not in a correct format.",
        ], events.Where(x => x.Finished).Select(x => x.Message));
        // Every one of the seven finished events has its error flag set.
        Assert.All(events.Where(x => x.Finished), x => Assert.True(x.Error));
        // Only the row added up front remains.
        Assert.Single(Assignments(app));
        var logs = app.Db().Set<ActivityLog>().OrderBy(x => x.ActivityLogId).ToList();
        // One log per refusal, in the same order as the messages. The unknown user, the unknown
        // token and the blank PIN give BadArgument; the missing right and the taken token give
        // UnauthorizedOperation; the Lost condition and the format error give UnknownErrorType.
        Assert.Equal([ErrorType.BadArgument, ErrorType.UnauthorizedOperation, ErrorType.BadArgument, ErrorType.UnknownErrorType, ErrorType.UnauthorizedOperation, ErrorType.BadArgument, ErrorType.UnknownErrorType],
            logs.Select(x => x.ErrorId));
        // Where the user is not found, the log names the token UNKNOWN and the user by the id
        // sent. The PIN refusal names the serial and the user's UPN.
        Assert.Equal(["Token UNKNOWN was not assigned to user u-nobody. User not found", "Token R1 was not assigned to user alice@contoso.com. PIN provided does not comply with policy. PIN cannot be empty!"],
            [logs[0].ActivityDescription, logs[5].ActivityDescription]);
    }
}
