/*
 * Runs the token services of the application core end to end against a TestApp: batches,
 * conditions, deletion, import, notes, PINs, products and stores. Each test builds and disposes
 * its own TestApp, seeds an organisation through Seed, and resolves a service interface with
 * app.Get. It then calls the service and rereads the database through a fresh app.Db() context to
 * check what was saved or left unchanged. No licence is seeded, so calls that need one fail with
 * LicenceRefusal, and the tests check that such calls leave no trace. Local helper functions build
 * the repeated requests, so each assertion changes only the argument under test.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.EventArguments;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace ApplicationCore.Tests;

/// <summary>
/// Tests share no state: every fact seeds its own data, so the generated ids differ from test to
/// test and are always read from the seeded entities.
/// </summary>
public class TokenManagementTests
{
    /// <summary>
    /// Services append this suffix to their own prefix when the licence check fails, so tests
    /// compare the whole message as prefix + LicenceRefusal.
    /// </summary>
    private const string LicenceRefusal = "License is not valid for token limit counts!";

    /// <summary>
    /// Organisation 1 with a default and a second condition, its root store and a second store,
    /// an OATH product (six-digit serials) and the tokens 100001 to 100003 in the root store.
    /// </summary>
    private sealed class Data
    {
        public Organisation Org = null!;
        /// <summary>
        /// Ok is the only condition marked default and assignable. Imports give new tokens this
        /// condition, and one test clears the flag to take the default away.
        /// </summary>
        public TokenCondition Ok = null!, Lost = null!;
        /// <summary>
        /// Root is the only store with DefaultStore set. Back-end imports place tokens in it, and
        /// store deletion refuses it. Second starts empty unless a test adds a token to it.
        /// </summary>
        public TokenStore Root = null!, Second = null!;
        public OathOtpTokenProduct Oath = null!;
        /// <summary>
        /// Holds the three seeded tokens in serial order, or an empty list when Seed runs with
        /// withTokens false.
        /// </summary>
        public List<OathOtpToken> Tokens = null!;
    }

    /// <summary>
    /// Adds the organisation, both conditions, both stores and the OATH product in one call, then
    /// optionally adds three tokens that point at the product, the root store and the Ok condition.
    /// </summary>
    private static async Task<Data> Seed(TestApp app, bool withTokens = true)
    {
        var d = new Data
        {
            Org = new Organisation("Org", 1, false, false, null, null, false, false, "uc", "cac", "org", true),
            Ok = new TokenCondition { Name = "OK", CanBeAssigned = true, DefaultCondition = true },
            Lost = new TokenCondition { Name = "Lost" },
            Root = new TokenStore { OrgId = 1, DefaultStore = true },
            Second = new TokenStore { OrgId = 1 },
            Oath = new OathOtpTokenProduct { DisplayName = "OATH", SerialNumberRegEx = @"^\d{6}$", Algorithm = "TOTP", HmacHash = "SHA1", OtpDigits = 6, TimeInterval = 30 },
        };
        // The token constructors below read d.Oath.TokenProductId, d.Root.TokenStoreId and
        // d.Ok.TokenConditionId, so these entities are added first and their ids are taken from
        // them afterwards.
        await app.Add(d.Org, d.Ok, d.Lost, d.Root, d.Second, d.Oath);
        // For i from 1 to 3 the serial is "10000" + i, giving 100001, 100002 and 100003. These are
        // six digits, so they match the product's ^\d{6}$ pattern. The secret bytes are 1, 2, i.
        d.Tokens = withTokens
            ? Enumerable.Range(1, 3).Select(i => new OathOtpToken(d.Oath.TokenProductId, d.Root.TokenStoreId, $"10000{i}", [1, 2, (byte)i], 0, 1, false, d.Ok.TokenConditionId, null)).ToList()
            : [];
        if (withTokens)
        {
            // app.Add takes a first entity and then an object array, so the first token goes alone
            // and the other two go as the array.
            await app.Add(d.Tokens[0], d.Tokens.Skip(1).ToArray<object>());
        }
        return d;
    }

    // ---------------------------------------------------------------- J27 token batches

    [Fact]
    public async Task J27_TokenBatches()
    {
        using var app = new TestApp();
        var d = await Seed(app, withTokens: false);
        var service = app.Get<ITokenBatchService>();
        // A fixed creation date lets the edit below move it by exactly one day.
        var born = new DateTime(2024, 5, 1);

        // The padded name " B1 " is found below as "B1", so creation trims the name before saving
        // it.
        await service.CreateTokenBatch(" B1 ", d.Oath.TokenProductId, "100000-100099", born, 3);
        await service.CreateTokenBatch("B2", d.Oath.TokenProductId, "200199-200100", born, 4);
        var b1 = app.Db().Set<TokenBatch>().Single(x => x.BatchName == "B1");
        // The edit changes every field at once: new name, a range shrunk to 100000-100049, the
        // date plus one day, and skew 7.
        await service.EditTokenBatch(b1.TokenBatchId, "B1x", d.Oath.TokenProductId, "100000-100049", born.AddDays(1), 7);

        // Ordering by start serial puts the edited B1x before B2.
        var batches = app.Db().Set<TokenBatch>().OrderBy(x => x.StartSerialNumber).ToList();
        Assert.Equal(["B1x", "B2"], batches.Select(x => x.BatchName));
        Assert.Equal((100000L, 100049L, 7), (batches[0].StartSerialNumber, batches[0].EndSerialNumber, batches[0].AverageTimeSkewInSecondsPerYear));
        Assert.Equal((200100L, 200199L, 4), (batches[1].StartSerialNumber, batches[1].EndSerialNumber, batches[1].AverageTimeSkewInSecondsPerYear));

        // A name that is only whitespace is refused with an ArgumentException, not with a failed
        // result.
        var empty = await Assert.ThrowsAsync<ArgumentException>(() => service.CreateTokenBatch(" ", d.Oath.TokenProductId, "1-2", born, 0));
        Assert.Equal("Error batch name cannot be empty", empty.Message);
    }

    [Fact]
    public async Task BatchCreationRefusesBadRangesDuplicateNamesAndOverlaps()
    {
        using var app = new TestApp();
        var d = await Seed(app, withTokens: false);
        var service = app.Get<ITokenBatchService>();
        var p = d.Oath.TokenProductId;
        // B1 covers 100000 to 100099. It is the batch that every duplicate-name and overlap check
        // below hits.
        await service.CreateTokenBatch("B1", p, "100000-100099", DateTime.UtcNow, 0);

        // Wraps a creation that must throw and returns only the message, so each line below states
        // one refusal.
        async Task<string> Refusal(string name, int product, string range) =>
            (await Assert.ThrowsAsync<ArgumentException>(() => service.CreateTokenBatch(name, product, range, DateTime.UtcNow, 0))).Message;

        // A range with three parts is refused. So is one with a non-numeric part on the next line.
        Assert.Equal("Range invalid", await Refusal("B2", p, "100-200-300"));
        Assert.Equal("Range invalid", await Refusal("B2", p, "abc-200"));
        // Product 999 is not seeded, so the product lookup fails.
        Assert.Equal("Token Product not found", await Refusal("B2", 999, "300000-300001"));
        // Four-digit serials fail the OATH product's six-digit pattern, so the serial check runs
        // against the chosen product's regex.
        Assert.Equal("Serial number(s) in range not valid for the selected product", await Refusal("B2", p, "3000-3001"));
        // The name check ignores case ("b1") and surrounding spaces (" B1 ").
        Assert.Equal("An existing batch has been found with the same name", await Refusal("b1", p, "300000-300001"));
        Assert.Equal("An existing batch has been found with the same name", await Refusal(" B1 ", p, "300000-300001"));
        // The new range starts at 100099, B1's last serial, so ranges that share one end serial
        // count as overlapping. The message names the batch that overlaps.
        Assert.Equal("An existing batch, B1, overlaps with the range provided for this new batch.", await Refusal("B2", p, "100099-100200"));
        // None of the refused calls saved anything, so only B1 remains.
        Assert.Single(app.Db().Set<TokenBatch>());
    }

    [Fact]
    public async Task BatchEditKeepsItsOwnNameAndRangeButRefusesOthersAndOtherProducts()
    {
        using var app = new TestApp();
        var d = await Seed(app, withTokens: false);
        // A second product of another type, used to show that an edit is tied to the batch's own
        // product.
        var other = await app.Add(new RfidTokenProduct { DisplayName = "RFID", SerialNumberRegEx = @"^\d+$" });
        var service = app.Get<ITokenBatchService>();
        var p = d.Oath.TokenProductId;
        await service.CreateTokenBatch("B1", p, "100000-100099", DateTime.UtcNow, 0);
        await service.CreateTokenBatch("B2", p, "200000-200099", DateTime.UtcNow, 0);
        var b1 = app.Db().Set<TokenBatch>().Single(x => x.BatchName == "B1").TokenBatchId;

        // Its own name in another case and a range that overlaps only itself are accepted.
        await service.EditTokenBatch(b1, "b1", p, "100050-100150", DateTime.UtcNow, 0);
        // The edited batch keeps the lower-case name and the new start serial 100050.
        Assert.Equal(("b1", 100050L), app.Db().Set<TokenBatch>().Where(x => x.TokenBatchId == b1).Select(x => ValueTuple.Create(x.BatchName, x.StartSerialNumber)).Single());

        // Like the creation helper, but it always edits B1 by its id.
        async Task<string> Refusal(string name, int product, string range) =>
            (await Assert.ThrowsAsync<ArgumentException>(() => service.EditTokenBatch(b1, name, product, range, DateTime.UtcNow, 0))).Message;
        // B2's name is refused for B1 even though the range passed is B1's own unchanged range.
        Assert.Equal("An existing batch has been found with the same name", await Refusal("B2", p, "100000-100099"));
        // 199000-200000 ends on B2's first serial, 200000. The edit is refused with the same
        // wording as a creation.
        Assert.Equal("An existing batch, B2, overlaps with the range provided for this new batch.", await Refusal("b1", p, "199000-200000"));
        // B1 exists, yet passing the RFID product's id makes the edit fail as if the batch did
        // not.
        Assert.Equal("Token Batch does not exist", await Refusal("b1", other.TokenProductId, "100000-100099"));
    }

    // ---------------------------------------------------------------- J28 token condition

    [Fact]
    public async Task J28_TokenCondition()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var service = app.Get<ITokenConditionService>();

        // Changing a condition needs a licence, and none can pass: the token keeps its condition.
        var result = await service.UpdateTokenCondition(new TokenUpdateConditionRequest(ServiceType.AdminConsole, "Admin", "u1")
        {
            OrgId = 1, TokenId = d.Tokens[0].TokenId, NewTokenConditionId = d.Lost.TokenConditionId, PermissionsClaimValue = TestApp.AllPermissions,
        });
        // The update reports failure in the result rather than throwing.
        Assert.False(result.Success);
        // The service prefix is followed by the licence suffix, so the failure comes from the
        // licence check.
        Assert.Equal("An unexpected error occured whilst trying to update the tokens condition. " + LicenceRefusal, result.ErrorMessage);
        // Reread from the database: the token still has the Ok condition, not Lost.
        Assert.Equal(d.Ok.TokenConditionId, app.Db().Set<Token>().Single(x => x.TokenId == d.Tokens[0].TokenId).TokenConditionId);
    }

    // ---------------------------------------------------------------- J29 token deletion

    [Fact]
    public async Task J29_TokenDeletion()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var service = app.Get<ITokenDeletionService>();

        // Deleting a single token fails on the licence check, and the failure comes back in the
        // result.
        var one = await service.DeleteToken(new TokenDeletionRequest(ServiceType.AdminConsole, "Admin", "u1") { OrgId = 1, TokenId = d.Tokens[0].TokenId, PermissionsClaimValue = TestApp.AllPermissions });
        Assert.False(one.Success);
        Assert.Equal("An unexpected error occured whilst trying to delete token. Please try again. " + LicenceRefusal, one.ErrorMessage);

        // Bulk deletion reports through OnTaskProgress, so the handler is attached before the call
        // to catch every event.
        var events = new List<ProgressEventArgs>();
        service.OnTaskProgress += (_, e) => events.Add(e);
        // A bulk request from the user console names its tokens by serial number, not by token id.
        var bulk = new BulkTokenDeletionRequest(ServiceType.UserConsole, "Admin", "u1", null) { OrgId = 1, PermissionsClaimValue = TestApp.AllPermissions };
        // The request id equals the serial, so each request can be matched to its token.
        bulk.BulkTokenRequests.AddRange(d.Tokens.Take(2).Select(t => new BulkTokenRequest { SerialNumber = t.SerialNumber, RequestId = t.SerialNumber }));
        await service.BulkTokenDeletion(bulk);

        // Exactly two events arrive: a first one not finished, then a final one marked finished.
        Assert.Equal([false, true], events.Select(x => x.Finished));
        // The failure comes only in the final event's message, with the licence suffix, and is not
        // thrown.
        Assert.Equal("An unexpected error occured during the bulk operation. " + LicenceRefusal, events[1].Message);
        // The final event carries a BulkTokensActionResult as its report. Its zero processed count
        // shows the licence refusal came before any token was handled.
        var report = Assert.IsType<BulkTokensActionResult>(events[1].TaskReport);
        Assert.Equal(0, report.NumberOfRequestsProcessed);
        // All three seeded tokens are still there after both calls.
        Assert.Equal(3, app.Db().Set<Token>().Count());
    }

    // ---------------------------------------------------------------- J30 token import

    [Fact]
    public async Task J30_TokenImport()
    {
        using var app = new TestApp();
        var d = await Seed(app, withTokens: false);
        // This RFID product's serials must be "R" followed by digits, which both "R1" and "R2"
        // below satisfy.
        var rfid = await app.Add(new RfidTokenProduct { DisplayName = "RFID", SerialNumberRegEx = @"^R\d+$" });
        // A device fingerprint product is added so the back-end device import below has a product
        // of that type to use.
        await app.Add(new DeviceFingerprintTokenProduct { DisplayName = "Device" });
        var service = app.Get<ITokenImportService>();

        // A token file counts against the token limit: with no licence it is refused.
        var file = new BulkTokenImportRequest(ServiceType.AdminConsole, "Admin", "u1")
        {
            OrgId = 1, TokenProductId = d.Oath.TokenProductId, DestinationTokenStoreId = d.Second.TokenStoreId,
            SecretEncodingType = SecretEncodingType.Hex, PermissionsClaimValue = TestApp.AllPermissions,
        };
        // With SecretEncodingType.Hex the secrets are hex text, two characters per byte.
        file.TokenImportRequests.Add(new TokenImportRequest { RequestId = "1", SerialNumber = "200001", Secret = "0a0b" });
        file.TokenImportRequests.Add(new TokenImportRequest { RequestId = "2", SerialNumber = "200002", Secret = "0c0d" });
        // The two-token file is refused before anything is saved, with an ArgumentException
        // instead of a result.
        var refusal = await Assert.ThrowsAsync<ArgumentException>(() => service.ImportTokens(file));
        Assert.Equal("Your organisation does not have enough licenses to import the requested amount of tokens", refusal.Message);

        // So is a single RFID token through the checked call.
        var rfidRequest = new RfidTokenImportRequest(ServiceType.AdminConsole, "Admin")
        {
            OrgId = 1, TokenStoreId = d.Second.TokenStoreId, TokenProductId = rfid.TokenProductId, SerialNumber = "R1",
            Uid = Convert.ToBase64String([0xDE, 0xAD]), PermissionsClaimValue = TestApp.AllPermissions,
        };
        // The single RFID import fails with the same licence message as the file import.
        Assert.Equal(refusal.Message, (await Assert.ThrowsAsync<ArgumentException>(() => service.ImportRfidToken(rfidRequest))).Message);
        // No token of any kind was created by the refused imports.
        Assert.Empty(app.Db().Set<Token>());

        // The back-end imports, which have no licence check, create the tokens in the root store.
        await service.ImportRfidTokenNoPermissionsCheck(1, rfid.TokenProductId, "R2", Convert.ToBase64String([0xBE, 0xEF]));
        // The device secret is passed as raw bytes and saved unchanged, shown as hex "090807".
        await service.ImportDeviceFingerprintTokenNoPermissionsCheck(1, "DF1", [9, 8, 7]);
        // One context is kept for both reads, and the Include below loads each token's product.
        using var db = app.Db();
        var rfidToken = db.Set<RfidToken>().Single();
        // No store or condition was given, yet the token lands in the root store with the default
        // Ok condition.
        Assert.Equal(("R2", "BEEF", d.Root.TokenStoreId, d.Ok.TokenConditionId), (rfidToken.SerialNumber, Convert.ToHexString(rfidToken.Uid), rfidToken.TokenStoreId, rfidToken.TokenConditionId));
        var device = db.Set<DeviceFingerprintToken>().Include(x => x.TokenProduct).Single();
        // The device token's product is the device fingerprint product added above, identified by
        // its type.
        Assert.Equal(("DF1", "090807", d.Root.TokenStoreId, TokenProductType.DeviceFingerprintToken), (device.SerialNumber, Convert.ToHexString(device.Secret), device.TokenStoreId, device.TokenProduct.TokenProductType));

        // An organisation without a root store gets nothing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ImportDeviceFingerprintTokenNoPermissionsCheck(2, "DF2", [1]));
    }

    [Fact]
    public async Task RfidImportChecksPermissionAndDuplicatesBeforeTheLicence()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var service = app.Get<ITokenImportService>();
        // Builds an RFID import into the second store. Only the serial and the permission claim
        // vary between calls.
        RfidTokenImportRequest Request(string serial, string claim) => new(ServiceType.AdminConsole, "Admin")
        {
            OrgId = 1, TokenStoreId = d.Second.TokenStoreId, TokenProductId = d.Oath.TokenProductId, SerialNumber = serial,
            Uid = "AQI=", PermissionsClaimValue = claim,
        };

        // The claim names the root store while the request targets the second store, so the
        // permission check refuses it.
        Assert.Equal("You do not have permission to import tokens into this token store",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.ImportRfidToken(Request("R9", $"1/TKS~{d.Root.TokenStoreId}/0/IMT/TKS")))).Message);
        // With the claim now naming the second store, serial 100001 already exists. Neither call
        // reaches the licence check, so permission and duplicate checks come before it.
        Assert.Equal("This token has already been added to the token inventory",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.ImportRfidToken(Request("100001", $"1/TKS~{d.Second.TokenStoreId}/0/IMT/TKS")))).Message);
    }

    [Fact]
    public async Task TokenFileImportCountsTokensAlreadyInTheOrganisationAndChecksStoreAndConditionBehindTheLicence()
    {
        using var app = new TestApp();
        var d = await Seed(app, withTokens: false);
        var service = app.Get<ITokenImportService>();
        // Events are collected so the successful empty import can be checked by its last progress
        // message.
        var events = new List<ProgressEventArgs>();
        service.OnTaskProgress += (_, e) => events.Add(e);
        // An import request with no tokens in it. Only the target store and the claim vary.
        BulkTokenImportRequest Empty(int store, string claim) => new(ServiceType.AdminConsole, "Admin", "u1")
        {
            OrgId = 1, TokenProductId = d.Oath.TokenProductId, DestinationTokenStoreId = store, PermissionsClaimValue = claim,
        };

        // An empty file needs no licence while the organisation holds no token, so the checks
        // behind the licence answer.
        Assert.Equal("Token store not found", (await Assert.ThrowsAsync<ArgumentException>(() => service.ImportTokens(Empty(999, TestApp.AllPermissions)))).Message);
        // The claim names the root store while the request targets the second store, so permission
        // is refused.
        Assert.Equal("You do not have permission to import tokens into this token store",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.ImportTokens(Empty(d.Second.TokenStoreId, $"1/TKS~{d.Root.TokenStoreId}/0/IMT/TKS")))).Message);
        // With the matching claim the empty file passes all the checks and the import finishes.
        await service.ImportTokens(Empty(d.Second.TokenStoreId, $"1/TKS~{d.Second.TokenStoreId}/0/IMT/TKS"));
        // The final event carries the completion message and is marked finished.
        Assert.Equal(("Token import complete", true), (events.Last().Message, events.Last().Finished));

        // Without a default condition the import stops.
        using (var db = app.Db())
        {
            // Ok is the only default condition, so Single finds it. Clearing the flag leaves the
            // organisation with none.
            db.Set<TokenCondition>().Single(x => x.DefaultCondition).DefaultCondition = false;
            db.SaveChanges();
        }
        // The import now stops on the missing default condition, even with full permissions.
        Assert.Equal("Default token condition does not exist", (await Assert.ThrowsAsync<ArgumentException>(() => service.ImportTokens(Empty(d.Second.TokenStoreId, TestApp.AllPermissions)))).Message);

        // A token put straight into the database already exceeds the limit of no licence.
        await app.Add(new OathOtpToken(d.Oath.TokenProductId, d.Root.TokenStoreId, "100001", [1], 0, 1, false, d.Ok.TokenConditionId, null));
        // The file is still empty, but the one token now in the organisation makes the count
        // exceed the zero allowed. The count therefore includes tokens already held.
        Assert.Equal("Your organisation does not have enough licenses to import the requested amount of tokens",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.ImportTokens(Empty(d.Second.TokenStoreId, TestApp.AllPermissions)))).Message);
    }

    [Fact]
    public void HexSecretsOfATokenFileDecodeInEitherCaseAndRefuseOddLengthOrOtherCharacters()
    {
        // Upper and lower case hex digits both decode: "0a1Fff" gives 0x0A, 0x1F, 0xFF.
        Assert.Equal(new byte[] { 0x0A, 0x1F, 0xFF }, TokenImportService.ConvertHexStringIntoBytes("0a1Fff"));
        // An empty string gives an empty array, not an error.
        Assert.Empty(TokenImportService.ConvertHexStringIntoBytes(""));
        // Three characters cannot form whole bytes, so an odd length is refused before any
        // character is checked.
        Assert.Equal("Invalid hex string. Length not mulitple of two", Assert.Throws<ArgumentException>(() => TokenImportService.ConvertHexStringIntoBytes("abc")).Message);
        // "g" is outside 0-9 and a-f, so the pair "0g" is refused.
        Assert.Equal("Invalid character in hex string", Assert.Throws<ArgumentException>(() => TokenImportService.ConvertHexStringIntoBytes("0g")).Message);
    }

    // ---------------------------------------------------------------- J31 token notes

    [Fact]
    public async Task J31_TokenNotes()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var service = app.Get<ITokenNoteService>();
        var tokenId = d.Tokens[0].TokenId;
        // Builds a note on the first token. The claim defaults to full permissions unless a test
        // passes another.
        TokenCreateNoteRequest Note(string comment, string claim = TestApp.AllPermissions) =>
            new(ServiceType.AdminConsole, "Alice", "u1") { TokenId = tokenId, Comment = comment, PermissionsClaimValue = claim };

        // Two notes are created in order, "first" then "second".
        Assert.True((await service.CreateNote(Note("first"))).Success);
        Assert.True((await service.CreateNote(Note("second"))).Success);
        // A note on a different token is inserted directly, to show that listing filters by token.
        await app.Add(new TokenNote(d.Tokens[1].TokenId, 1, "Bob", "other token"));

        var notes = await service.GetTokenNotes(new TokenGetNotesRequest(ServiceType.AdminConsole, "Alice", "u1") { TokenId = tokenId, PermissionsClaimValue = TestApp.AllPermissions });
        // Only the first token's notes come back, newest first.
        Assert.Equal(["second", "first"], notes.Select(x => x.Comment));
        // Each note records the caller's name "Alice" and organisation 1, even though the request
        // sets no OrgId.
        Assert.All(notes, x => Assert.Equal(("Alice", 1), (x.CreatedBy, x.OrgId)));

        // notes.Last() is "first", the older note, because the list is newest first.
        var deleted = await service.DeleteNote(new TokenNoteDeletionRequest(ServiceType.AdminConsole, "Alice", "u1") { TokenNoteId = notes.Last().TokenNoteId, PermissionsClaimValue = TestApp.AllPermissions });
        Assert.True(deleted.Success);
        // The deleted note is gone; the note on the other token and "second" remain.
        Assert.Equal(["other token", "second"], app.Db().Set<TokenNote>().OrderBy(x => x.Comment).Select(x => x.Comment));

        // A comment of only spaces is refused through the result, not by an exception.
        var empty = await service.CreateNote(Note("  "));
        Assert.Equal((false, "Comment cannot be empty!"), (empty.Success, empty.ErrorMessage));
    }

    [Fact]
    public async Task NotesRefuseLongCommentsUnknownIdsAndClaimsWithoutTheirOperation()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var service = app.Get<ITokenNoteService>();
        var note = await app.Add(new TokenNote(d.Tokens[0].TokenId, 1, "Bob", "kept"));
        // A claim that, as the checks below show, allows listing notes but not creating or
        // deleting them.
        var readOnly = "1/*~0/0/RD/TOK";

        // 301 characters is one more than the 300 allowed.
        var tooLong = await service.CreateNote(new TokenCreateNoteRequest(ServiceType.AdminConsole, "A", "u") { TokenId = d.Tokens[0].TokenId, Comment = new string('x', 301), PermissionsClaimValue = TestApp.AllPermissions });
        Assert.Equal("Comment cannot exceed 300 characters!", tooLong.ErrorMessage);
        // The read-only claim cannot create a note; the refusal comes back in the result.
        var denied = await service.CreateNote(new TokenCreateNoteRequest(ServiceType.AdminConsole, "A", "u") { TokenId = d.Tokens[0].TokenId, Comment = "x", PermissionsClaimValue = readOnly });
        Assert.Equal("You are not authorized to add notes to this token", denied.ErrorMessage);
        // Token 999 does not exist, and creation reports it in the result.
        var unknown = await service.CreateNote(new TokenCreateNoteRequest(ServiceType.AdminConsole, "A", "u") { TokenId = 999, Comment = "x", PermissionsClaimValue = TestApp.AllPermissions });
        Assert.Equal("Token not found", unknown.ErrorMessage);

        // The read-only claim may list notes and sees the one note on the token.
        Assert.Single(await service.GetTokenNotes(new TokenGetNotesRequest(ServiceType.AdminConsole, "A", "u") { TokenId = d.Tokens[0].TokenId, PermissionsClaimValue = readOnly }));
        // A claim with another operation makes listing throw AuthorizationException, whereas
        // creation reports refusals in its result.
        await Assert.ThrowsAsync<ApplicationCore.Exceptions.AuthorizationException>(() => service.GetTokenNotes(new TokenGetNotesRequest(ServiceType.AdminConsole, "A", "u") { TokenId = d.Tokens[0].TokenId, PermissionsClaimValue = "1/*~0/0/AN/TOK" }));
        // Listing notes for an unknown token throws ArgumentException rather than returning an
        // empty list.
        Assert.Equal("Token not found", (await Assert.ThrowsAsync<ArgumentException>(() => service.GetTokenNotes(new TokenGetNotesRequest(ServiceType.AdminConsole, "A", "u") { TokenId = 999, PermissionsClaimValue = TestApp.AllPermissions }))).Message);

        // The read-only claim cannot delete. The message wording comes from the service.
        var notDeleted = await service.DeleteNote(new TokenNoteDeletionRequest(ServiceType.AdminConsole, "A", "u") { TokenNoteId = note.TokenNoteId, PermissionsClaimValue = readOnly });
        Assert.Equal("You are not authorized to add notes to this token record", notDeleted.ErrorMessage);
        // Note 999 does not exist, and the deletion reports it in the result.
        var missing = await service.DeleteNote(new TokenNoteDeletionRequest(ServiceType.AdminConsole, "A", "u") { TokenNoteId = 999, PermissionsClaimValue = TestApp.AllPermissions });
        Assert.Equal("Token note not found", missing.ErrorMessage);
        // Both refused deletions left the seeded note in place.
        Assert.Single(app.Db().Set<TokenNote>());
    }

    // ---------------------------------------------------------------- J32 token PINs

    private static async Task<(TokenAssignment Assignment, LocalIdentitySource Source)> AssignLocally(TestApp app, Data d, TokenProductType type = TokenProductType.RfidToken)
    {
        // A local identity source for organisation 1. Its organisation navigation is set to null!
        // while OrgId is set directly.
        var source = await app.Add(new LocalIdentitySource("Local", d.Org, false) { Organisation = null!, OrgId = 1 });
        // The user's id becomes the assignment's IdentitySourceUserUuid below, linking the token
        // to this user.
        var user = await app.Add(new User("Ann", "Lee", "ann@org.example", "1", 1, false, false, false, "ann@org.example"));
        // The token is assigned with PIN "1111" set 40 days ago, so a 30-day PIN lifetime treats
        // it as expired.
        var assignment = await app.Add(new TokenAssignment
        {
            OrgId = 1, IdentitySourceId = source.IdentitySourceId, IdentitySourceUserUuid = user.UserId.ToString(),
            TokenId = d.Tokens[0].TokenId, TokenProductType = type, Pin = "1111", PinSetDate = DateTime.UtcNow.AddDays(-40),
        });
        // The source is returned too, because PIN policy lookups take its id.
        return (assignment, source);
    }

    [Fact]
    public async Task J32_TokenPins()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var (assignment, source) = await AssignLocally(app, d);
        // An RFID policy that needs a PIN, and a PIN policy with a 30-day lifetime, both at
        // organisation level.
        await app.Add(new RfidTokenPolicy(1, "RFID", "", PolicyStatus.Enabled) { PinRequired = true },
            new PinPolicy(1, "PIN", "", PolicyStatus.Enabled) { PinLifeTimeInDays = 30 });
        var service = app.Get<ITokenPinService>();

        // Reset, with the PIN mailed to the user.
        var reset = await service.ResetTokenPin(new ResetTokenPinRequest(ServiceType.AdminConsole, "Admin", "u1")
        {
            TokenAssignmentId = assignment.TokenAssignmentId, Pin = "4321", UserMustChangePinDuringNextLogin = true,
            EmailPin = true, Email = "ann@org.example", EmailName = "Ann Lee", PermissionsClaimValue = TestApp.AllPermissions,
        });
        // The reset succeeds and reports its message in the result.
        Assert.Equal((true, "PIN reset successfully"), (reset.Success, reset.Message));
        var stored = app.Db().Set<TokenAssignment>().Single();
        // The new PIN is saved, and the change-at-next-login flag follows the request.
        Assert.Equal(("4321", true), (stored.Pin, stored.PinChangeAtNextLogin));
        // The PIN date is set to now, so the reset PIN is not expired.
        Assert.True(stored.PinSetDate > DateTime.UtcNow.AddMinutes(-1));
        // Exactly one mail is recorded under key 1 in the stub's SentMessages.
        var mail = Assert.Single(app.Stub<Stubs.EmailService>().SentMessages[1]);
        Assert.Equal("ann@org.example", mail.ToAddresses.Single().Address);
        // The greeting uses the given name "Ann", not the full EmailName.
        Assert.Contains("<p>Dear Ann,</p>", mail.Content);
        // The mail names the token serial 100001 and the address, as well as the PIN itself.
        Assert.Contains("token 100001 assigned to your account (ann@org.example)", mail.Content);
        Assert.Contains("Pin: 4321", mail.Content);

        // The server PIN (on the assignment as the caller's scope holds it), then the policy check
        // on it and on an empty PIN.
        await service.UpdateServerPin(await app.Get<IAsyncRepository<TokenAssignment>>().GetByIdAsync(assignment.TokenAssignmentId), "9876");
        // Reread from the database to see what UpdateServerPin saved.
        stored = app.Db().Set<TokenAssignment>().Single();
        // The server update saves the new PIN and clears the change-at-next-login flag set by the
        // reset.
        Assert.Equal(("9876", false), (stored.Pin, stored.PinChangeAtNextLogin));
        // The PIN is not empty and was set recently, so it complies.
        Assert.True((await service.CheckPinPolicyCompliance(stored)).Compliant);
        // Only the loaded entity changes; nothing is saved, and the compliance check reads this
        // value.
        stored.Pin = "";
        var failing = await service.CheckPinPolicyCompliance(stored);
        // With a PIN required by the RFID policy, an empty PIN fails with its own message.
        Assert.Equal((false, "PIN cannot be empty!"), (failing.Compliant, failing.ErrorMessage));

        // The RFID policy has PinRequired set, so a PIN is required for RFID tokens.
        Assert.True(await service.IsPinRequired(1, source.IdentitySourceId, TokenProductType.RfidToken));
        // No OATH policy is seeded, and for OATH tokens no PIN is required.
        Assert.False(await service.IsPinRequired(1, source.IdentitySourceId, TokenProductType.OathOtpToken));

        // Assignment 999 does not exist; the reset reports this with the usual prefix.
        var unknown = await service.ResetTokenPin(new ResetTokenPinRequest(ServiceType.AdminConsole, "Admin", "u1") { TokenAssignmentId = 999, Pin = "1", PermissionsClaimValue = TestApp.AllPermissions });
        Assert.Equal((false, "Resetting token PIN failed. Token assignment not found!"), (unknown.Success, unknown.Message));
    }

    [Fact]
    public async Task PinResetWithoutPermissionChangesNothing()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var (assignment, _) = await AssignLocally(app, d);

        // The claim covers only reading users, so the reset must be refused.
        var result = await app.Get<ITokenPinService>().ResetTokenPin(new ResetTokenPinRequest(ServiceType.AdminConsole, "Admin", "u1")
        {
            TokenAssignmentId = assignment.TokenAssignmentId, Pin = "4321", EmailPin = true, Email = "a@b", EmailName = "A",
            PermissionsClaimValue = "1/*~0/0/RD/USR",
        });
        // The refusal comes back in the result with the reset prefix.
        Assert.Equal((false, "Resetting token PIN failed. You are not authorized to reset the token PIN for this user"), (result.Success, result.Message));
        // The PIN is still the seeded "1111".
        Assert.Equal("1111", app.Db().Set<TokenAssignment>().Single().Pin);
        // The refused reset sent no mail, even though EmailPin was set.
        Assert.Empty(app.Stub<Stubs.EmailService>().SentMessages);
    }

    [Fact]
    public async Task PinPolicyOfTheIdentitySourceComesBeforeTheOrganisationsAndExpiresOldPins()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        // The assignment is for a grid card token, so the grid card policies below apply.
        var (assignment, source) = await AssignLocally(app, d, TokenProductType.GridCardToken);
        var service = app.Get<ITokenPinService>();
        // Grid card has policies at both organisation and source level. Device fingerprint has
        // only an organisation policy. PIN policies exist at both levels with lifetimes 0 and 30.
        await app.Add(new GridCardTokenPolicy(1, "Org", "", PolicyStatus.Enabled, pinRequired: true),
            new GridCardTokenPolicy(1, "Source", "", PolicyStatus.Enabled, pinRequired: false) { IdentitySourceId = source.IdentitySourceId },
            new DeviceFingerprintTokenPolicy(1, "Org", "", PolicyStatus.Enabled, pinRequired: true),
            new PinPolicy(1, "Org", "", PolicyStatus.Enabled) { PinLifeTimeInDays = 0 },
            new PinPolicy(1, "Source", "", PolicyStatus.Enabled) { PinLifeTimeInDays = 30, IdentitySourceId = source.IdentitySourceId });

        // The source's grid card policy needs no PIN, so even an empty one complies.
        Assert.False(await service.IsPinRequired(1, source.IdentitySourceId, TokenProductType.GridCardToken));
        // Changing the loaded assignment is enough: the compliance check takes the entity, not an
        // id.
        assignment.Pin = null;
        // A null PIN complies because the source's grid card policy needs none.
        Assert.True((await service.CheckPinPolicyCompliance(assignment)).Compliant);

        // Device fingerprint falls back to the organisation's policy, then the source's PIN
        // lifetime of 30 days expires the 40-day-old PIN; a recent one complies.
        Assert.True(await service.IsPinRequired(1, source.IdentitySourceId, TokenProductType.DeviceFingerprintToken));
        // The assignment now counts as a device fingerprint token, whose organisation policy needs
        // a PIN.
        assignment.TokenProductType = TokenProductType.DeviceFingerprintToken;
        assignment.Pin = "1111";
        // 40 days exceeds the source's 30-day lifetime, so the organisation's value of 0 is not
        // the one applied.
        var expired = await service.CheckPinPolicyCompliance(assignment);
        Assert.Equal((false, "PIN has expired"), (expired.Compliant, expired.ErrorMessage));
        // 29 days is inside the 30-day lifetime, so the PIN complies.
        assignment.PinSetDate = DateTime.UtcNow.AddDays(-29);
        Assert.True((await service.CheckPinPolicyCompliance(assignment)).Compliant);

        // No OATH token policy exists among those checked here. Compliance for OATH throws
        // NotSupportedException rather than returning a result.
        assignment.TokenProductType = TokenProductType.OathOtpToken;
        await Assert.ThrowsAsync<NotSupportedException>(() => service.CheckPinPolicyCompliance(assignment));
    }

    // ---------------------------------------------------------------- J33 token products

    [Fact]
    public async Task J33_TokenProducts()
    {
        using var app = new TestApp();
        // Nothing is seeded: the two products created below are the only ones.
        var service = app.Get<ITokenProductService>();

        // An OATH product with its algorithm, hash, digit count and interval, all read back below.
        await service.CreateTokenProduct(new OathOtpTokenProduct { DisplayName = "Key 6", Algorithm = "TOTP", HmacHash = "SHA256", OtpDigits = 6, TimeInterval = 30, SerialNumberRegEx = @"^\d{6}$" });
        // An RFID product with only a display name.
        await service.CreateTokenProduct(new RfidTokenProduct { DisplayName = "Card" });

        var products = app.Db().Set<TokenProduct>().OrderBy(x => x.TokenProductId).ToList();
        // Each product's type follows the class it was created from.
        Assert.Equal([(TokenProductType.OathOtpToken, "Key 6"), (TokenProductType.RfidToken, "Card")], products.Select(x => (x.TokenProductType, x.DisplayName)));

        // The OATH-specific fields are returned as they were given.
        var oath = await service.GetOathTokenProductById(products[0].TokenProductId);
        Assert.Equal(("TOTP", "SHA256", 6, 30), (oath.Algorithm, oath.HmacHash, oath.OtpDigits, oath.TimeInterval));

        // The id of a product of another type gives no OATH product.
        Assert.Null(await service.GetOathTokenProductById(products[1].TokenProductId));
    }

    // ---------------------------------------------------------------- J34 token stores

    [Fact]
    public async Task J34_TokenStores()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        // A third store with no tokens, which can therefore be deleted.
        var empty = await app.Add(new TokenStore { OrgId = 1 });
        var service = app.Get<ITokenStoreService>();

        // The CSV uses CRLF line ends and a reversed range 100003-100002. Together these name all
        // three seeded tokens.
        var result = await service.MoveTokens(new TokenStoreMoveTokensRequest(ServiceType.AdminConsole, "Admin", "u1")
        {
            SourceTokenStoreId = d.Root.TokenStoreId, DestinationTokenStoreId = d.Second.TokenStoreId, TokenProductId = d.Oath.TokenProductId,
            TokensSerialNumbersCsv = "100001\r\n100003-100002", PermissionsClaimValue = TestApp.AllPermissions,
        });
        // The move reports no error.
        Assert.False(result.Error);
        // All three tokens are now in the second store.
        Assert.Equal(3, app.Db().Set<Token>().Count(x => x.TokenStoreId == d.Second.TokenStoreId));

        // Deleting a store with no tokens succeeds.
        await service.DeleteTokenStore(new TokenStoreDeletionRequest(ServiceType.AdminConsole, "Admin", "u1") { TokenStoreId = empty.TokenStoreId, PermissionsClaimValue = TestApp.AllPermissions });
        // Only the root and second stores remain.
        Assert.Equal([d.Root.TokenStoreId, d.Second.TokenStoreId], app.Db().Set<TokenStore>().OrderBy(x => x.TokenStoreId).Select(x => x.TokenStoreId));

        // Store 999 does not exist; deletion throws rather than returning a result.
        var unknown = await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteTokenStore(new TokenStoreDeletionRequest(ServiceType.AdminConsole, "Admin", "u1") { TokenStoreId = 999, PermissionsClaimValue = TestApp.AllPermissions }));
        Assert.Equal("Token Store not found", unknown.Message);
    }

    [Fact]
    public async Task MoveIsAllOrNothingAndRefusesBadLinesOverlongRangesAndForeignStores()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var service = app.Get<ITokenStoreService>();
        // Moves from root to second for the OATH product. Only the CSV and the claim vary.
        Task<TokenStoreMoveTokensResult> Move(string csv, string claim = TestApp.AllPermissions) => service.MoveTokens(new TokenStoreMoveTokensRequest(ServiceType.AdminConsole, "Admin", "u1")
        {
            SourceTokenStoreId = d.Root.TokenStoreId, DestinationTokenStoreId = d.Second.TokenStoreId, TokenProductId = d.Oath.TokenProductId,
            TokensSerialNumbersCsv = csv, PermissionsClaimValue = claim,
        });

        // 100001 is valid, 100009 does not exist, "abc" is not a serial, and 100001-100004 spans
        // four serials while the source holds three.
        var partly = await Move("100001\n100009\nabc\n100001-100004");
        Assert.True(partly.Error);
        Assert.Equal("An error with one or more tokens has prevented the token move operation", partly.ErrorMessage);
        // Only lines with a fault are reported.
        Assert.Equal(["100009", "abc", "100001-100004"], partly.TokenStoreMoveTokensLineResults.Select(x => x.SerialNumberOrRange));
        // Each faulty line gets its own message, in the order of the input.
        Assert.Equal(["Token not found", "Invalid Serial Number", "Range exceeds the number of tokens in the source Token Store"],
            partly.TokenStoreMoveTokensLineResults.Select(x => x.ErrorMessage));

        // Three serials, so the range does not exceed the three tokens in the store, but 100004
        // does not exist.
        var range = await Move("100002-100004");
        // The range line gets a summary message, and its per-token results give the details.
        Assert.Equal("An error has occured in one or more tokens in this range", range.TokenStoreMoveTokensLineResults.Single().ErrorMessage);
        // Results for 100002 and 100003 have no message; only 100004 is reported.
        Assert.Equal([null, null, "Token not found"], range.TokenStoreMoveTokensLineResults.Single().RangeTokenResults.Select(x => x.ErrorMessage));

        // The claim names the source store, not the destination, so the move is refused.
        var denied = await Move("100001", $"1/TKS~{d.Root.TokenStoreId}/0/MVT/TKS");
        Assert.Equal("You are not authorized to move tokens to this Token Store", denied.ErrorMessage);
        // After all three refused moves, every token is still in the root store.
        Assert.All(app.Db().Set<Token>().ToList(), x => Assert.Equal(d.Root.TokenStoreId, x.TokenStoreId));
    }

    [Fact]
    public async Task StoreDeletionRefusesTheRootStoreAStoreWithTokensAndAClaimWithoutDelete()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        // A token in the second store makes that store non-empty.
        await app.Add(new OathOtpToken(d.Oath.TokenProductId, d.Second.TokenStoreId, "200001", [1], 0, 1, false, d.Ok.TokenConditionId, null));
        var service = app.Get<ITokenStoreService>();
        // Deletes a store by id. The claim defaults to full permissions.
        Task Delete(int id, string claim = TestApp.AllPermissions) => service.DeleteTokenStore(new TokenStoreDeletionRequest(ServiceType.AdminConsole, "Admin", "u1") { TokenStoreId = id, PermissionsClaimValue = claim });

        // The root store is refused whatever it holds.
        Assert.Equal("The Root Token Store cannot be deleted", (await Assert.ThrowsAsync<ArgumentException>(() => Delete(d.Root.TokenStoreId))).Message);
        // The second store is refused because it holds token 200001.
        Assert.Equal("This Store cannot be deleted as it still contains tokens", (await Assert.ThrowsAsync<ArgumentException>(() => Delete(d.Second.TokenStoreId))).Message);
        // A claim for the second store that lacks the delete operation throws
        // AuthorizationException, not ArgumentException.
        await Assert.ThrowsAsync<ApplicationCore.Exceptions.AuthorizationException>(() => Delete(d.Second.TokenStoreId, $"1/TKS~{d.Second.TokenStoreId}/0/RD/TKS"));
        // Both stores remain after the three refusals.
        Assert.Equal(2, app.Db().Set<TokenStore>().Count());
    }
}
