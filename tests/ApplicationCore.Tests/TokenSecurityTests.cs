/*
 * Drives the asset, OATH OTP verification, SafeID, token activation and token authorisation
 * services as resolved from a TestApp, seeding its database, memory cache and recorded mail and
 * SafeID cloud data, then reading results back. Helpers build what each scenario needs: OATH
 * tokens over one shared seed, assignments to a local user, RFID tokens and cached sessions.
 * Stored rows are re-read through app.Db() rather than taken from the objects the tests hold. TOTP
 * codes are computed here with OtpNet from the same seed and parameters as the token product, so
 * service checks can be compared against known step offsets. Each test builds its own TestApp and
 * disposes it at the end.
 */
using System.Drawing;
using ApplicationCore.Entities;
using ApplicationCore.Entities.Email;
using ApplicationCore.Enums;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using Microsoft.Extensions.Caching.Memory;
using OtpNet;
using Xunit;

namespace ApplicationCore.Tests;

/// <summary>
/// J07 token asset numbers, J21 OTP verification, J23 SafeID app, J25 token activation and J26
/// token authorisation codes, through the program's own wiring.
/// </summary>
public class TokenSecurityTests
{
    /// <summary>
    /// Claim the tests pass where they expect a refusal: asset-number updates, activation-code
    /// creation and activation-policy updates all fail with it, while TestApp.AllPermissions
    /// succeeds.
    /// </summary>
    private const string NoTokenRights = "1/TKS~0/0/RD/TOK";

    /// <summary>
    /// Secret shared by every OATH token AddTokens creates. Otp computes codes from the same bytes,
    /// so its codes are the ones the verification service should accept for these tokens.
    /// </summary>
    private static readonly byte[] Seed = "12345678901234567890"u8.ToArray();

    /// <summary>
    /// A TOTP product (SHA1, 6 digits, 30 s), a token store and a condition of organisation 1, and
    /// one OATH token for each serial number given.
    /// </summary>
    private static async Task<(OathOtpTokenProduct Product, List<OathOtpToken> Tokens)> AddTokens(TestApp app, params string[] serials)
    {
        // The algorithm, hash, digit count and interval match the Totp that Otp builds; changing
        // any of them breaks that match. The manufacturer, product and model codes are the ones
        // BulkRow sends, so bulk rows can find this product.
        var product = await app.Add(new OathOtpTokenProduct
        {
            DisplayName = "TOTP", ManufacturerCode = "RAL", ProductCode = "OTP", ModelCode = "C200",
            Algorithm = "TOTP", HmacHash = "SHA1", OtpDigits = 6, TimeInterval = 30
        });
        var store = await app.Add(new TokenStore { OrgId = 1, DefaultStore = true });
        var condition = await app.Add(new TokenCondition { Name = "Good", CanBeAssigned = true, DefaultCondition = true });
        // Every token gets the same product, store, condition and Seed and differs only by serial
        // number. The list keeps the order of the serials given, which tests rely on when they
        // index tokens[0], tokens[1] and so on.
        var tokens = serials.Select(s => new OathOtpToken(product.TokenProductId, store.TokenStoreId, s, Seed, 0, 1, false,
            condition.TokenConditionId, null)).ToList();
        // Tokens are added one at a time, so each has its TokenId before the list is returned;
        // callers use those ids in requests and lookups.
        foreach (var token in tokens)
        {
            await app.Add(token);
        }

        return (product, tokens);
    }

    /// <summary>
    /// Defaults to the all-permissions claim; passing NoTokenRights gives the authorisation
    /// refusal.
    /// </summary>
    private static TokenAssetNumberUpdateRequest AssetRequest(int tokenId, string assetNumber, string claim = TestApp.AllPermissions) =>
        new(ServiceType.AdminConsole, "admin", "1") { TokenId = tokenId, AssetNumber = assetNumber, PermissionsClaimValue = claim };

    /// <summary>
    /// Manufacturer, product and model codes default to those of the AddTokens product, so a row
    /// finds its product unless productCode is changed, as with "NOPE" in the bulk test.
    /// </summary>
    private static BulkTokenRequest BulkRow(string serial, string assetNumber, string productCode = "OTP") =>
        new() { SerialNumber = serial, AssetNumber = assetNumber, ManufacturerCode = "RAL", ProductCode = productCode, ModelCode = "C200" };

    /// <summary>
    /// Runs a bulk asset-number update for organisation 1 and returns the final report. The service
    /// hands that report out only through its progress event, not through the awaited call.
    /// </summary>
    private static async Task<TokenAssetNumberBulkUpdateResult> Bulk(TestApp app, params BulkTokenRequest[] rows)
    {
        var service = app.Get<IAssetService>();
        TokenAssetNumberBulkUpdateResult report = null;
        // Progress events that are not Finished leave report as it was. Only a Finished event
        // supplies it, cast to the bulk result type; if none fires, the method returns null.
        service.OnTaskProgress += (_, e) => report = e.Finished ? (TokenAssetNumberBulkUpdateResult)e.TaskReport : report;
        var request = new BulkTokenAssetNumberUpdateRequest(ServiceType.AdminConsole, "admin")
        {
            OrgId = 1, PermissionsClaimValue = TestApp.AllPermissions, TokenAssetNumberUpdateRequests = rows.ToList()
        };
        await service.BulkTokenAssetNumberUpdate(request);
        // Returns whatever the last Finished event had set by the time the awaited update
        // completed.
        return report;
    }

    /// <summary>
    /// Re-reads the stored row rather than the token object the test holds, so assertions see what
    /// the service saved; null means no asset number is set.
    /// </summary>
    private static string AssetNumberOf(TestApp app, int tokenId) =>
        app.Db().Set<Token>().Single(x => x.TokenId == tokenId).AssetNumber;

    /// <summary>
    /// Sets one token directly and two by bulk rows keyed on serial number, so both update paths
    /// are checked against the same tokens.
    /// </summary>
    [Fact]
    public async Task J07_TokenAssetNumbers()
    {
        using var app = new TestApp();
        var (_, tokens) = await AddTokens(app, "S1", "S2", "S3");
        var service = app.Get<IAssetService>();

        var one = await service.UpdateTokenAssetNumber(AssetRequest(tokens[0].TokenId, "A-1"));
        var report = await Bulk(app, BulkRow("S2", "A-2"), BulkRow("S3", "A-3"));

        Assert.True(one.Success);
        Assert.Equal(["A-1", "A-2", "A-3"], tokens.Select(x => AssetNumberOf(app, x.TokenId)));
        // Two rows processed, both updated, none failed.
        Assert.Equal((2, 2, 0), (report.TotalProcessed, report.TotalUpdated, report.TotalErrors));

        // Id 999 matches no token added here, so the single update reports failure with a message
        // instead of throwing.
        var unknown = await service.UpdateTokenAssetNumber(AssetRequest(999, "A-9"));
        Assert.Equal((false, "Token not found"), (unknown.Success, unknown.ErrorMessage));
    }

    /// <summary>
    /// Covers uniqueness within organisation 1, re-saving a token's own number, the permission
    /// refusal and clearing with a blank value.
    /// </summary>
    [Fact]
    public async Task AssetNumberIsUniqueInTheOrganisationAndBlankClearsIt()
    {
        using var app = new TestApp();
        var (_, tokens) = await AddTokens(app, "S1", "S2");
        var service = app.Get<IAssetService>();
        await service.UpdateTokenAssetNumber(AssetRequest(tokens[0].TokenId, "A-1"));

        // A second token in the same organisation may not take A-1; the message names the serial
        // number that already holds it.
        var taken = await service.UpdateTokenAssetNumber(AssetRequest(tokens[1].TokenId, "A-1"));
        // Saving A-1 again to the token that already has it succeeds, so the uniqueness check
        // leaves out the token being updated.
        var resaved = await service.UpdateTokenAssetNumber(AssetRequest(tokens[0].TokenId, "A-1"));
        // Refused by the claim. The null check below confirms that neither this call nor the clash
        // above wrote an asset number to tokens[1].
        var refused = await service.UpdateTokenAssetNumber(AssetRequest(tokens[1].TokenId, "A-2", NoTokenRights));

        Assert.False(taken.Success);
        Assert.Contains("serial number S1 is already assigned asset number A-1", taken.ErrorMessage);
        Assert.True(resaved.Success);
        Assert.Equal("You are not authorized to update this token", refused.ErrorMessage);
        Assert.Null(AssetNumberOf(app, tokens[1].TokenId));

        // A whitespace-only asset number counts as blank: the stored value is cleared to null, not
        // set to the space.
        Assert.True((await service.UpdateTokenAssetNumber(AssetRequest(tokens[0].TokenId, " "))).Success);
        Assert.Null(AssetNumberOf(app, tokens[0].TokenId));
    }

    [Fact]
    public async Task BulkAssetNumbersRejectDuplicatesUnknownProductsAndTokensAndTakenNumbers()
    {
        using var app = new TestApp();
        var (_, tokens) = await AddTokens(app, "S1", "S2", "S3", "S4");
        // S4 takes TAKEN beforehand, so a bulk row can collide with a number held by a token
        // outside the rows.
        await app.Get<IAssetService>().UpdateTokenAssetNumber(AssetRequest(tokens[3].TokenId, "TAKEN"));

        // Six rows in order: S1 and S2 share DUP, S3 names an unknown product code, S9 is no
        // token, S3 asks for S4's number, and only the last row, S3 to B-3, is valid.
        var report = await Bulk(app, BulkRow("S1", "DUP"), BulkRow("S2", "DUP"), BulkRow("S3", "B-4", "NOPE"),
            BulkRow("S9", "B-9"), BulkRow("S3", "TAKEN"), BulkRow("S3", "B-3"));

        // Only the last row updates: 6 processed, 1 updated, 5 errors. Both DUP rows fail, so a
        // number repeated within the rows is refused for every row that uses it, not only for the
        // second.
        Assert.Equal((6, 1, 5), (report.TotalProcessed, report.TotalUpdated, report.TotalErrors));
        Assert.Equal(["Duplicate asset number DUP", "Duplicate asset number DUP"],
            report.TokenAssetNumberUpdateResults.Take(2).Select(x => x.ErrorMessage));
        Assert.StartsWith("Product not found for token S3", report.TokenAssetNumberUpdateResults[2].ErrorMessage);
        Assert.Equal("Token S9 not found", report.TokenAssetNumberUpdateResults[3].ErrorMessage);
        Assert.Contains("serial number S4 is already assigned asset number TAKEN", report.TokenAssetNumberUpdateResults[4].ErrorMessage);
        // S1 and S2 stay unset because of the duplicate, and S3 ends with B-3 even though two
        // earlier rows for it failed.
        Assert.Equal([null, null, "B-3"], tokens.Take(3).Select(x => AssetNumberOf(app, x.TokenId)));
    }

    // ---------------------------------------------------------------- J21

    /// <summary>
    /// The OTP of the token's seed at the given step offset from now. Waits out the last two seconds
    /// of a time step, so that a test's codes and the service's check fall in the same step.
    /// </summary>
    private static string Otp(int stepOffset)
    {
        // Seconds left in the current 30 s step: the Unix milliseconds modulo 30000, divided by
        // 1000, taken from 30. At 28.5 s into a step 1.5 s remain, under 2, so it sleeps 2 s and
        // the code comes from the next step.
        if (30 - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() % 30000 / 1000.0 < 2)
        {
            Thread.Sleep(2000);
        }

        // Same step length, hash and digit count as the product. Shifting the time by stepOffset ×
        // 30 seconds gives the code that many steps ahead of now, or behind it if negative, as a
        // drifting token would show.
        return new Totp(Seed, 30, OtpHashMode.Sha1, 6).ComputeTotp(DateTime.UtcNow.AddSeconds(stepOffset * 30));
    }

    /// <summary>
    /// TimeSkewOrCounter as stored, re-read from the database. The tests compare it with step
    /// offsets, for example 5 after resyncing on a code five steps ahead.
    /// </summary>
    private static int StoredSkew(TestApp app, int tokenId) =>
        app.Db().Set<OathOtpToken>().Single(x => x.TokenId == tokenId).TimeSkewOrCounter;

    /// <summary>
    /// Plain verification, a rejected code, single-code resync and two-code resync, each run
    /// against the same token in turn.
    /// </summary>
    [Fact]
    public async Task J21_OtpVerification()
    {
        using var app = new TestApp();
        var (product, tokens) = await AddTokens(app, "S1");
        var token = tokens[0];
        var service = app.Get<IOathTokenOtpVerificationService>();

        // Otp(0) is the current step, so the check succeeds with an offset of 0.
        var right = await service.VerifyOtp(token, product, Otp(0));
        // Picks a code sure to differ from the current one: "000000", or "000001" when the current
        // code is "000000".
        var wrong = await service.VerifyOtp(token, product, Otp(0) == "000000" ? "000001" : "000000");
        // Five steps ahead is accepted by resync; the service returns 5 × 30 = 150 seconds and
        // stores 5 as the skew.
        var resync = await service.VerifyOtpAndResyncToken(token, product, Otp(5));
        var afterResync = StoredSkew(app, token.TokenId);
        // Consecutive codes at steps -8 and -7. The later step is used, so the result is -7 × 30 =
        // -210 and -7 is stored, replacing the 5 set just before.
        var twoOtps = await service.VerifyTwoOtpsAndResyncToken(token, product, Otp(-8), Otp(-7));

        // ToPair turns each result into a value tuple so it can equal the literal expected pair; a
        // wrong code gives no offset.
        Assert.Equal((true, 0), ToPair(right));
        Assert.Equal((false, null), ToPair(wrong));
        Assert.Equal((true, 150), ToPair(resync));
        Assert.Equal(5, afterResync);
        Assert.Equal((true, -210), ToPair(twoOtps));
        Assert.Equal(-7, StoredSkew(app, token.TokenId));
    }

    [Fact]
    public async Task OtpWindowFollowsTheStoredDrift()
    {
        using var app = new TestApp();
        var (product, tokens) = await AddTokens(app, "S1");
        var token = tokens[0];
        var service = app.Get<IOathTokenOtpVerificationService>();

        // Two steps either side of the drift: +3 is outside while the drift is 0.
        Assert.False((await service.VerifyOtp(token, product, Otp(3))).Item1);
        // +2 lies inside the window around drift 0. It returns 2 × 30 = 60 seconds and stores 2 as
        // the new drift.
        Assert.Equal((true, 60), ToPair(await service.VerifyOtp(token, product, Otp(2))));
        Assert.Equal(2, StoredSkew(app, token.TokenId));

        // With the drift of 2 stored, +4 is inside and is stored as the new drift.
        Assert.Equal((true, 120), ToPair(await service.VerifyOtp(token, product, Otp(4))));
        // Against the stored drift of 2, step +4 returned 4 × 30 = 120 seconds.
        Assert.Equal(4, StoredSkew(app, token.TokenId));
    }

    [Fact]
    public async Task ResyncRefusesCodesOutsideItsWindowOrNotConsecutive()
    {
        using var app = new TestApp();
        var (product, tokens) = await AddTokens(app, "S1");
        var token = tokens[0];
        var service = app.Get<IOathTokenOtpVerificationService>();

        // A code 36 steps (1080 seconds) ahead falls outside what single-code resync accepts.
        Assert.False((await service.VerifyOtpAndResyncToken(token, product, Otp(36))).Item1);
        // Steps 3 and 5 are not adjacent, and 3 with 3 is one step given twice; both pairs are
        // refused.
        Assert.False((await service.VerifyTwoOtpsAndResyncToken(token, product, Otp(3), Otp(5))).Item1);
        Assert.False((await service.VerifyTwoOtpsAndResyncToken(token, product, Otp(3), Otp(3))).Item1);
        // None of the three refusals moved the stored skew from 0.
        Assert.Equal(0, StoredSkew(app, token.TokenId));

        // The two codes may come in either order; the later step is stored.
        Assert.True((await service.VerifyTwoOtpsAndResyncToken(token, product, Otp(4), Otp(3))).Item1);
        Assert.Equal(4, StoredSkew(app, token.TokenId));

        // Changed only on the in-memory product passed to the service. For this hash VerifyOtp
        // throws ArgumentException rather than returning false.
        product.HmacHash = "MD5";
        await Assert.ThrowsAsync<ArgumentException>(() => service.VerifyOtp(token, product, Otp(0)));
    }

    // ---------------------------------------------------------------- J23

    private const string SeedBase32 = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";

    private const string AliceUrl =
        "otpauth://totp/Acme:alice%40acme.example?secret=" + SeedBase32 + "&issuer=Acme&algorithm=SHA1&digits=6&period=30";

    private static readonly EmailAddress Alice = new() { Address = "alice@acme.example", Name = "Alice Smith" };

    /// <summary>
    /// The organisation id goes to the constructor and is also set in the initializer, so the
    /// entity carries the id requested. Only safeIdQrCode and safeIdAppService vary between tests.
    /// </summary>
    private static Organisation NewOrganisation(bool safeIdQrCode = true, bool safeIdAppService = false, int orgId = 1) =>
        new("Acme", orgId, false, false, "https://acme.example/icon.png", "https://acme.example/logo.png", safeIdQrCode,
            safeIdAppService, null, null, "acme", true) { OrgId = orgId };

    /// <summary>
    /// With QREncrypted true, generated QR passwords take QRPassLength, so they are 12 characters
    /// long, as the encrypted tests check.
    /// </summary>
    private static OtpTokenPolicy Policy(bool encrypted) =>
        new(1, "OTP", "OTP policy", PolicyStatus.Enabled) { QREncrypted = encrypted, QRPassLength = 12, QRPassComplexity = "222232" };

    /// <summary>
    /// An organisation registered with the SafeID app cloud stand-in, with the app service on.
    /// </summary>
    private static Organisation RegisteredOrganisation(TestApp app)
    {
        // Not saved to the database. Only the cloud service learns its uuid, name, logo and icon,
        // which is enough for calls that take the organisation object itself.
        var organisation = NewOrganisation(safeIdAppService: true);
        organisation.OrganisationUuid = Guid.NewGuid();
        app.Stub<Stubs.SafeIdAppCloudService>().Organisations.Add(organisation.OrganisationUuid.Value, ("Acme", "logo", "icon"));
        return organisation;
    }

    private static string DecodeQr(byte[] png)
    {
        // Loads the PNG bytes into a Bitmap, disposed after decoding, and reads the QR text with
        // ZXing.
        using var bitmap = new Bitmap(new MemoryStream(png));
        return new ZXing.CoreCompat.System.Drawing.BarcodeReader().Decode(bitmap).Text;
    }

    /// <summary>
    /// Messages recorded for the organisation, or an empty list when none were sent, so counts and
    /// Empty checks work before any mail goes out.
    /// </summary>
    private static List<EmailMessage> Mail(TestApp app, int orgId = 1) =>
        app.Stub<Stubs.EmailService>().SentMessages.GetValueOrDefault(orgId) ?? [];

    [Fact]
    public async Task J23_SafeIdApp()
    {
        using var app = new TestApp();
        var (product, tokens) = await AddTokens(app, "S1", "S2");
        // Walks through QR image and mail, STS registration, a single push and removal, then bulk
        // install and removal, all against one cloud instance.
        var service = app.Get<ISafeIdService>();
        var cloud = app.Stub<Stubs.SafeIdAppCloudService>();

        // QR image, and the QR code by mail.
        var image = service.GetQrCodeImageBase64String(tokens[0], product, NewOrganisation(), "alice@acme.example", Policy(false), "u-1");
        // Unencrypted policy: the image holds the plain key URI and no password. SendQrCode mails
        // the same QR as an inline "qrcode" image attachment and also puts the URI in the body.
        await service.SendQrCode(tokens[0], product, NewOrganisation(), Alice, Policy(false), "alice@acme.example", "u-1");
        Assert.Equal(AliceUrl, DecodeQr(Convert.FromBase64String(image.QrCodeImageBase64String)));
        Assert.Null(image.Password);
        var mail = Assert.Single(Mail(app));
        Assert.Equal(("SafeID Token QR Code", "alice@acme.example"), (mail.Subject, mail.ToAddresses.Single().Address));
        Assert.Contains(AliceUrl, mail.Content);
        Assert.Equal(AliceUrl, DecodeQr(mail.EmailImageAttachments["qrcode"].ImageBinaryData));

        // Registering the STS.
        var organisation = await app.Add(NewOrganisation());
        // The organisation was saved first so RegisterStsWithSas can find it by id; REG-1 becomes
        // a code the cloud accepts.
        cloud.RegistrationCodes.Add("REG-1");
        await service.RegisterStsWithSas(organisation.OrgId, "REG-1");
        // Re-read from the database: registration both enables the app service and stores a uuid,
        // under which the cloud now holds the organisation's name.
        var registered = app.Db().Set<Organisation>().Single(x => x.OrgId == organisation.OrgId);
        Assert.True(registered.SafeIdAppServiceEnabled);
        Assert.Equal("Acme", cloud.Organisations[registered.OrganisationUuid!.Value].Name);

        // A token pushed to the app and removed again.
        await service.PushTokenToSafeIdAppService(tokens[0], product, registered, Alice, Policy(false), "alice", "u-1", "alice@acme.example");
        // The push installs the token under an ownership id built from the organisation uuid, user
        // uuid and token id; the test derives the same id to look it up.
        var ownershipId = SafeIdToken.getTokenOwnershipId(registered.OrganisationUuid.Value, "u-1", tokens[0].TokenId);
        var installed = cloud.InstalledTokens[ownershipId];
        var appToken = System.Text.Json.JsonSerializer.Deserialize<SafeIdAppToken>(installed.TokenJson);
        // The installed entry carries the identity given as the push's last argument, plus serial
        // S1, a plain secret equal to SeedBase32 under the unencrypted policy, and the 30 s
        // period.
        Assert.Equal(("alice@acme.example", "S1", SeedBase32, 30), (installed.Identity, appToken.SerialNumber, appToken.Secret, appToken.Period));
        await service.RemoveTokenFromAllAppsInSafeIdAppService(registered, "u-1", tokens[0].TokenId);
        Assert.Empty(cloud.InstalledTokens);
        // Removal deletes the installed entry and records one removal under the same ownership id.
        Assert.Equal(ownershipId, Assert.Single(cloud.RemovedTokens).TokenOwnershipId);

        // Bulk install of two tokens, bulk removal of them and of one that was never installed.
        var install = new SafeIdServiceBulkInstallActionRequest(registered, product, Policy(false));
        install.InstallRequests.Add(new() { RequestId = "r1", OathOtpToken = tokens[0], EmailAddress = Alice, UserUuid = "u-1", AccountName = "alice" });
        install.InstallRequests.Add(new() { RequestId = "r2", OathOtpToken = tokens[1], EmailAddress = Alice, UserUuid = "u-2", AccountName = "bob" });
        var installResults = await service.BulkSafeIdAppTokenInstall(install);
        // Results come back in request order, r1 then r2; installed serials are sorted before
        // comparing, so dictionary order plays no part.
        Assert.Equal(["r1", "r2"], installResults.Select(x => x.RequestId));
        Assert.Equal(["S1", "S2"], cloud.InstalledTokens.Values
            .Select(x => System.Text.Json.JsonSerializer.Deserialize<SafeIdAppToken>(x.TokenJson).SerialNumber).Order());

        var removal = new SafeIdServiceBulkRemovalActionRequest(registered);
        removal.RemovalRequests.Add(new() { RequestId = "r1", UserUUID = "u-1", TokenId = tokens[0].TokenId });
        removal.RemovalRequests.Add(new() { RequestId = "r2", UserUUID = "u-2", TokenId = tokens[1].TokenId });
        // r3 asks to remove tokens[1] for u-3, who never had it installed.
        removal.RemovalRequests.Add(new() { RequestId = "r3", UserUUID = "u-3", TokenId = tokens[1].TokenId });
        var removalResults = await service.BulkSafeIdAppTokenRemoval(removal);
        Assert.Empty(cloud.InstalledTokens);
        // Results keep request order. The two real removals carry no error, and r3 gets an error
        // message instead of making the whole call throw.
        Assert.Equal([null, null], removalResults.Take(2).Select(x => x.ErrorMessage));
        Assert.Equal("r3", removalResults[2].RequestId);
        Assert.NotNull(removalResults[2].ErrorMessage);

        // The mistake: an empty registration code.
        var empty = await Assert.ThrowsAsync<ArgumentException>(() => service.RegisterStsWithSas(organisation.OrgId, " "));
        Assert.Equal("Registration Code cannot be empty!", empty.Message);
    }

    [Fact]
    public async Task EncryptedQrCodesHideTheSeedAndMailThePasswordApart()
    {
        using var app = new TestApp();
        var (product, tokens) = await AddTokens(app, "S1");
        var service = app.Get<ISafeIdService>();

        // Encrypted policy: a 12-character password is generated, and the QR carries an encrypted
        // secret under secretenc= instead of the plain seed.
        var image = service.GetQrCodeImageBase64String(tokens[0], product, NewOrganisation(), "alice@acme.example", Policy(true), "u-1");
        var text = DecodeQr(Convert.FromBase64String(image.QrCodeImageBase64String));
        Assert.Equal(12, image.Password.Length);
        Assert.Contains("secretenc=", text);
        Assert.DoesNotContain(SeedBase32, text);

        // Here the password is supplied. Two mails go out, the QR first and the password second,
        // and the password is HTML-encoded in the body, so & shows as &amp;.
        await service.SendQrCode(tokens[0], product, NewOrganisation(), Alice, Policy(true), "alice", "u-1", "Given&Pass1");
        Assert.Equal(["SafeID Token QR Code", "SafeID Token QR Code Password"], Mail(app).Select(x => x.Subject));
        Assert.DoesNotContain(SeedBase32, Mail(app)[0].Content);
        Assert.Contains("Password: Given&amp;Pass1", Mail(app)[1].Content);

        // With QR codes off for the organisation, both the image and the send calls throw
        // ArgumentException, and no mail is added beyond the two above.
        var disabled = NewOrganisation(safeIdQrCode: false);
        Assert.Throws<ArgumentException>(() => service.GetQrCodeImageBase64String(tokens[0], product, disabled, "a", Policy(false), "u-1"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.SendQrCode(tokens[0], product, disabled, Alice, Policy(false), "a", "u-1"));
        Assert.Equal(2, Mail(app).Count);
    }

    [Fact]
    public async Task StsRegistrationIsRefusedBeforeTheCloudIsCalledAndAfterItFails()
    {
        using var app = new TestApp();
        var service = app.Get<ISafeIdService>();
        var cloud = app.Stub<Stubs.SafeIdAppCloudService>();
        // Three organisations, one per refusal path plus the cloud failure: 1 without a logo URL,
        // 2 already holding a uuid, 3 plain.
        var noLogo = NewOrganisation(orgId: 1);
        noLogo.ApplicationLogoUrl = null;
        var registered = NewOrganisation(orgId: 2);
        registered.OrganisationUuid = Guid.NewGuid();
        var plain = NewOrganisation(orgId: 3);
        await app.Add(noLogo, registered, plain);
        cloud.RegistrationCodes.Add("REG-1");

        // Id 999 doesn't exist. After that, the organisation with a uuid and the one without a
        // logo each get their own ArgumentException message.
        Assert.Equal("Organisation does not exist!", (await Assert.ThrowsAsync<ArgumentException>(() => service.RegisterStsWithSas(999, "REG-1"))).Message);
        Assert.Equal("Organisation already registered with SafeID App Service",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.RegisterStsWithSas(registered.OrgId, "REG-1"))).Message);
        Assert.StartsWith("Organisation icon and/or logo URL must be set",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.RegisterStsWithSas(noLogo.OrgId, "REG-1"))).Message);

        // A code the cloud doesn't know: its error is replaced and the organisation stays unregistered.
        var failed = await Assert.ThrowsAsync<Exception>(() => service.RegisterStsWithSas(plain.OrgId, "WRONG"));
        // ThrowsAsync<Exception> demands that exact type, so the service throws a plain Exception
        // with this message in place of the cloud's error.
        Assert.Equal("Error occured whilst trying to register SafeID Token Service with the SafeID App Service", failed.Message);
        // After the failure the organisation's uuid is still null in the database, and the cloud
        // holds no organisation.
        Assert.Null(app.Db().Set<Organisation>().Single(x => x.OrgId == plain.OrgId).OrganisationUuid);
        Assert.Empty(cloud.Organisations);
    }

    [Fact]
    public async Task AppServiceNeedsARegisteredAndEnabledOrganisationAndEncryptedTokensMailPasswords()
    {
        using var app = new TestApp();
        var (product, tokens) = await AddTokens(app, "S1", "S2");
        var service = app.Get<ISafeIdService>();
        var cloud = app.Stub<Stubs.SafeIdAppCloudService>();
        // unregistered has the service flag on but no uuid. disabled is known to the cloud but has
        // the flag off. Each is refused with its own message.
        var unregistered = NewOrganisation(safeIdAppService: true);
        var disabled = RegisteredOrganisation(app);
        disabled.SafeIdAppServiceEnabled = false;

        var notRegistered = await Assert.ThrowsAsync<ArgumentException>(() =>
            service.PushTokenToSafeIdAppService(tokens[0], product, unregistered, Alice, Policy(false), "a", "u-1", "a"));
        Assert.Equal("Organisation has not been registered with the SafeID App Service", notRegistered.Message);
        var notEnabled = await Assert.ThrowsAsync<ArgumentException>(() =>
            service.RemoveTokenFromAllAppsInSafeIdAppService(disabled, "u-1", tokens[0].TokenId));
        Assert.Equal("Organisation does not have SafeID App service enabled!", notEnabled.Message);
        // Even a bulk removal with no requests is checked against the organisation and refused.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            service.BulkSafeIdAppTokenRemoval(new SafeIdServiceBulkRemovalActionRequest(unregistered)));

        // Encrypted: each user gets a password mail, and the app gets the encrypted seed only.
        var organisation = RegisteredOrganisation(app);
        // Encrypted policy for a bulk install. r1 brings its own password and r2 leaves it unset.
        var install = new SafeIdServiceBulkInstallActionRequest(organisation, product, Policy(true));
        install.InstallRequests.Add(new() { RequestId = "r1", OathOtpToken = tokens[0], EmailAddress = Alice, UserUuid = "u-1", AccountName = "a", Password = "Mine1!" });
        install.InstallRequests.Add(new() { RequestId = "r2", OathOtpToken = tokens[1], EmailAddress = Alice, UserUuid = "u-2", AccountName = "b" });
        await service.BulkSafeIdAppTokenInstall(install);

        // The service writes passwords back into the requests: r1 keeps Mine1!, and r2 gets a
        // generated one of the policy's 12 characters.
        Assert.Equal("Mine1!", install.InstallRequests[0].Password);
        Assert.Equal(12, install.InstallRequests[1].Password.Length);
        // Each password mail body is cut from "Password: " up to "<p/>". The generated password is
        // HTML-encoded before comparing, because the body holds it encoded.
        Assert.Equal(["Password: Mine1!", "Password: " + System.Web.HttpUtility.HtmlEncode(install.InstallRequests[1].Password)],
            Mail(app).Select(x => x.Content[x.Content.IndexOf("Password: ")..x.Content.IndexOf("<p/>")]));
        // Under the encrypted policy every installed token carries EncryptedSecret and no plain
        // Secret.
        Assert.All(cloud.InstalledTokens.Values, x =>
        {
            var token = System.Text.Json.JsonSerializer.Deserialize<SafeIdAppToken>(x.TokenJson);
            Assert.Null(token.Secret);
            Assert.NotNull(token.EncryptedSecret);
        });
    }

    [Fact]
    public void RandomPasswordKeepsItsLengthClassesAndRunLimits()
    {
        using var app = new TestApp();
        // The last check uses complexity "222232", whose first four minimums sum to 2+2+2+2 = 8,
        // so a requested length of 4 yields 8 characters.
        var service = app.Get<ISafeIdService>();
        // The characters counted as specials for the minimum-of-one check.
        const string specials = "!\"#$%&'()*+,-./:;<=>?@[\\]_{}";

        for (var i = 0; i < 20; i++)
        {
            // With "234111" the password needs at least 2 digits, 3 lower-case, 4 upper-case and 1
            // special, as counted below. The loop repeats 20 times because the output is random.
            var password = service.GenerateRandomPassword(16, "234111");
            Assert.Equal(16, password.Length);
            Assert.True(password.Count(char.IsDigit) >= 2);
            Assert.True(password.Count(char.IsLower) >= 3);
            Assert.True(password.Count(char.IsUpper) >= 4);
            Assert.True(password.Count(specials.Contains) >= 1);
            // Limits of 1: no character repeats or follows its neighbour in order ("aa", "ab", "ba").
            Assert.All(password.Zip(password.Skip(1)), x => Assert.True(Math.Abs(x.First - x.Second) > 1, password));
        }

        // A length below the sum of the minimums gives the minimums.
        Assert.Equal(8, service.GenerateRandomPassword(4, "222232").Length);
        // A complexity of fewer than six digits is read past its end.
        Assert.Throws<IndexOutOfRangeException>(() => service.GenerateRandomPassword(12, "2222"));
    }

    // ---------------------------------------------------------------- J25

    /// <summary>
    /// Organisation 1 with its local directory and the local user Alice, and an OATH token
    /// assigned to her (not activated) for each serial number given.
    /// </summary>
    private static async Task<(LocalIdentitySource Source, User User, List<TokenAssignment> Assignments)> AddAssignments(TestApp app, params string[] serials)
    {
        // Organisation, directory and user are saved together. Each assignment points at the
        // directory id and at the user's id as a string, which links each token to Alice.
        var organisation = NewOrganisation();
        var source = new LocalIdentitySource("Local", organisation, false);
        var user = new User("Alice", "Smith", "alice@acme.example", null, 0, false, false, false, "alice") { Organisation = organisation };
        await app.Add(organisation, source, user);
        var (_, tokens) = await AddTokens(app, serials);
        // Assignments start with no activation code, the state the activation tests begin from.
        var assignments = tokens.Select(x => new TokenAssignment
        {
            OrgId = 1, IdentitySourceId = source.IdentitySourceId, IdentitySourceUserUuid = user.UserId.ToString(),
            TokenId = x.TokenId, TokenProductType = TokenProductType.OathOtpToken
        }).ToList();
        foreach (var assignment in assignments)
        {
            await app.Add(assignment);
        }

        return (source, user, assignments);
    }

    /// <summary>
    /// An authenticated user of organisation 1 with Alice's email. identitySourceId decides which
    /// activation policy applies: tests pass the local source id, or 999 for another directory.
    /// </summary>
    private static AuthenticationUser AuthUser(int identitySourceId, string uuid = "1") => new()
    {
        OrgId = 1, IdentitySourceId = identitySourceId, Uuid = uuid, Email = "alice@acme.example", FirstName = "Alice", LastName = "Smith"
    };

    /// <summary>
    /// Policy for organisation 1. A null identitySourceId makes it organisation-wide, and the
    /// contact text is "Call " plus the name, so tests can tell which policy was chosen.
    /// </summary>
    private static TokenActivationPolicy ActivationPolicy(string name, int? identitySourceId, bool sendAfterRegister = false, bool userMaySend = true) =>
        new(1, name, name, PolicyStatus.Enabled)
        {
            IdentitySourceId = identitySourceId, SendActivationCodeAfterSelfRegister = sendAfterRegister,
            AllowUsersToRequestActivationCode = userMaySend, ContactInformationForActivation = "Call " + name
        };

    /// <summary>
    /// A session of the memory cache, as the authentication workflow keeps it.
    /// </summary>
    private static string AddSession(TestApp app, AuthenticationUser user, int? assignmentId = null)
    {
        var sessionId = Guid.NewGuid().ToString();
        // The services look sessions up in IMemoryCache by this id. CurrentStepAssignmentId names
        // the assignment that a send acts on.
        app.Get<IMemoryCache>().Set(sessionId, new SessionData { SessionId = sessionId, AuthenticationUser = user, CurrentStepAssignmentId = assignmentId });
        return sessionId;
    }

    private static TokenAssignment AssignmentOf(TestApp app, int id) =>
        app.Db().Set<TokenAssignment>().Single(x => x.TokenAssignmentId == id);

    [Fact]
    public async Task J25_TokenActivation()
    {
        using var app = new TestApp();
        var (_, _, assignments) = await AddAssignments(app, "S1", "S2");
        var service = app.Get<ITokenActivationService>();
        var (first, second) = (assignments[0].TokenAssignmentId, assignments[1].TokenAssignmentId);

        // With EmailCodeToUser the code is mailed to Alice, and the message reports both the code
        // and where it went.
        var created = await service.CreateTokenActivationCode(new CreateTokenActivationCodeRequest(ServiceType.AdminConsole, "admin", "1")
        {
            TokenAssignmentId = first, EmailCodeToUser = true, Email = "alice@acme.example", EmailName = "Alice Smith",
            PermissionsClaimValue = TestApp.AllPermissions
        });
        // Read from the stored assignment; the code is four digits.
        var code = AssignmentOf(app, first).ActivationCode;
        var revealed = await service.RevealActivationCode(new RevealTokenActivationCodeRequest(ServiceType.AdminConsole, "admin", "1")
        {
            TokenAssignmentId = first, PermissionsClaimValue = TestApp.AllPermissions
        });
        // Emailing sends the existing code to another address, so both mails carry the same code.
        var emailed = await service.EmailActivationCode(new EmailTokenActivationCodeRequest(ServiceType.AdminConsole, "admin", "1")
        {
            TokenAssignmentId = first, Email = "desk@acme.example", EmailName = "Desk", PermissionsClaimValue = TestApp.AllPermissions
        });

        Assert.Matches("^[0-9]{4}$", code);
        Assert.Equal($"Activation code created. Code - {code}\r\n\r\nCode emailed to alice@acme.example(Alice Smith)", created.Message);
        Assert.Equal((true, $"Token Activation Code - {code}"), (revealed.Success, revealed.Message));
        Assert.True(emailed.Success);
        Assert.Equal(["alice@acme.example", "desk@acme.example"], Mail(app).Select(x => x.ToAddresses.Single().Address));
        Assert.All(Mail(app), x => Assert.Contains($"Your activation code is {code}", x.Content));

        // Plaintext activation compares the given code. On success the assignment is marked
        // activated and its code cleared.
        var activated = await service.ActivateToken(first, "alice", WorkflowStepResponseType.Plaintext, code);
        Assert.True(activated.Success);
        Assert.Equal((true, null), (AssignmentOf(app, first).Activated, AssignmentOf(app, first).ActivationCode));

        // The mistake: a claim without the permission on users.
        var refused = await service.CreateTokenActivationCode(new CreateTokenActivationCodeRequest(ServiceType.AdminConsole, "admin", "1")
        {
            TokenAssignmentId = second, PermissionsClaimValue = NoTokenRights
        });
        Assert.Equal((false, "Creating activation code failed. You are not authorized to create token activation codes for this user"),
            (refused.Success, refused.Message));
        // The refused create left the second assignment without a code.
        Assert.Null(AssignmentOf(app, second).ActivationCode);
    }

    [Fact]
    public async Task ActivationCodesNeedACodeAndAnUnactivatedTokenAndCheckBothResponseTypes()
    {
        using var app = new TestApp();
        var (_, _, assignments) = await AddAssignments(app, "S1", "S2");
        var service = app.Get<ITokenActivationService>();
        var (first, second) = (assignments[0].TokenAssignmentId, assignments[1].TokenAssignmentId);
        var reveal = new RevealTokenActivationCodeRequest(ServiceType.AdminConsole, "admin", "1") { TokenAssignmentId = first, PermissionsClaimValue = TestApp.AllPermissions };
        var create = new CreateTokenActivationCodeRequest(ServiceType.AdminConsole, "admin", "1") { TokenAssignmentId = first, PermissionsClaimValue = TestApp.AllPermissions };

        // Before any code exists, reveal and activate both say so, in slightly different words.
        Assert.Equal("Activation code has not been created for this token", (await service.RevealActivationCode(reveal)).Message);
        Assert.Equal("Activation code has not been created for token", (await service.ActivateToken(first, "alice", WorkflowStepResponseType.Plaintext, "0000")).ErrorMessage);

        var created = await service.CreateTokenActivationCode(create);
        var code = AssignmentOf(app, first).ActivationCode;
        // Without EmailCodeToUser nothing is mailed, and the message leaves out the emailed part.
        Assert.DoesNotContain("emailed", created.Message);
        Assert.Empty(Mail(app));
        // Picks a code sure to differ from the stored one. The failure leaves the stored code in
        // place.
        var wrong = await service.ActivateToken(first, "alice", WorkflowStepResponseType.Plaintext, code == "0000" ? "0001" : "0000");
        Assert.Equal((false, "Code incorrect"), (wrong.Success, wrong.ErrorMessage));
        Assert.Equal(code, AssignmentOf(app, first).ActivationCode);

        // MS-CHAPv2: the response is made from the code, the user name and both challenges.
        var challenge = Enumerable.Range(1, 16).Select(x => (byte)x).ToArray();
        // Fixed challenge bytes, 1–16 and 40–55, so the response can be rebuilt the same way on
        // every run.
        var peerChallenge = Enumerable.Range(40, 16).Select(x => (byte)x).ToArray();
        // Response layout: peer challenge, eight zero bytes, the NT response computed from the
        // code and the name "alice", then a trailing zero byte.
        byte[] response = [.. peerChallenge, .. new byte[8], .. Helpers.Mschapv2Verifier.GenerateNtResponse(challenge, peerChallenge, "alice", code), 0];
        var mschap = new Mschapv2WorkflowStepResponse { Challenge = challenge, Response = response };
        // The same response fails for "bob" because the user name goes into the NT response. It
        // succeeds for "alice".
        Assert.False((await service.ActivateToken(first, "bob", WorkflowStepResponseType.Mschapv2, mschap)).Success);
        Assert.True((await service.ActivateToken(first, "alice", WorkflowStepResponseType.Mschapv2, mschap)).Success);
        Assert.True(AssignmentOf(app, first).Activated);

        // Once the token is activated, create and reveal both refuse.
        Assert.Equal("Creating activation code failed. Token already activated!", (await service.CreateTokenActivationCode(create)).Message);
        Assert.Equal("Revealing activation code failed. Token already activated!", (await service.RevealActivationCode(reveal)).Message);
        // Emailing the second assignment's code with this claim is refused with the message shown.
        Assert.Equal("You are not authorized to reveal activation codes for this users token",
            (await service.EmailActivationCode(new EmailTokenActivationCodeRequest(ServiceType.AdminConsole, "admin", "1") { TokenAssignmentId = second, PermissionsClaimValue = "2/*~0/0/*/*" })).Message);
    }

    [Fact]
    public async Task SelfRegistrationAndOptionsTakeTheIdentitySourcePolicyBeforeTheOrganisations()
    {
        using var app = new TestApp();
        var (source, _, assignments) = await AddAssignments(app, "S1", "S2");
        // An organisation-wide policy "All", and "Local" for the local directory, which sends a
        // code after self-registration.
        await app.Add(ActivationPolicy("All", null), ActivationPolicy("Local", source.IdentitySourceId, sendAfterRegister: true));
        var service = app.Get<ITokenActivationService>();

        // For a user of the local directory, Local wins over All: a code is created and mailed,
        // the contact text is "Call Local", and the email channel shows a masked address.
        var registered = await service.ProcessTokenSelfRegistration(AuthUser(source.IdentitySourceId), assignments[0]);
        var code = AssignmentOf(app, assignments[0].TokenAssignmentId).ActivationCode;
        Assert.True(registered.ActivationCodeSent);
        Assert.Equal(("Call Local", true), (registered.ActivationOptions.ContactInformationForActivation, registered.ActivationOptions.UserCanSendActivationCode));
        Assert.Equal(new KeyValuePair<string, string>("EMAIL", "al***@acme.example"), registered.ActivationOptions.ActivationCodeChannels.Single());
        Assert.Contains($"Your activation code is {code}", Assert.Single(Mail(app)).Content);

        // A user of another directory falls back to the organisation's policy, which sends nothing.
        var other = await service.ProcessTokenSelfRegistration(AuthUser(999), assignments[1]);
        // Source 999 has no policy of its own, so both self-registration and the options use All,
        // which doesn't send a code after registering.
        var options = await service.GetTokenSelfActivationOptions(new SessionData { AuthenticationUser = AuthUser(999) });
        Assert.False(other.ActivationCodeSent);
        Assert.Null(AssignmentOf(app, assignments[1].TokenAssignmentId).ActivationCode);
        Assert.Equal("Call All", options.ContactInformationForActivation);
        Assert.Single(Mail(app));
    }

    [Fact]
    public async Task SendActivationCodeNeedsASessionAndThePolicysLeaveAndKeepsAnExistingCode()
    {
        using var app = new TestApp();
        var (source, _, assignments) = await AddAssignments(app, "S1");
        // Local forbids users from sending codes; All allows it.
        await app.Add(ActivationPolicy("All", null), ActivationPolicy("Local", source.IdentitySourceId, userMaySend: false));
        var service = app.Get<ITokenActivationService>();
        var id = assignments[0].TokenAssignmentId;

        // An id that is not in the memory cache.
        Assert.Equal("Session not found", (await service.SendActivationCode("no-session", "EMAIL")).ErrorMessage);
        Assert.Equal("You are not permitted to send activation codes",
            (await service.SendActivationCode(AddSession(app, AuthUser(source.IdentitySourceId), id), "EMAIL")).ErrorMessage);

        var session = AddSession(app, AuthUser(999), id);
        // A user of source 999 falls back to All, which permits sending, so a code is created and
        // mailed.
        Assert.True((await service.SendActivationCode(session, "EMAIL")).Success);
        var code = AssignmentOf(app, id).ActivationCode;
        // A second send reuses the stored code instead of making a new one, and both mails carry
        // it.
        Assert.True((await service.SendActivationCode(session, "EMAIL")).Success);
        Assert.Equal(code, AssignmentOf(app, id).ActivationCode);
        Assert.Equal(["alice@acme.example", "alice@acme.example"], Mail(app).Select(x => x.ToAddresses.Single().Address));
        Assert.All(Mail(app), x => Assert.Contains($"Your activation code is {code}", x.Content));
        await Assert.ThrowsAsync<NotImplementedException>(() => service.SendActivationCode(session, "SMS"));
    }

    [Fact]
    public async Task ActivationPolicyCreateAndUpdateKeepOnePolicyPerIdentitySource()
    {
        using var app = new TestApp();
        // No serials: only organisation, directory and user are added, as policies need just the
        // directory.
        var (source, _, _) = await AddAssignments(app);
        var service = app.Get<ITokenActivationService>();
        // Builds a create request for organisation 1 that always allows users to request codes.
        TokenActivationPolicyCreateRequest Create(string name, int? sourceId, string claim = TestApp.AllPermissions) =>
            new(ServiceType.AdminConsole, "admin", "1")
            {
                OrgId = 1, Name = name, Description = "d", PolicyStatus = PolicyStatus.Enabled, IdentitySourceId = sourceId,
                AllowUsersToRequestActivationCode = true, ContactInformationForActivation = "c", PermissionsClaimValue = claim
            };

        await service.CreateTokenActivationPolicy(Create("All", null));
        await service.CreateTokenActivationPolicy(Create("Local", source.IdentitySourceId));
        var policies = app.Db().Set<TokenActivationPolicy>().OrderBy(x => x.PolicyId).ToList();
        Assert.Equal([("All", (int?)null), ("Local", source.IdentitySourceId)], policies.Select(x => (x.Name, x.IdentitySourceId)));
        Assert.All(policies, x => Assert.True(x.AllowUsersToRequestActivationCode));

        // A second policy for the same directory is refused; the message names the existing policy
        // and the directory.
        Assert.Equal("A policy, Local, with the identity source set to Local already exists",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.CreateTokenActivationPolicy(Create("Again", source.IdentitySourceId)))).Message);
        // A claim without the needed right throws AuthorizationException instead of returning a
        // failed result.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.CreateTokenActivationPolicy(Create("X", null, "1/*~0/0/RD/POL")));

        // Builds an update request that leaves AllowUsersToRequestActivationCode unset.
        TokenActivationPolicyUpdateRequest Update(int id, int? sourceId, string claim = TestApp.AllPermissions) =>
            new(ServiceType.AdminConsole, "admin", "1")
            {
                PolicyId = id, Name = "Renamed", Description = "d2", PolicyStatus = PolicyStatus.Disabled, IdentitySourceId = sourceId,
                SendActivationCodeAfterSelfRegister = true, ContactInformationForActivation = "c2", PermissionsClaimValue = claim
            };
        // Moving Local to all identity sources clashes with All.
        var clash = await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateTokenActivationPolicy(Update(policies[1].PolicyId, null)));
        Assert.Equal("A policy, All, with the identity source set to all identity sources already exists", clash.Message);
        await Assert.ThrowsAsync<AuthorizationException>(() => service.UpdateTokenActivationPolicy(Update(policies[0].PolicyId, null, NoTokenRights)));
        Assert.Equal("Policy not found", (await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateTokenActivationPolicy(Update(999, null)))).Message);

        // Updating All itself with a null source is allowed, so the clash check leaves out the
        // policy being updated.
        await service.UpdateTokenActivationPolicy(Update(policies[0].PolicyId, null));
        var updated = app.Db().Set<TokenActivationPolicy>().Single(x => x.PolicyId == policies[0].PolicyId);
        // Every field is replaced. AllowUsersToRequestActivationCode becomes false because Update
        // left it at its default.
        Assert.Equal(("Renamed", PolicyStatus.Disabled, true, false, "c2"),
            (updated.Name, updated.Status, updated.SendActivationCodeAfterSelfRegister, updated.AllowUsersToRequestActivationCode, updated.ContactInformationForActivation));
    }

    // ---------------------------------------------------------------- J26

    private static async Task<RfidToken> AddRfidToken(TestApp app, string serial)
    {
        // Each call adds its own product, store and condition before the token.
        var product = await app.Add(new RfidTokenProduct { DisplayName = "RFID" });
        var store = await app.Add(new TokenStore { OrgId = 1 });
        var condition = await app.Add(new TokenCondition { Name = "Good", CanBeAssigned = true });
        return await app.Add(new RfidToken(product.TokenProductId, store.TokenStoreId, serial, [1, 2, 3], 1, condition.TokenConditionId));
    }

    private static GetTokenSelfRegistrationAuthorisationRequirementRequest Requirement(string sessionId, TokenProductType type, string serial) =>
        new() { SessionId = sessionId, TokenProductType = type, SerialNumber = serial };

    /// <summary>
    /// All stored authorisation codes, re-read from the database.
    /// </summary>
    private static List<TokenAuthorisationCode> Codes(TestApp app) => app.Db().Set<TokenAuthorisationCode>().ToList();

    [Fact]
    public async Task J26_TokenAuthorisationCodes()
    {
        using var app = new TestApp();
        await AddRfidToken(app, "KNOWN");
        var service = app.Get<ITokenAuthorisationService>();
        // Session for a user of identity source 5 with uuid u-1; stored codes are tied to both.
        var session = AddSession(app, AuthUser(5, "u-1"));

        // An unknown RFID serial needs a code. The service stores one and mails it, and its
        // message names the masked address.
        var required = await service.GetTokenSelfRegistrationAuthorisationRequirement(Requirement(session, TokenProductType.RfidToken, "NEW-1"));
        // KNOWN is already an RFID token, so no code is needed.
        var known = await service.GetTokenSelfRegistrationAuthorisationRequirement(Requirement(session, TokenProductType.RfidToken, "KNOWN"));
        // A send also stores a code, here for NEW-2, under the session's user.
        var sent = await service.SendAuthorisationCode(session, "EMAIL", "NEW-2");
        var codes = Codes(app).OrderBy(x => x.SerialNumber).ToList();

        Assert.True(required.Required);
        Assert.Equal("An authorisation code is required to register this token. An authorisation code has been sent to al***@acme.example", required.AuthorisationCodeMessage);
        Assert.Equal(new KeyValuePair<string, string>("EMAIL", "al***@acme.example"), required.AuthorisationOptions.AuthorisationCodeChannels.Single());
        Assert.False(known.Required);
        Assert.True(sent.Success);
        Assert.Equal([("NEW-1", 5, "u-1"), ("NEW-2", 5, "u-1")], codes.Select(x => (x.SerialNumber, x.IdentitySourceId, x.UserUuid)));
        // Each mail body is cut from "Your" up to "</p></html>" and must match the codes in serial
        // order.
        Assert.Equal(codes.Select(x => $"Your authorisation code is {x.Code}"),
            Mail(app).Select(x => x.Content[x.Content.IndexOf("Your")..x.Content.IndexOf("</p></html>")]));

        Assert.True(await service.VerifyTokenAuthorisationCode(5, "u-1", "NEW-1", codes[0].Code));
        // Uses NEW-2's code as a wrong code for NEW-1, or "x" when the two codes happen to match.
        Assert.False(await service.VerifyTokenAuthorisationCode(5, "u-1", "NEW-1", codes[1].Code == codes[0].Code ? "x" : codes[1].Code));
        // Only NEW-1's row is deleted, and its once-valid code then fails.
        await service.RemoveTokenAuthorisationCode(5, "u-1", "NEW-1");
        Assert.Equal(["NEW-2"], Codes(app).Select(x => x.SerialNumber));
        Assert.False(await service.VerifyTokenAuthorisationCode(5, "u-1", "NEW-1", codes[0].Code));

        // The mistake: a session that isn't there.
        Assert.Equal("Session not found", (await service.SendAuthorisationCode("no-session", "EMAIL", "NEW-3")).ErrorMessage);
        // Without a session, SendAuthorisationCode returns an error result, while the requirement
        // check throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => service.GetTokenSelfRegistrationAuthorisationRequirement(Requirement("no-session", TokenProductType.RfidToken, "NEW-3")));
    }

    [Fact]
    public async Task OnlyUnknownRfidAndDeviceFingerprintSerialsNeedACode()
    {
        using var app = new TestApp();
        await AddRfidToken(app, "KNOWN");
        var service = app.Get<ITokenAuthorisationService>();

        // Serials not stored as RFID tokens need a code.
        Assert.True(await service.IsAuthorisationCodeRequired(TokenProductType.RfidToken, "OTHER"));
        Assert.False(await service.IsAuthorisationCodeRequired(TokenProductType.RfidToken, "KNOWN"));
        // The serial is known only as an RFID token, not as a device fingerprint token.
        Assert.True(await service.IsAuthorisationCodeRequired(TokenProductType.DeviceFingerprintToken, "KNOWN"));
        // OATH OTP tokens need no code, even for an unknown serial.
        Assert.False(await service.IsAuthorisationCodeRequired(TokenProductType.OathOtpToken, "OTHER"));
    }

    [Fact]
    public async Task AuthorisationCodesAreReusedUntilTheyExpireThenRenewed()
    {
        using var app = new TestApp();
        var service = app.Get<ITokenAuthorisationService>();
        var session = AddSession(app, AuthUser(5, "u-1"));
        // LIVE expires in an hour and OLD expired an hour ago, both for source 5 and user u-1.
        await app.Add(
            new TokenAuthorisationCode { OrgId = 1, IdentitySourceId = 5, UserUuid = "u-1", SerialNumber = "LIVE", Code = "1111", ExpiryDate = DateTime.UtcNow.AddHours(1) },
            new TokenAuthorisationCode { OrgId = 1, IdentitySourceId = 5, UserUuid = "u-1", SerialNumber = "OLD", Code = "2222", ExpiryDate = DateTime.UtcNow.AddHours(-1) });

        // An expired code, another user and a null code are each refused.
        Assert.False(await service.VerifyTokenAuthorisationCode(5, "u-1", "OLD", "2222"));
        Assert.False(await service.VerifyTokenAuthorisationCode(5, "u-2", "LIVE", "1111"));
        Assert.False(await service.VerifyTokenAuthorisationCode(5, "u-1", "LIVE", null));

        // An unexpired code: the requirement mails nothing, a send mails the same code.
        var live = await service.GetTokenSelfRegistrationAuthorisationRequirement(Requirement(session, TokenProductType.RfidToken, "LIVE"));
        // For an unexpired code the message stops after its first sentence and no mail goes out.
        Assert.Equal("An authorisation code is required to register this token.", live.AuthorisationCodeMessage);
        Assert.Empty(Mail(app));
        // The send mails the existing 1111 rather than a new code.
        await service.SendAuthorisationCode(session, "EMAIL", "LIVE");
        Assert.Contains("Your authorisation code is 1111", Assert.Single(Mail(app)).Content);

        // An expired code is renewed in place, with a new day of life.
        await service.GetTokenSelfRegistrationAuthorisationRequirement(Requirement(session, TokenProductType.RfidToken, "OLD"));
        // Renewed in place: one row for OLD, the row count stays 2, and the expiry now lies more
        // than 23 hours ahead.
        var renewed = Assert.Single(Codes(app), x => x.SerialNumber == "OLD");
        Assert.True(renewed.ExpiryDate > DateTime.UtcNow.AddHours(23));
        Assert.True(await service.VerifyTokenAuthorisationCode(5, "u-1", "OLD", renewed.Code));
        Assert.Equal(2, Codes(app).Count);

        // Another channel is refused after the code is stored.
        await Assert.ThrowsAsync<NotSupportedException>(() => service.SendAuthorisationCode(session, "SMS", "NEW"));
        // The code for NEW was already saved when the SMS channel was refused.
        Assert.Contains(Codes(app), x => x.SerialNumber == "NEW");
    }

    /// <summary>
    /// Converts the service's Tuple result into a value tuple so it compares equal to literal
    /// pairs.
    /// </summary>
    private static (bool, int?) ToPair(Tuple<bool, int?> result) => (result.Item1, result.Item2);
}
