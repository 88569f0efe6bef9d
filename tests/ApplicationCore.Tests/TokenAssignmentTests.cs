/*
 * Tests the token assignment service against four kinds of user directory: the organisation's own
 * users, an Entra tenant, Okta and Salesforce. Each test builds its own TestApp, seeds it through
 * Seed, then sets up the stubbed directory and cloud services for its case. It subscribes to the
 * service's progress events with Listen before calling the service. Results are read from the
 * message and error flag of the last progress event, from the TokenAssignment rows in the
 * database, and from what the stubs hold afterwards. Directory-side assignment, unassignment and
 * activation reach the licence check and are refused there, so those tests assert that neither
 * side changed.
 */
using System.Drawing;
using System.Text;
using ApplicationCore.Entities;
using ApplicationCore.Entities.AzureAuthenticationMethods;
using ApplicationCore.Entities.Email;
using ApplicationCore.Enums;
using ApplicationCore.EventArguments;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;
using OtpNet;
using Stubs;
using Xunit;
using ZXing.CoreCompat.System.Drawing;

namespace ApplicationCore.Tests;

/// <summary>
/// Each test creates and disposes its own TestApp with using. Database rows and stub contents are
/// therefore built up inside one test and read back only by that test.
/// </summary>
public class TokenAssignmentTests
{
    /// <summary>
    /// This is the text the licence check refuses with. Progress events from assign and unassign
    /// carry it behind an "Error: " prefix, activation and TokenCanBeAssigned report it without the
    /// prefix, and the bulk runs throw it as an ArgumentException message.
    /// </summary>
    private const string LicenceRefusal = "License is not valid for token limit counts!";

    /// <summary>
    /// Every token store of organisation 1, but no user of any directory.
    /// </summary>
    private const string TokensOnly = "1/TKS~0/0/*/*";

    /// <summary>
    /// Ann's UPN is also the Okta login and the Salesforce username given in Seed. Because of that,
    /// each directory's QR code label for her reads Org:ann%40org.example.
    /// </summary>
    private const string Ann = "ann@org.example";
    /// <summary>
    /// Bob is known only to the Entra tenant and, in the Salesforce test, as user 005B. No
    /// own-directory user is created for him.
    /// </summary>
    private const string Bob = "bob@org.example";

    /// <summary>
    /// Organisation 1 (SafeID QR codes and app service on, registered with the app cloud), its
    /// default OTP policy, an OATH TOTP product, tokens 100001 to 100003 (time skew 1 to 3), and a
    /// local, an Entra (new API, premium), an Okta and a Salesforce directory. Ann and Bob are users
    /// of the Entra tenant, Okta user 00u1 is Ann and Salesforce user 005A is Ann.
    /// </summary>
    private sealed class Data
    {
        /// <summary>
        /// Seed fills these fields after each entity has been added, so the ids read from them are
        /// the generated ones that the stored rows use.
        /// </summary>
        public Organisation Org = null!;
        public TokenCondition Lost = null!;
        public OathOtpTokenProduct Oath = null!;
        public List<OathOtpToken> Tokens = null!;
        public IdentitySource Local = null!;
        public AzureAdIdentitySource Azure = null!;
        public OktaIdentitySource Okta = null!;
        public SalesForceIdentitySource SalesForce = null!;
        /// <summary>
        /// This is the stubbed Entra tenant for the Entra source. Tests add hardware tokens and
        /// software OATH methods to it directly and read back its tokens' user, enabled state and
        /// time skew.
        /// </summary>
        public AzureTenants.Tenant Tenant = null!;

        /// <summary>
        /// Returns the token id of the seeded token at a zero-based index. For example, T(0) is the
        /// token with serial 100001 and T(2) is the token with serial 100003.
        /// </summary>
        public int T(int i) => Tokens[i].TokenId;
    }

    /// <summary>
    /// Entities are added in dependency order. The token constructor takes the generated ids of the
    /// condition, store and product, so those three must be stored before the tokens are built. The
    /// organisation must be stored before its default OTP policy, and the identity sources before
    /// the stubs are keyed by their ids.
    /// </summary>
    private static async Task<Data> Seed(TestApp app)
    {
        var d = new Data
        {
            Org = new Organisation("Org", 1, false, false, "https://org.example/icon.png", "https://org.example/logo.png", true, true,
                "uc", "cac", "org", false, fromEmailAddress: "it@org.example", fromName: "IT") { OrganisationUuid = Guid.NewGuid() },
            Lost = new TokenCondition { Name = "Lost" },
            Oath = new OathOtpTokenProduct
            {
                DisplayName = "OATH", ManufacturerName = "Acme", ManufacturerCode = "ACM", ProductName = "Prod", ProductCode = "P",
                ModelName = "Model", ModelCode = "M", SerialNumberRegEx = @"^\d{6}$", Algorithm = "TOTP", HmacHash = "SHA1", OtpDigits = 6, TimeInterval = 30,
            },
        };
        // OK is the only condition that allows assignment, and it is the default. Tests switch a
        // token to the Lost condition from Data when they need assignment to be refused.
        var ok = new TokenCondition { Name = "OK", CanBeAssigned = true, DefaultCondition = true };
        var store = new TokenStore { OrgId = 1, DefaultStore = true };
        await app.Add(d.Org, ok, d.Lost, store, d.Oath);
        await app.Add(OtpTokenPolicy.GetDefaultOtpTokenPolicy(d.Org));
        // Secret byte b of token i is b*i+7. Token 1 gets 7, 8, …, 26, token 2 gets 7, 9, …, 45
        // and token 3 gets 7, 10, …, 64, so the three secrets differ and the largest byte, 64,
        // fits without overflow. Serials run from 100001 to 100003 and asset numbers from A1 to
        // A3.
        d.Tokens = Enumerable.Range(1, 3).Select(i => new OathOtpToken(d.Oath.TokenProductId, store.TokenStoreId, $"10000{i}",
            Enumerable.Range(0, 20).Select(b => (byte)(b * i + 7)).ToArray(), i, 1, false, ok.TokenConditionId, $"A{i}")).ToList();
        // The first token is passed on its own and the other two as an object array. This way each
        // of them is added as a separate entity.
        await app.Add(d.Tokens[0], d.Tokens.Skip(1).ToArray<object>());

        d.Local = new LocalIdentitySource("Local", d.Org, false) { Organisation = null };
        d.Azure = new AzureAdIdentitySource("Entra", 1, "app", "secret", "tenant", null, null, null, null, null, null, AzureMultitenantType.Disabled,
            false, true, true, true, null, null, false, false, EntraCloudType.Global, true);
        d.Okta = new OktaIdentitySource("Okta", 1, false, false, false, false, false);
        d.SalesForce = new SalesForceIdentitySource("Salesforce", 1, false, false, false, false, false);
        // All four directories belong to organisation 1. Tests tell them apart only by
        // IdentitySourceId.
        await app.Add(d.Local, d.Azure, d.Okta, d.SalesForce);

        // The cloud stub's entry for the organisation is keyed by the UUID set in the initializer
        // and holds the name, logo URL and icon URL. Value would throw if that UUID had not been
        // set.
        app.Stub<SafeIdAppCloudService>().Organisations[d.Org.OrganisationUuid!.Value] = ("Org", d.Org.ApplicationLogoUrl, d.Org.ApplicationIconUrl);
        // The tenant is looked up by the Entra source's id, which exists only after the Add above.
        // The object ids ann-id and bob-id are the user ids that assignments and hardware tokens
        // refer to.
        d.Tenant = app.Stub<AzureTenants>().For(d.Azure.IdentitySourceId);
        d.Tenant.Users.Add(new AzureAdUser(null) { Id = "ann-id", Upn = Ann, DisplayName = "Ann Lee", Mail = Ann });
        d.Tenant.Users.Add(new AzureAdUser(null) { Id = "bob-id", Upn = Bob, DisplayName = "Bob Roe", Mail = Bob });
        app.Stub<OktaService>().AddUser(d.Okta.IdentitySourceId, "00u1", new OktaUserProfile { Login = Ann, Email = "ann@mail.example", FirstName = "Ann" });
        app.Stub<SalesForceService>().AddUser(d.SalesForce.IdentitySourceId, new SalesForceUser { Id = "005A", Username = Ann, Email = "ann@mail.example", FirstName = "Ann" });
        return d;
    }

    /// <summary>
    /// The subscription fills the returned list as events arrive, so a test reads the list after
    /// each awaited call. Listen must run before the first call whose events a test checks.
    /// </summary>
    private static List<ProgressEventArgs> Listen(IUserTokenAssignmentService service)
    {
        var events = new List<ProgressEventArgs>();
        service.OnTaskProgress += (_, e) => events.Add(e);
        return events;
    }

    /// <summary>
    /// Message and error flag of the last progress event, which must be a finished one.
    /// </summary>
    private static (string, bool) Last(List<ProgressEventArgs> events)
    {
        // Indexing from the end throws when no event has arrived, which also fails the test. Only
        // the last event is checked, so earlier progress messages are ignored unless a test reads
        // them itself, as J39 does with events[0].
        Assert.True(events[^1].Finished);
        return (events[^1].Message, events[^1].Error);
    }

    /// <summary>
    /// Builds an activated OATH row for organisation 1; token is an index into the seeded tokens.
    /// externalId is the directory's own id for the token: an Okta factor id, a Salesforce token
    /// id, or, when alternative is set, an Entra software OATH method id. To make the directory
    /// lack the token, tests pass an id that the directory does not hold.
    /// </summary>
    private static TokenAssignment Assignment(Data d, IdentitySource source, string uuid, int token, string? externalId = null, bool alternative = false) =>
        new()
        {
            OrgId = 1, IdentitySourceId = source.IdentitySourceId, IdentitySourceUserUuid = uuid, TokenId = d.T(token), ExternalTokenId = externalId,
            TokenProductType = TokenProductType.OathOtpToken, Activated = true, AlternativeAssignmentProcess = alternative,
        };

    /// <summary>
    /// The tenant holds the token's serial, assigned to the user.
    /// </summary>
    private static void HoldInTenant(Data d, int token, string userId, bool enabled = true) =>
        d.Tenant.Tokens.Add(new AzureTenants.HardwareToken
        {
            Id = Guid.NewGuid().ToString(), SerialNumber = d.Tokens[token].SerialNumber, UserId = userId, Enabled = enabled,
            Manufacturer = "Acme", Model = "Model",
        });

    /// <summary>
    /// The otpauth text of the QR code PNG that the last progress event reports.
    /// </summary>
    private static string LastQrCode(List<ProgressEventArgs> events)
    {
        // The last event's report must be a GetQrCodeImageBase64StringResult, or the cast throws.
        // Its Base64 text decodes to the bytes of a PNG image.
        using var stream = new MemoryStream(Convert.FromBase64String(((GetQrCodeImageBase64StringResult)events[^1].TaskReport).QrCodeImageBase64String));
        using var bitmap = (Bitmap)Image.FromStream(stream);
        // ZXing reads the QR code from the bitmap and returns the otpauth URI. The tests compare
        // that URI by prefix: the issuer and account label first, then the secret parameter.
        return new BarcodeReader().Decode(bitmap).Text;
    }

    /// <summary>
    /// Builds the secret parameter the way the QR URI carries it: Base32 of the token secret with
    /// the padding removed. A seeded 20-byte secret has 160 bits, which is exactly 32 Base32
    /// characters, so these tokens have nothing to trim.
    /// </summary>
    private static string SecretOf(Data d, int token) => "secret=" + Base32Encoding.ToString(d.Tokens[token].Secret).TrimEnd('=');

    /// <summary>
    /// Builds the key under which the cloud stub records installed tokens. It combines the
    /// organisation UUID, the user's id in the directory and the token id. Entra tests pass Ann's
    /// UPN, Okta tests pass 00u1 and Salesforce tests pass 005A.
    /// </summary>
    private static string OwnershipId(Data d, string userUuid, int token) =>
        SafeIdToken.getTokenOwnershipId(d.Org.OrganisationUuid!.Value, userUuid, d.T(token));

    /// <summary>
    /// Adds Ann as a user of the own directory. Her rows there store her numeric UserId, as text,
    /// in IdentitySourceUserUuid.
    /// </summary>
    private static Task<User> AddAnn(TestApp app) => app.Add(new User("Ann", "Lee", Ann, "1", 1, false, false, false, "ann"));

    /// <summary>
    /// Returns the messages the email stub recorded under key 1, or an empty list when nothing was
    /// sent. Assert.Single and Assert.Empty therefore work on it in both cases.
    /// </summary>
    private static List<EmailMessage> Mail(TestApp app) =>
        app.Stub<EmailService>().SentMessages.TryGetValue(1, out var messages) ? messages : [];

    // ---------------------------------------------------------------- J38 own directory

    [Fact]
    public async Task J38_OwnDirectoryAssignment()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var user = await AddAnn(app);
        var service = app.Get<IUserTokenAssignmentService>();

        // The local function returns a fresh request on every call, so each identification mode
        // below sets its own fields on its own object.
        OperatorTokenAssignmentRequest Assign() => new(ServiceType.AdminConsole, "Admin", "a1")
        {
            PermissionsClaimValue = TestApp.AllPermissions, OrgId = 1, UserId = user.UserId,
        };
        var byId = Assign();
        byId.TokenIdentifierType = TokenIdentifierType.TokenId;
        byId.TokenId = d.T(0);
        // A lookup by serial number needs the token product as well as the serial.
        var bySerial = Assign();
        bySerial.TokenIdentifierType = TokenIdentifierType.SerialNumber;
        bySerial.SerialNumber = "100002";
        bySerial.TokenProductId = d.Oath.TokenProductId;
        // Asset number A3 resolves to the third seeded token, T(2).
        var byAsset = Assign();
        byAsset.TokenIdentifierType = TokenIdentifierType.AssetNumber;
        byAsset.AssetNumber = "A3";
        // The second assignment of the same token keeps its one row, which the unassignment frees.
        await service.AssignTokenToUser(byId);
        await service.AssignTokenToUser(byId);
        await service.AssignTokenToUser(bySerial);
        await service.AssignTokenToUser(byAsset);
        // The unassignment names T(0) by token id. The rows made through the serial and asset
        // lookups stay.
        await service.UnassignTokenFromUser(new OperatorTokenUnassignmentRequest(ServiceType.AdminConsole, "Admin", "a1")
        {
            PermissionsClaimValue = TestApp.AllPermissions, UserId = user.UserId, TokenId = d.T(0),
        });

        var rows = app.Db().Set<TokenAssignment>().OrderBy(x => x.TokenId).ToList();
        // Rows are ordered by token id, so the expected list is T(1) then T(2). T(0) is gone after
        // the unassignment, and its second assignment left no extra row.
        Assert.Equal([d.T(1), d.T(2)], rows.Select(x => x.TokenId));
        // A row in the own directory points at the local source, stores the user id as text, is
        // activated and is typed as OATH.
        Assert.All(rows, x => Assert.Equal((d.Local.IdentitySourceId, user.UserId.ToString(), true, TokenProductType.OathOtpToken),
            (x.IdentitySourceId, x.IdentitySourceUserUuid, x.Activated, x.TokenProductType)));

        // No seeded user has id 999, so the user lookup throws an ArgumentException.
        var unknown = Assign();
        unknown.UserId = 999;
        Assert.Equal("User not found", (await Assert.ThrowsAsync<ArgumentException>(() => service.AssignTokenToUser(unknown))).Message);
    }

    [Fact]
    public async Task OperatorAssignmentChecksUserTokenConditionAndOtp()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var user = await AddAnn(app);
        var service = app.Get<IUserTokenAssignmentService>();
        {
            var db = app.Db();
            // Token 2, serial 100003, is switched to Lost so that the condition refusal can be
            // reached.
            var lost = db.Set<Token>().Single(x => x.TokenId == d.T(2));
            lost.TokenConditionId = d.Lost.TokenConditionId;
            await db.SaveChangesAsync();
        }

        // The claim defaults to all permissions and the OTP to none, so each request differs only
        // in the case under test.
        OperatorTokenAssignmentRequest Request(int tokenId, string claim = TestApp.AllPermissions, string? otp = null) => new(ServiceType.AdminConsole, "Admin", "a1")
        {
            PermissionsClaimValue = claim, OrgId = 1, UserId = user.UserId, TokenIdentifierType = TokenIdentifierType.TokenId, TokenId = tokenId, OtpCode = otp,
        };

        // Each of these requests breaks one rule: the tokens-only claim, the unknown token id 999,
        // and the token in Lost condition. Each is refused with its own exception type and
        // message.
        Assert.Equal("You are not authorized to assign Tokens to this user",
            (await Assert.ThrowsAsync<AuthorizationException>(() => service.AssignTokenToUser(Request(d.T(0), TokensOnly)))).Message);
        Assert.Equal("Token not found!", (await Assert.ThrowsAsync<ApplicationException>(() => service.AssignTokenToUser(Request(999)))).Message);
        Assert.Equal("This token cannot be assigned as its current condition is set to Lost",
            (await Assert.ThrowsAsync<ApplicationException>(() => service.AssignTokenToUser(Request(d.T(2))))).Message);
        // This code is computed for one hour ahead, which is 120 steps of thirty seconds away from
        // the current one, so the service rejects it as incorrect.
        var wrong = new Totp(d.Tokens[0].Secret).ComputeTotp(DateTime.UtcNow.AddHours(1));
        Assert.Equal("OTP Code incorrect", (await Assert.ThrowsAsync<ArgumentException>(() => service.AssignTokenToUser(Request(d.T(0), otp: wrong)))).Message);
        // None of the refused requests left a row behind.
        Assert.Empty(app.Db().Set<TokenAssignment>());

        // The right code proves possession and the token is assigned.
        await service.AssignTokenToUser(Request(d.T(1), otp: new Totp(d.Tokens[1].Secret).ComputeTotp()));
        // Only T(1), the token with the correct code, was assigned.
        Assert.Equal(d.T(1), app.Db().Set<TokenAssignment>().Single().TokenId);

        var unassign = new OperatorTokenUnassignmentRequest(ServiceType.AdminConsole, "Admin", "a1")
        {
            PermissionsClaimValue = TestApp.AllPermissions, UserId = user.UserId, TokenId = d.T(0),
        };
        // T(0) was never assigned to Ann in this test, so unassigning it fails with an
        // ArgumentException.
        Assert.Equal("Token not assigned to user!", (await Assert.ThrowsAsync<ArgumentException>(() => service.UnassignTokenFromUser(unassign))).Message);
        unassign.TokenId = d.T(1);
        unassign.PermissionsClaimValue = TokensOnly;
        // With the tokens-only claim, the unassignment of a real assignment is refused.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.UnassignTokenFromUser(unassign));
        // The refused unassignment kept its row.
        Assert.Single(app.Db().Set<TokenAssignment>());
    }

    [Fact]
    public async Task UnassignTokenFollowsTheAssignmentsDirectory()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var user = await AddAnn(app);
        var okta = app.Stub<OktaService>();
        // Okta holds only factor live for 00u1. The ids gone and 0Htgone are held by neither Okta
        // nor Salesforce.
        okta.AddFactor(d.Okta.IdentitySourceId, "00u1", new OktaFactor { Id = "live", FactorType = "token:software:totp" });
        var local = Assignment(d, d.Local, user.UserId.ToString(), 0);
        var oktaLive = Assignment(d, d.Okta, "00u1", 1, "live");
        var oktaGone = Assignment(d, d.Okta, "00u1", 2, "gone");
        // Token 2 is assigned in both Okta and Salesforce, each time under an id that its
        // directory does not hold.
        var salesForceGone = Assignment(d, d.SalesForce, "005A", 2, "0Htgone");
        await app.Add(local, oktaLive, oktaGone, salesForceGone);
        var service = app.Get<IUserTokenAssignmentService>();
        var events = Listen(service);

        // The request carries only the row id and the claim. The service finds the directory and
        // the user from the row itself.
        Task Unassign(TokenAssignment a) => service.UnassignToken(new TokenUnassignmentRequest(ServiceType.AdminConsole, "Admin", "a1")
        {
            PermissionsClaimValue = TestApp.AllPermissions, TokenAssingmentId = a.TokenAssignmentId,
        });

        // The local one goes through the operator unassignment; assignments whose token the
        // directory no longer holds are only dropped here.
        await Unassign(local);
        await Unassign(oktaGone);
        // Removing a row whose token the directory no longer holds is reported as a completed
        // unassignment, not as an error.
        Assert.Equal(("Token Unassignment Complete", false), Last(events));
        await Unassign(salesForceGone);
        Assert.Equal(("Token Unassignment Complete", false), Last(events));

        // A token Okta still holds is unassigned there, which counts against the licence.
        await Unassign(oktaLive);
        Assert.Equal(("Error: " + LicenceRefusal, true), Last(events));
        // Three unassignments removed their rows. The refused one left its row as the only one
        // remaining.
        Assert.Equal([oktaLive.TokenAssignmentId], app.Db().Set<TokenAssignment>().Select(x => x.TokenAssignmentId));
        // The factor live is still in Okta, so the refusal changed neither side.
        Assert.Single(await okta.GetOktaUserTokens(d.Okta, "00u1"));
    }

    [Fact]
    public async Task TokenCanBeAssignedChecksEverythingBeforeTheLicence()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        // Bob already holds token 1, serial 100002, in Entra; the already-assigned case needs
        // this.
        await app.Add(Assignment(d, d.Azure, "bob-id", 1));
        {
            var db = app.Db();
            // Token 2, serial 100003, is put in the Lost condition.
            db.Set<Token>().Single(x => x.TokenId == d.T(2)).TokenConditionId = d.Lost.TokenConditionId;
            await db.SaveChangesAsync();
        }
        var service = app.Get<IUserTokenAssignmentService>();

        // The defaults describe a request that passes every check except the licence: the Entra
        // source, Ann's UPN, SKU acm/m/p and all permissions. The lower-case acm/m/p still matches
        // the product's codes ACM, M and P in the order manufacturer, model, product.
        async Task<(bool, string)> Answer(string serial, int? source = null, string sku = "acm/m/p", string claim = TestApp.AllPermissions)
        {
            var answer = await service.TokenCanBeAssigned(new TokenCanBeAssignedRequest(ServiceType.AdminConsole, "Admin", "a1")
            {
                PermissionsClaimValue = claim, IdentitySourceId = source ?? d.Azure.IdentitySourceId, Upn = Ann, SkuString = sku, SerialNumber = serial,
            });
            // Unauthorized and Message are read by reflection from the answer's runtime type.
            // Every case in this test, including the not-found ones, comes back with Unauthorized
            // set to true.
            return ((bool)answer.GetType().GetProperty("Unauthorized")!.GetValue(answer)!, (string)answer.GetType().GetProperty("Message")!.GetValue(answer)!);
        }

        // Each answer breaks one input: an unknown directory id, an Okta directory, a two-part
        // SKU, an unknown product part, serial 100009 that no token has, and the Lost token
        // 100003, which gets the general error text.
        Assert.Equal((true, "User Directory not found"), await Answer("100001", source: 999));
        Assert.Equal((true, "User Directory type is not Azure"), await Answer("100001", source: d.Okta.IdentitySourceId));
        Assert.Equal((true, "Manufacturer And Sku String malformed"), await Answer("100001", sku: "ACM/M"));
        Assert.Equal((true, "Token product not found!"), await Answer("100001", sku: "ACM/M/X"));
        Assert.Equal((true, "Token not found!"), await Answer("100009"));
        Assert.Equal((true, "An unexpected error occured whilst checking token assignment status"), await Answer("100003"));
        // Serial 100002 is held by Bob, and the tokens-only claim is refused for Ann.
        Assert.Equal((true, "Token already assigned!"), await Answer("100002"));
        Assert.Equal((true, "You are not authorized to assgin tokens to this user"), await Answer("100001", claim: TokensOnly));

        // Everything else passes: the licence check, last, refuses.
        Assert.Equal((true, LicenceRefusal), await Answer("100001"));
    }

    [Fact]
    public async Task ActivationOfAnAssignmentIsCountedAgainstTheLicence()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        // Token 0 is in the tenant for Ann but disabled, and her row is inactive, so an activation
        // would have something to change.
        HoldInTenant(d, 0, "ann-id", enabled: false);
        var azure = Assignment(d, d.Azure, "ann-id", 0);
        azure.Activated = false;
        // This Okta row is activated at the end of the test only to reach the
        // NotSupportedException.
        var okta = Assignment(d, d.Okta, "00u1", 1, "f1");
        await app.Add(azure, okta);
        var service = app.Get<IUserTokenAssignmentService>();
        var events = Listen(service);

        Task Activate(TokenAssignment a, string claim = TestApp.AllPermissions) => service.Activate(
            new TokenAssignmentActivationRequest(ServiceType.AdminConsole, "Admin", "a1") { PermissionsClaimValue = claim, TokenAssingmentId = a.TokenAssignmentId });

        // The permission refusal is reported in the event without an Error: prefix, as the licence
        // refusal is.
        await Activate(azure, TokensOnly);
        Assert.Equal(("You are not authorized to activate this users tokens", true), Last(events));
        await Activate(azure);
        Assert.Equal((LicenceRefusal, true), Last(events));
        // After the licence refusal both sides stay inactive: the tenant token is still disabled
        // and the row is still not activated.
        Assert.False(d.Tenant.Tokens.Single().Enabled);
        Assert.False(app.Db().Set<TokenAssignment>().Single(x => x.TokenAssignmentId == azure.TokenAssignmentId).Activated);

        // Only directory assignments of Entra are activated.
        await Assert.ThrowsAsync<NotSupportedException>(() => Activate(okta));
    }

    [Fact]
    public async Task AssignmentQrEmailAndAppInstallFollowTheAssignmentsDirectory()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var user = await AddAnn(app);
        // The tenant holds token 0 for Ann, which the QR code, the email and the install on the
        // Entra row all depend on.
        HoldInTenant(d, 0, "ann-id");
        var entra = Assignment(d, d.Azure, "ann-id", 0);
        // This own-directory row exists only to reach the NotSupportedException on QR codes.
        var local = Assignment(d, d.Local, user.UserId.ToString(), 1);
        await app.Add(entra, local);
        var service = app.Get<IUserTokenAssignmentService>();
        var events = Listen(service);
        const string claim = TestApp.AllPermissions;

        await service.GenerateQrCode(new TokenAssignmentQrCodeRequest(ServiceType.AdminConsole, "Admin", "a1") { PermissionsClaimValue = claim, TokenAssingmentId = entra.TokenAssignmentId });
        Assert.Equal(("SafeID QR Code Generated", false), Last(events));
        // The label is the organisation name followed by Ann's UPN with the @ percent-encoded; the
        // token's secret comes next.
        Assert.StartsWith("otpauth://totp/Org:ann%40org.example?" + SecretOf(d, 0), LastQrCode(events));

        await service.EmailQrCode(new TokenAssignmentQrCodeEmailRequest(ServiceType.AdminConsole, "Admin", "a1")
        {
            PermissionsClaimValue = claim, TokenAssingmentId = entra.TokenAssignmentId, Email = "ann@mail.example", EmailName = "Ann",
        });
        Assert.Equal(("SafeID QR Code Sent", false), Last(events));
        // Exactly one mail was sent, to the requested address, under the QR code subject.
        var mail = Assert.Single(Mail(app));
        Assert.Equal(("SafeID Token QR Code", "ann@mail.example"), (mail.Subject, mail.ToAddresses.Single().Address));
        // The mail body carries the same secret parameter as the QR URI.
        Assert.Contains(SecretOf(d, 0), mail.Content);

        await service.SafeIdAppInstall(new TokenAssignmentSafeIdAppTokenInstallRequest(ServiceType.AdminConsole, "Admin", "a1")
        {
            PermissionsClaimValue = claim, TokenAssingmentId = entra.TokenAssignmentId, Email = "ann@mail.example", EmailName = "Ann",
        });
        Assert.Equal(("Token Installed on SafeID App Successfully", false), Last(events));
        var cloud = app.Stub<SafeIdAppCloudService>();
        // For Entra the installed identity is Ann's UPN, and the ownership id is built from the
        // UPN as well.
        Assert.Equal(Ann, cloud.InstalledTokens[OwnershipId(d, Ann, 0)].Identity);

        // The own directory has no SafeID QR codes.
        await Assert.ThrowsAsync<NotSupportedException>(() =>
            service.GenerateQrCode(new TokenAssignmentQrCodeRequest(ServiceType.AdminConsole, "Admin", "a1") { PermissionsClaimValue = claim, TokenAssingmentId = local.TokenAssignmentId }));
    }

    [Fact]
    public async Task SoftwareOathAssignmentsAreCheckedAgainstTheirMethodInTheTenant()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        // Ann has only method m1, so the row held (m1) is found and the rows with m2 and m3 are
        // not.
        d.Tenant.SoftwareOathMethods["ann-id"] = [new AzureSoftwareOathAuthenticationMethod { Id = "m1" }];
        // These rows carry Entra software OATH method ids instead of being matched to tenant
        // hardware tokens by serial.
        var held = Assignment(d, d.Azure, "ann-id", 0, "m1", alternative: true);
        var gone = Assignment(d, d.Azure, "ann-id", 1, "m2", alternative: true);
        var goneToo = Assignment(d, d.Azure, "ann-id", 2, "m3", alternative: true);
        await app.Add(held, gone, goneToo);
        var service = app.Get<IUserTokenAssignmentService>();
        var events = Listen(service);

        Task Qr(TokenAssignment a) => service.GenerateQrCode(new TokenAssignmentQrCodeRequest(ServiceType.AdminConsole, "Admin", "a1")
        {
            PermissionsClaimValue = TestApp.AllPermissions, TokenAssingmentId = a.TokenAssignmentId,
        });
        Task Remove(TokenAssignment a) => service.SafeIdAppTokenRemoval(new TokenAssignmentSafeIdAppTokenRemovalRequest(ServiceType.AdminConsole, "Admin", "a1")
        {
            PermissionsClaimValue = TestApp.AllPermissions, TokenAssingmentId = a.TokenAssignmentId,
        });

        await Qr(held);
        Assert.Equal(("SafeID QR Code Generated", false), Last(events));
        Assert.StartsWith("otpauth://totp/Org:ann%40org.example?" + SecretOf(d, 0), LastQrCode(events));

        // The token is installed first so that the removal has an installed token to take away.
        await service.SafeIdAppInstall(new TokenAssignmentSafeIdAppTokenInstallRequest(ServiceType.AdminConsole, "Admin", "a1")
        {
            PermissionsClaimValue = TestApp.AllPermissions, TokenAssingmentId = held.TokenAssignmentId,
        });
        await Remove(held);
        Assert.Equal(("Token Removed from SafeID App Successfully", false), Last(events));
        // The removal is recorded once, under the ownership id built from Ann's UPN and token 0.
        Assert.Equal(OwnershipId(d, Ann, 0), Assert.Single(app.Stub<SafeIdAppCloudService>().RemovedTokens).TokenOwnershipId);

        // An assignment whose method the tenant no longer holds is dropped.
        await Qr(gone);
        // Both failing calls report the error through the event rather than by throwing.
        Assert.Equal(("Error: Token not assigned to user in Azure", true), Last(events));
        await Remove(goneToo);
        Assert.Equal(("Error: Token not assigned to user in Azure", true), Last(events));
        // The failing QR call and the failing removal each dropped their own row, leaving only
        // held.
        Assert.Equal([held.TokenAssignmentId], app.Db().Set<TokenAssignment>().Select(x => x.TokenAssignmentId));
    }

    [Fact]
    public async Task RemovingAllAssignmentsOfATokenKeepsThoseThatFailOrAreNotListed()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        // This second Entra source is left out of the source list passed to the removal below.
        var otherEntra = await app.Add(new AzureAdIdentitySource("Entra 2", 1, "app", "secret", "tenant", null, null, null, null, null, null,
            AzureMultitenantType.Disabled, false, false, false, true, null, null, false, false, EntraCloudType.Global, true));
        // Token 0 is held in the tenant for Ann, as Okta factor f1 for 00u1 and as Salesforce
        // token 0Ht1 for 005A, so these three removals can succeed.
        HoldInTenant(d, 0, "ann-id");
        var okta = app.Stub<OktaService>();
        okta.AddFactor(d.Okta.IdentitySourceId, "00u1", new OktaFactor { Id = "f1" });
        var salesForce = app.Stub<SalesForceService>();
        salesForce.AddToken(d.SalesForce.IdentitySourceId, new SalesForceToken { Id = "0Ht1", UserId = "005A", TokenProductType = TokenProductType.OathOtpToken });
        // Okta has no user 00u2, so removing this row fails and the row stays.
        var oktaFailing = Assignment(d, d.Okta, "00u2", 0, "f-none");
        // The second Entra source's row stays because that source is not in the list.
        var notListed = Assignment(d, otherEntra, "ann-id", 0);
        await app.Add(Assignment(d, d.Azure, "ann-id", 0), Assignment(d, d.Okta, "00u1", 0, "f1"), Assignment(d, d.SalesForce, "005A", 0, "0Ht1"),
            oktaFailing, notListed);

        // The token is loaded through the specification with its assignments and product. The
        // removal works from this loaded object.
        var token = await app.Get<IAsyncRepository<Token>>().FirstOrDefaultAsync(new TokenWithAssignmentsAndTokenProductByTokenIdSpecification(d.T(0)));
        // Only the sources named in this list are handled.
        var result = await app.Get<IUserTokenAssignmentService>().RemoveAllTokenAssignmentsFromToken(token,
            [d.Azure, d.Okta, d.SalesForce], false, "a1", null);

        // One failure makes the whole result unsuccessful, even though three of the removals went
        // through.
        Assert.Equal((false, "One of more token assignments could not be removed."), (result.Success, result.ErrorMessage));
        // The rows that remain are the failed one and the unlisted one, in the order they were
        // added.
        Assert.Equal([oktaFailing.TokenAssignmentId, notListed.TokenAssignmentId],
            app.Db().Set<TokenAssignment>().OrderBy(x => x.TokenAssignmentId).Select(x => x.TokenAssignmentId));
        // Successful removals also clear the directory side: the tenant token no longer has a
        // user, and the Okta factor and the Salesforce token are gone.
        Assert.Null(d.Tenant.Tokens.Single().UserId);
        Assert.Empty(await okta.GetOktaUserTokens(d.Okta, "00u1"));
        Assert.Empty(await salesForce.GetSalesForceTokensByUserId(d.SalesForce, "005A"));
    }

    // ---------------------------------------------------------------- J39 Azure AD

    [Fact]
    public async Task J39_AzureAdAssignment()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        // Token 1, serial 100002, is in the tenant for Ann and disabled, and it has a matching
        // row. It is the target of the unassignment and the activation below.
        HoldInTenant(d, 1, "ann-id", enabled: false);
        await app.Add(Assignment(d, d.Azure, "ann-id", 1));
        var service = app.Get<IUserTokenAssignmentService>();
        var events = Listen(service);
        var azure = d.Azure.IdentitySourceId;

        // Assignment, unassignment and activation are counted against the licence: no licence can
        // pass, so each is refused and neither the tenant nor the database changes.
        await service.AssignTokenToAzureAdUser(new AzureAdTokenAssignmentRequest(ServiceType.AdminConsole, "Admin", "a1", null)
        {
            PermissionsClaimValue = TestApp.AllPermissions, OrgId = 1, IdentitySourceId = azure, Upn = Ann, TokenIdentifierType = TokenIdentifierType.TokenId, TokenId = d.T(0),
        });
        // The first event announces the start of the process, and the last one carries the
        // refusal.
        Assert.Equal("Started Assignment Process", events[0].Message);
        Assert.Equal(("Error: " + LicenceRefusal, true), Last(events));
        // This unassignment names the token by serial only and comes from the user console.
        await service.UnassignTokenFromAzureAdUser(new AzureAdTokenUnassignmentRequest(ServiceType.UserConsole, "Admin", "a1", null)
        {
            PermissionsClaimValue = TestApp.AllPermissions, OrgId = 1, IdentitySourceId = azure, Upn = Ann, SerialNumber = "100002",
        });
        Assert.Equal(("Error: " + LicenceRefusal, true), Last(events));
        var activation = new TokenActivationRequest(ServiceType.AdminConsole, "Admin", "a1")
        {
            PermissionsClaimValue = TestApp.AllPermissions, OrgId = 1, IdentitySourceId = azure, Identifier = Ann, SerialNumber = "100002", ManufacturerName = "Acme",
        };
        await service.ActivateToken(activation);
        // Activation reports the licence refusal without the Error: prefix.
        Assert.Equal((LicenceRefusal, true), Last(events));
        // The tenant still holds 100002 for ann-id, disabled, so neither the assignment nor the
        // unassignment nor the activation reached it.
        Assert.Equal(("100002", "ann-id", false), d.Tenant.Tokens.Select(x => (x.SerialNumber, x.UserId, x.Enabled)).Single());
        // The only row is still the one for T(1).
        Assert.Equal(d.T(1), app.Db().Set<TokenAssignment>().Single().TokenId);

        // A user the tenant does not know is refused before the licence.
        activation.Identifier = "nobody@org.example";
        await service.ActivateToken(activation);
        // The unknown user is reported without the Error: prefix, the same way the activation's
        // licence refusal is.
        Assert.Equal(("User not found in Azure", true), Last(events));
    }

    [Fact]
    public async Task EntraQrEmailAndAppInstallNeedTheTokenAssignedInTheTenant()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        // Tokens 0 and 1 are held in the tenant for Ann, and no rows are added. These calls
        // therefore depend on the tenant alone.
        HoldInTenant(d, 0, "ann-id");
        HoldInTenant(d, 1, "ann-id");
        var service = app.Get<IUserTokenAssignmentService>();
        var events = Listen(service);
        var azure = d.Azure.IdentitySourceId;
        const string claim = TestApp.AllPermissions;

        // This request finds the token by serial and tenant manufacturer, and the user by UPN.
        await service.GenerateAdTokenSafeIdQrCode(new AzureAdTokenSafeIdQrCodeRequest(ServiceType.AdminConsole, "Admin", "a1", null)
        {
            PermissionsClaimValue = claim, OrgId = 1, IdentitySourceId = azure, Upn = Ann, SerialNumber = "100001", AzureTokenManufacturer = "Acme",
        });
        Assert.Equal(("SafeID QR Code Generated", false), Last(events));
        Assert.StartsWith("otpauth://totp/Org:ann%40org.example?" + SecretOf(d, 0), LastQrCode(events));

        // This request names the user by object id and the token by token id instead.
        await service.EmailAdTokenSafeIdQrCode(new AzureAdTokenSafeIdQrCodeEmailRequest(ServiceType.AdminConsole, "Admin", "a1", null)
        {
            PermissionsClaimValue = claim, OrgId = 1, IdentitySourceId = azure, UserUuid = "ann-id", TokenId = d.T(1), Email = "ann@mail.example", EmailName = "Ann",
        });
        Assert.Equal(("SafeID QR Code Sent", false), Last(events));
        Assert.Contains(SecretOf(d, 1), Assert.Single(Mail(app)).Content);

        // Both tokens are installed so that removing one of them can be seen to leave the other.
        foreach (var token in new[] { 0, 1 })
        {
            await service.InstallAdTokenOnSafeIdApp(new AzureAdTokenSafeIdAppTokenInstallRequest(ServiceType.AdminConsole, "Admin", "a1", null)
            {
                PermissionsClaimValue = claim, OrgId = 1, IdentitySourceId = azure, Upn = Ann, TokenId = d.T(token),
            });
            Assert.Equal(("Token Installed on SafeID App Successfully", false), Last(events));
        }
        await service.RemoveAdTokenFromSafeIdApp(new AzureAdTokenSafeIdAppTokenRemovalRequest(ServiceType.AdminConsole, "Admin", "a1", null)
        {
            PermissionsClaimValue = claim, OrgId = 1, IdentitySourceId = azure, Upn = Ann, TokenId = d.T(0), SerialNumber = "100001",
        });
        Assert.Equal(("Token Removed from SafeID App Successfully", false), Last(events));
        // Only token 1's ownership id is still installed after the removal of token 0.
        Assert.Equal([OwnershipId(d, Ann, 1)], app.Stub<SafeIdAppCloudService>().InstalledTokens.Keys);

        // A token the tenant does not hold for the user, an unknown user, a claim without the user.
        await service.GenerateAdTokenSafeIdQrCode(new AzureAdTokenSafeIdQrCodeRequest(ServiceType.AdminConsole, "Admin", "a1", null)
        {
            PermissionsClaimValue = claim, OrgId = 1, IdentitySourceId = azure, Upn = Ann, TokenId = d.T(2),
        });
        // T(2), serial 100003, is not in the tenant at all.
        Assert.Equal(("Error: Token not assigned to user in Azure", true), Last(events));
        await service.InstallAdTokenOnSafeIdApp(new AzureAdTokenSafeIdAppTokenInstallRequest(ServiceType.AdminConsole, "Admin", "a1", null)
        {
            PermissionsClaimValue = claim, OrgId = 1, IdentitySourceId = azure, Upn = "nobody@org.example", TokenId = d.T(0),
        });
        Assert.Equal(("Error: User not found in Azure", true), Last(events));
        await service.EmailAdTokenSafeIdQrCode(new AzureAdTokenSafeIdQrCodeEmailRequest(ServiceType.AdminConsole, "Admin", "a1", null)
        {
            PermissionsClaimValue = TokensOnly, OrgId = 1, IdentitySourceId = azure, Upn = Ann, TokenId = d.T(0), Email = "ann@mail.example", EmailName = "Ann",
        });
        Assert.Equal(("Error: You are not authorized to create QR Codes for this user", true), Last(events));
        // The refused email added nothing to the one message sent earlier.
        Assert.Single(Mail(app));
    }

    [Fact]
    public async Task EntraOlderApiQrCodeByUserIdNamesTheFoundUser()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var db = app.Db();
        // The stored source is switched to the older API. HoldInTenant below still feeds the same
        // tenant stub.
        db.Set<AzureAdIdentitySource>().Single().UseNewApi = false;
        await db.SaveChangesAsync();
        HoldInTenant(d, 0, "ann-id");
        var service = app.Get<IUserTokenAssignmentService>();
        var events = Listen(service);

        // The request names Ann by object id, yet the QR label carries the UPN that was found for
        // that id.
        await service.GenerateAdTokenSafeIdQrCode(new AzureAdTokenSafeIdQrCodeRequest(ServiceType.AdminConsole, "Admin", "a1", null)
        {
            PermissionsClaimValue = TestApp.AllPermissions, OrgId = 1, IdentitySourceId = d.Azure.IdentitySourceId, UserUuid = "ann-id", TokenId = d.T(0),
        });
        Assert.StartsWith("otpauth://totp/Org:ann%40org.example?" + SecretOf(d, 0), LastQrCode(events));
    }

    [Fact]
    public async Task EntraOathSyncRebuildsAssignmentsFromTheTenant()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        // Token 0 is active for Ann and token 1 is disabled for Bob.
        HoldInTenant(d, 0, "ann-id");
        HoldInTenant(d, 1, "bob-id", enabled: false);
        // Serial 100003 is in the tenant without a user, and ABC matches no seeded token.
        d.Tenant.Tokens.Add(new AzureTenants.HardwareToken { SerialNumber = "100003" });
        d.Tenant.Tokens.Add(new AzureTenants.HardwareToken { SerialNumber = "ABC", UserId = "ann-id" });
        // Ann has method m1. Of the three rows added below, old-id names a user the tenant lacks,
        // held matches m1, and the third names a method that does not exist.
        d.Tenant.SoftwareOathMethods["ann-id"] = [new AzureSoftwareOathAuthenticationMethod { Id = "m1" }];
        var held = Assignment(d, d.Azure, "ann-id", 2, "m1", alternative: true);
        await app.Add(Assignment(d, d.Azure, "old-id", 2), held, Assignment(d, d.Azure, "ann-id", 2, "m-gone", alternative: true));
        var service = app.Get<IUserTokenAssignmentService>();
        var events = Listen(service);
        var request = new IdentitySourceOathTokensSyncRequest(ServiceType.AdminConsole, "Admin", "a1", null)
        {
            PermissionsClaimValue = TestApp.AllPermissions, IdentitySourceId = d.Azure.IdentitySourceId,
        };

        await service.SyncIdentitySourceOathTokens(request);

        Assert.Equal(("Token Sync Complete - 3 Tokens Synced. 1 Invalid diamond token assignment record(s) removed.", false), Last(events));
        var rows = app.Db().Set<TokenAssignment>().OrderBy(x => x.TokenId).ToList();
        // The rebuilt rows mirror the tenant. Token 0 is active for Ann; token 1 is inactive for
        // Bob because his tenant token is disabled; both have their UPN filled in. Token 2
        // survives only as Ann's method row with no UPN.
        Assert.Equal([(d.T(0), "ann-id", true, false, Ann), (d.T(1), "bob-id", false, false, Bob), (d.T(2), "ann-id", true, true, null)],
            rows.Select(x => (x.TokenId, x.IdentitySourceUserUuid, x.Activated, x.AlternativeAssignmentProcess, x.Upn)));
        // The source records that the sync has run.
        Assert.NotNull(app.Db().Set<AzureAdIdentitySource>().Single().LastOathSync);

        request.PermissionsClaimValue = TokensOnly;
        // The refused sync throws instead of reporting through an event.
        Assert.Equal("You are not authorized to sync User Directory",
            (await Assert.ThrowsAsync<AuthorizationException>(() => service.SyncIdentitySourceOathTokens(request))).Message);
    }

    [Fact]
    public async Task BulkRunsRefuseOnTheLicenceButTotpSyncResyncsEachRequestThatResolvesToAHeldToken()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        // A batch for the OATH product whose serial range, 100000 to 100099, covers every seeded
        // serial.
        await app.Add(new TokenBatch { BatchName = "B", TokenProductId = d.Oath.TokenProductId, StartSerialNumber = 100000, EndSerialNumber = 100099, DateOfBirth = DateTime.UtcNow });
        // The tenant holds 100001 and 100003 for Ann. Serial 100002 is not in it at all.
        HoldInTenant(d, 0, "ann-id");
        HoldInTenant(d, 2, "ann-id");
        var service = app.Get<IUserTokenAssignmentService>();
        var events = Listen(service);
        var azure = d.Azure.IdentitySourceId;

        // Bulk assignment, activation and unassignment refuse before they look at any request.
        List<BulkTokenRequest> Requests() => [new() { Upn = Ann, SerialNumber = "100002", ManufacturerCode = "ACM", ProductCode = "P", ModelCode = "M" }];
        // Each bulk call is made without a permissions claim and throws the licence message.
        foreach (var bulk in new Func<Task>[]
                 {
                     () => service.BulkAdTokenAssignment(new AzureAdBulkTokenAssignmentRequest(ServiceType.AdminConsole, "Admin", "a1", null) { OrgId = 1, IdentitySourceId = azure, BulkTokenRequests = Requests() }),
                     () => service.BulkAdTokenActivation(new AzureAdBulkTokenActivationRequest(ServiceType.AdminConsole, "Admin", "a1", null) { OrgId = 1, IdentitySourceId = azure, BulkTokenRequests = Requests() }),
                     () => service.BulkAdTokenUnassignment(new AzureAdBulkTokenUnassignmentRequest(ServiceType.AdminConsole, "Admin", "a1", null) { OrgId = 1, IdentitySourceId = azure, BulkTokenRequests = Requests() }),
                 })
        {
            // Clearing the list before each call lets Assert.Single count only that call's events:
            // one event, which is not finished.
            events.Clear();
            Assert.Equal(LicenceRefusal, (await Assert.ThrowsAsync<ArgumentException>(bulk)).Message);
            Assert.False(Assert.Single(events).Finished);
        }
        // The tenant still holds only 100001 and 100003, so no bulk call changed it.
        Assert.Equal(["100001", "100003"], d.Tenant.Tokens.Select(x => x.SerialNumber));

        // The TOTP resync runs each request.
        BulkTokenRequest Request(string id, string upn, string serial, string model = "M") =>
            new() { RequestId = id, Upn = upn, SerialNumber = serial, ManufacturerCode = "acm ", ProductCode = "P", ModelCode = model };
        // Manufacturer code "acm " with its trailing space still matches ACM, since r1 succeeds.
        // r2 asks for Bob's 100002, which is not in the tenant; r3 gives model X, which no product
        // has; r4 gives serial 100009, which no token has.
        var request = new AzureAdBulkTokenResyncRequest(ServiceType.AdminConsole, "Admin", "a1", null)
        {
            PermissionsClaimValue = TestApp.AllPermissions, OrgId = 1, IdentitySourceId = d.Azure.IdentitySourceId, TokenIdentifierType = TokenIdentifierType.SerialNumber,
            BulkTokenRequests = [Request("r1", Ann, "100001"), Request("r2", Bob, "100002"), Request("r3", Ann, "100003", model: "X"), Request("r4", Ann, "100009")],
        };

        await service.AzureBulkTotpTokenSync(request);

        Assert.Equal(("Bulk Resync complete", false), Last(events));
        var report = (BulkTokensActionResult)events[^1].TaskReport;
        // Four requests were processed: one succeeded (r1) and three failed.
        Assert.Equal((4, 1, 3), (report.NumberOfRequestsProcessed, report.NumberOfSuccessfulRequests, report.NumberOfFailedRequests));
        // Failures are sorted by request id before the comparison, so their order in the report
        // does not matter.
        Assert.Equal([("r2", "Token not assigned to user in Azure"), ("r3", "Token Product not found"), ("r4", "Token not found")],
            report.FailedBulkTokenActionResults.Select(x => (x.RequestId, x.Error)).OrderBy(x => x.RequestId));
        // r1 resynced 100001, whose time skew is now 1. Serial 100003 failed in r3 and keeps its
        // skew of 0.
        Assert.Equal([1, 0], d.Tenant.Tokens.Select(x => x.TimeSkew));

        request.PermissionsClaimValue = TokensOnly;
        request.BulkTokenRequests = [Request("r5", Ann, "100003")];
        await service.AzureBulkTotpTokenSync(request);
        // With the tokens-only claim, r5 fails inside the report instead of throwing.
        Assert.Equal("You are not authorized to sync this user's Token", ((BulkTokensActionResult)events[^1].TaskReport).FailedBulkTokenActionResults.Single().Error);
        // Serial 100003's skew is unchanged by the refused request.
        Assert.Equal(0, d.Tenant.Tokens[1].TimeSkew);
    }

    [Fact]
    public async Task EntraMigrationMovesActiveUnsharedAssignmentsToTheNewApi()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        {
            var db = app.Db();
            // The source is put on the older API with stored credentials, which the migration
            // later clears.
            var source = db.Set<AzureAdIdentitySource>().Single();
            (source.UseNewApi, source.UserName, source.Password) = (false, "svc@org.example", "pw");
            await db.SaveChangesAsync();
        }
        // Token 1, disabled for Bob, is what blocks the drill.
        HoldInTenant(d, 0, "ann-id");
        HoldInTenant(d, 1, "bob-id", enabled: false);
        var service = app.Get<IUserTokenAssignmentService>();
        var events = Listen(service);
        // With Drill set, the run only reports readiness, and the source stays on the older API.
        var request = new EntraIdentitySourceApiMigrationRequest(ServiceType.AdminConsole, "Admin", "a1", null)
        {
            PermissionsClaimValue = TestApp.AllPermissions, IdentitySourceId = d.Azure.IdentitySourceId, Drill = true,
        };

        // An inactive token keeps the directory on the old API.
        await service.MigrateEntraIdsToNewApi(request);
        // A drill that is not ready still finishes with the error flag unset.
        Assert.Equal(("Migration Drill Complete. NOT ready for migration. Some assignment(s) within your tenant would prevent migration", false), Last(events));
        var drill = (EntraApiMigrationResult)events[^1].TaskReport;
        Assert.Equal((false, 1), (drill.MigrationComplete, drill.TotalNumberOfInactiveTokens));
        // The CSV of tokens that would not migrate ends, after a CRLF, with Bob's row: serial,
        // manufacturer code, product code, model code, UPN and reason.
        Assert.EndsWith("\r\n100002,ACM,P,M,bob@org.example,Inactive tokens cannot be migrated to new system",
            Encoding.UTF8.GetString(Convert.FromBase64String(drill.TokensNotMigratedCsvBase64)));
        Assert.False(app.Db().Set<AzureAdIdentitySource>().Single().UseNewApi);

        // Enabling Bob's token removes the only blocker, and the real run then migrates both
        // tokens.
        d.Tenant.Tokens[1].Enabled = true;
        request.Drill = false;
        await service.MigrateEntraIdsToNewApi(request);
        Assert.Equal(("Migration Complete", false), Last(events));
        Assert.Equal((true, 2), (((EntraApiMigrationResult)events[^1].TaskReport).MigrationComplete, ((EntraApiMigrationResult)events[^1].TaskReport).TotalNumberOfTokensMigrated));
        var migrated = app.Db().Set<AzureAdIdentitySource>().Single();
        // Migration switches the source to the new API and clears the user name and password.
        Assert.Equal((true, null, null), (migrated.UseNewApi, migrated.UserName, migrated.Password));
        // Rows now exist for tokens 0 and 1 under the tenant's object ids, although no rows
        // existed before the run.
        Assert.Equal([(d.T(0), "ann-id"), (d.T(1), "bob-id")], app.Db().Set<TokenAssignment>().OrderBy(x => x.TokenId).Select(x => ValueTuple.Create(x.TokenId, x.IdentitySourceUserUuid)));

        request.IdentitySourceId = d.Okta.IdentitySourceId;
        // A non-Entra source is rejected by its type with an ArgumentException.
        Assert.Equal("Identity source in request is not of the type Entra",
            (await Assert.ThrowsAsync<ArgumentException>(() => service.MigrateEntraIdsToNewApi(request))).Message);
    }

    // ---------------------------------------------------------------- J40 Okta

    [Fact]
    public async Task J40_OktaAssignment()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var okta = app.Stub<OktaService>();
        // Okta holds two factors for 00u1: f1, a software TOTP, and f2, an HOTP.
        okta.AddFactor(d.Okta.IdentitySourceId, "00u1", new OktaFactor { Id = "f1", FactorType = "token:software:totp" });
        okta.AddFactor(d.Okta.IdentitySourceId, "00u1", new OktaFactor { Id = "f2", FactorType = "token:hotp" });
        // This RFID token uses token 0's store and condition. Its row below has a PIN and no
        // external id, so Okta knows nothing of it.
        var rfidProduct = await app.Add(new RfidTokenProduct { DisplayName = "RFID" });
        var rfid = await app.Add(new RfidToken(rfidProduct.TokenProductId, d.Tokens[0].TokenStoreId, "R1", [1], 1, d.Tokens[0].TokenConditionId));
        var f1 = Assignment(d, d.Okta, "00u1", 0, "f1");
        // f-stale is not one of Okta's factors.
        var stale = Assignment(d, d.Okta, "00u1", 1, "f-stale");
        await app.Add(f1, stale, new TokenAssignment
        {
            OrgId = 1, IdentitySourceId = d.Okta.IdentitySourceId, IdentitySourceUserUuid = "00u1", TokenId = rfid.TokenId, TokenProductType = TokenProductType.RfidToken, Pin = "1234",
        });
        var service = app.Get<IUserTokenAssignmentService>();
        var events = Listen(service);

        // Assignment and unassignment are counted against the licence and refused.
        await service.AssignTokenToOktaUser(new OktaTokenAssignmentRequest(ServiceType.AdminConsole, "Admin", "a1")
        {
            PermissionsClaimValue = TestApp.AllPermissions, OrgId = 1, IdentitySourceId = d.Okta.IdentitySourceId, OktaUserId = "00u1", TokenIdentifierType = TokenIdentifierType.TokenId, TokenId = d.T(2),
        });
        // Both the assignment and the unassignment are refused with the Error: prefix.
        Assert.Equal(("Error: " + LicenceRefusal, true), Last(events));
        await service.UnassignTokenFromOktaUser(new OktaTokenUnassignmentRequest(ServiceType.UserConsole, "Admin", "a1")
        {
            PermissionsClaimValue = TestApp.AllPermissions, OrgId = 1, IdentitySourceId = d.Okta.IdentitySourceId, OktaUserId = "00u1", OktaTokenId = "f1",
        });
        Assert.Equal(("Error: " + LicenceRefusal, true), Last(events));
        // The bulk requests below carry no permissions claim and throw the licence message.
        List<BulkTokenRequest> Requests() => [new() { Upn = Ann, SerialNumber = "100003", ManufacturerCode = "ACM", ProductCode = "P", ModelCode = "M" }];
        Assert.Equal(LicenceRefusal, (await Assert.ThrowsAsync<ArgumentException>(() => service.BulkOktaTokenAssignment(
            new OktaBulkTokenAssignmentRequest(ServiceType.AdminConsole, "Admin", "a1") { OrgId = 1, IdentitySourceId = d.Okta.IdentitySourceId, BulkTokenRequests = Requests() }))).Message);
        Assert.Equal(LicenceRefusal, (await Assert.ThrowsAsync<ArgumentException>(() => service.BulkOktaTokenUnassignment(
            new OktaBulkTokenUnassignmentRequest(ServiceType.AdminConsole, "Admin", "a1") { OrgId = 1, IdentitySourceId = d.Okta.IdentitySourceId, BulkTokenRequests = Requests() }))).Message);
        // The refusals left both factors in Okta.
        Assert.Equal(2, (await okta.GetOktaUserTokens(d.Okta, "00u1")).Count);

        // The user's tokens: Okta's factors with the serials of their assignments, then the tokens
        // only this server holds; an assignment whose factor Okta dropped is removed.
        var tokens = await service.GetOktaUserTokens(d.Okta, "00u1");
        // f1 takes serial 100001 and the token id from its row. f2 has no row, so its serial reads
        // UNKNOWN. The RFID entry comes from the local row: it has no Okta id, serial R1, and
        // PinSet true because its row has a PIN.
        Assert.Equal([("f1", "100001", (int?)d.T(0), false), ("f2", "UNKNOWN", null, false), (null, "R1", null, true)],
            tokens.Select(x => (x.Id, x.SerialNumber, x.TokenId, x.PinSet)));
        // The RFID entry's factor type is its product's display name.
        Assert.Equal("RFID", tokens[2].FactorType);
        Assert.DoesNotContain(app.Db().Set<TokenAssignment>(), x => x.TokenAssignmentId == stale.TokenAssignmentId);
        // Listing the tokens removed the stale row and left the f1 row and the RFID row.
        Assert.Equal(2, app.Db().Set<TokenAssignment>().Count());

        // A user Okta does not know has no tokens there.
        Assert.Empty(await service.GetOktaUserTokens(d.Okta, "00u9"));
    }

    [Fact]
    public async Task OktaQrEmailAndAppInstallNeedTheFactorInOkta()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var okta = app.Stub<OktaService>();
        // Okta holds only f1. f-dropped is not among its factors.
        okta.AddFactor(d.Okta.IdentitySourceId, "00u1", new OktaFactor { Id = "f1" });
        var held = Assignment(d, d.Okta, "00u1", 0, "f1");
        var dropped = Assignment(d, d.Okta, "00u1", 1, "f-dropped");
        await app.Add(held, dropped);
        var service = app.Get<IUserTokenAssignmentService>();
        var events = Listen(service);
        var ids = d.Okta.IdentitySourceId;
        const string claim = TestApp.AllPermissions;

        // Okta's own QR request names the user and the token, not the row.
        await service.GenerateOktaSafeIdQrCode(new OktaTokenSafeIdQrCodeRequest(ServiceType.AdminConsole, "Admin", "a1") { PermissionsClaimValue = claim, OrgId = 1, IdentitySourceId = ids, OktaUserId = "00u1", TokenId = d.T(0) });
        Assert.Equal(("SafeID QR Code Generated", false), Last(events));
        Assert.StartsWith("otpauth://totp/Org:ann%40org.example?" + SecretOf(d, 0), LastQrCode(events));

        // The email goes through the row-based request, whose success text uses a lower-case
        // "sent".
        await service.EmailQrCode(new TokenAssignmentQrCodeEmailRequest(ServiceType.AdminConsole, "Admin", "a1")
        {
            PermissionsClaimValue = claim, TokenAssingmentId = held.TokenAssignmentId, Email = "ann@mail.example", EmailName = "Ann",
        });
        Assert.Equal(("SafeID QR Code sent", false), Last(events));
        Assert.Contains(SecretOf(d, 0), Assert.Single(Mail(app)).Content);

        await service.SafeIdAppInstall(new TokenAssignmentSafeIdAppTokenInstallRequest(ServiceType.AdminConsole, "Admin", "a1") { PermissionsClaimValue = claim, TokenAssingmentId = held.TokenAssignmentId });
        Assert.Equal(("Token Installed on SafeID App Successfully", false), Last(events));
        var cloud = app.Stub<SafeIdAppCloudService>();
        // For Okta the installed identity is the profile email, while the ownership id uses the
        // Okta user id 00u1.
        Assert.Equal("ann@mail.example", cloud.InstalledTokens[OwnershipId(d, "00u1", 0)].Identity);
        await service.RemoveOktaTokenFromSafeIdApp(new OktaTokenSafeIdAppTokenRemovalRequest(ServiceType.AdminConsole, "Admin", "a1") { PermissionsClaimValue = claim, OrgId = 1, IdentitySourceId = ids, OktaUserId = "00u1", TokenId = d.T(0) });
        Assert.Equal(("Token Removed from SafeID App Successfully", false), Last(events));
        // The removal leaves nothing installed and records one removal.
        Assert.Empty(cloud.InstalledTokens);
        Assert.Single(cloud.RemovedTokens);

        // A token Okta no longer holds for the user: its assignment goes; an unknown user; a
        // claim without the user.
        await service.GenerateOktaSafeIdQrCode(new OktaTokenSafeIdQrCodeRequest(ServiceType.AdminConsole, "Admin", "a1") { PermissionsClaimValue = claim, OrgId = 1, IdentitySourceId = ids, OktaUserId = "00u1", TokenId = d.T(1) });
        // The error is reported through the event rather than thrown.
        Assert.Equal(("Error: Token not assigned to user in Okta", true), Last(events));
        // The failed QR call dropped the row for f-dropped and kept held.
        Assert.Equal([held.TokenAssignmentId], app.Db().Set<TokenAssignment>().Select(x => x.TokenAssignmentId));
        await service.InstallOktaTokenOnSafeIdApp(new OktaTokenSafeIdAppTokenInstallRequest(ServiceType.AdminConsole, "Admin", "a1") { PermissionsClaimValue = claim, OrgId = 1, IdentitySourceId = ids, OktaUserId = "00u9", TokenId = d.T(0) });
        // Okta has no user 00u9.
        Assert.Equal(("Error: User not found in Okta", true), Last(events));
        await service.EmailOktaSafeIdQrCode(new OktaTokenSafeIdQrCodeEmailRequest(ServiceType.AdminConsole, "Admin", "a1") { PermissionsClaimValue = TokensOnly, OrgId = 1, IdentitySourceId = ids, OktaUserId = "00u1", TokenId = d.T(0), Email = "x@mail.example", EmailName = "X" });
        Assert.Equal(("Error: You are not authorized to create QR Codes for this user", true), Last(events));
        // The refused email added no second message.
        Assert.Single(Mail(app));
    }

    [Fact]
    public async Task OktaSyncDropsAssignmentsOfUsersOktaNoLongerHas()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        // Okta holds no factors in this test, yet this row survives because 00u1 is a user Okta
        // knows.
        var kept = Assignment(d, d.Okta, "00u1", 0, "f1");
        // The Entra row for user 00u9 belongs to another directory, and the Okta sync leaves it
        // alone.
        await app.Add(kept, Assignment(d, d.Okta, "00u9", 1, "f9"), Assignment(d, d.Azure, "00u9", 1));
        var service = app.Get<IUserTokenAssignmentService>();
        var events = Listen(service);
        var request = new IdentitySourceOathTokensSyncRequest(ServiceType.AdminConsole, "Admin", "a1", null)
        {
            PermissionsClaimValue = TestApp.AllPermissions, IdentitySourceId = d.Okta.IdentitySourceId,
        };

        await service.SyncIdentitySourceOathTokens(request);

        Assert.Equal(("Token Sync Complete", false), Last(events));
        // Only the Okta row for the unknown user 00u9 was removed.
        Assert.Equal([(d.Okta.IdentitySourceId, "00u1"), (d.Azure.IdentitySourceId, "00u9")],
            app.Db().Set<TokenAssignment>().OrderBy(x => x.TokenAssignmentId).Select(x => ValueTuple.Create(x.IdentitySourceId, x.IdentitySourceUserUuid)));

        // The own directory does not sync.
        request.IdentitySourceId = d.Local.IdentitySourceId;
        // The own directory is rejected with an ArgumentException before any sync runs.
        Assert.Equal("User Directory does not support sync", (await Assert.ThrowsAsync<ArgumentException>(() => service.SyncIdentitySourceOathTokens(request))).Message);
    }

    // ---------------------------------------------------------------- J41 Salesforce

    [Fact]
    public async Task J41_SalesForceAssignment()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        var salesForce = app.Stub<SalesForceService>();
        // Bob is added as Salesforce user 005B; user 005A comes from Seed.
        salesForce.AddUser(d.SalesForce.IdentitySourceId, new SalesForceUser { Id = "005B", Username = Bob, FirstName = "Bob" });
        // Salesforce holds 0Ht1 and 0Ht2 for 005A and 0Ht3 for 005B. 0Ht1 carries its own product
        // display name.
        salesForce.AddToken(d.SalesForce.IdentitySourceId, new SalesForceToken { Id = "0Ht1", UserId = "005A", TokenProductType = TokenProductType.OathOtpToken, TokenProductDisplayName = "Theirs" });
        salesForce.AddToken(d.SalesForce.IdentitySourceId, new SalesForceToken { Id = "0Ht2", UserId = "005A", TokenProductType = TokenProductType.OathOtpToken });
        salesForce.AddToken(d.SalesForce.IdentitySourceId, new SalesForceToken { Id = "0Ht3", UserId = "005B", TokenProductType = TokenProductType.OathOtpToken });
        var first = Assignment(d, d.SalesForce, "005A", 0, "0Ht1");
        var third = Assignment(d, d.SalesForce, "005B", 2, "0Ht3");
        // 0Ht-stale is not a Salesforce token.
        var stale = Assignment(d, d.SalesForce, "005A", 1, "0Ht-stale");
        await app.Add(first, third, stale);
        var service = app.Get<IUserTokenAssignmentService>();
        var events = Listen(service);
        var ids = d.SalesForce.IdentitySourceId;

        // Assignment and unassignment are counted against the licence and refused.
        await service.AssignTokenToSalesForceUser(new SalesForceTokenAssignmentRequest(ServiceType.AdminConsole, "Admin", "a1")
        {
            PermissionsClaimValue = TestApp.AllPermissions, OrgId = 1, IdentitySourceId = ids, SalesForceUserId = "005A", TokenIdentifierType = TokenIdentifierType.TokenId, TokenId = d.T(1),
        });
        // Both the assignment and the unassignment are refused with the Error: prefix.
        Assert.Equal(("Error: " + LicenceRefusal, true), Last(events));
        await service.UnassignTokenFromSalesForceUser(new SalesForceTokenUnassignmentRequest(ServiceType.AdminConsole, "Admin", "a1")
        {
            PermissionsClaimValue = TestApp.AllPermissions, OrgId = 1, IdentitySourceId = ids, SalesForceUserId = "005A", SalesForceTokenId = "0Ht1",
        });
        Assert.Equal(("Error: " + LicenceRefusal, true), Last(events));
        List<BulkTokenRequest> Requests() => [new() { Upn = Ann, SerialNumber = "100002", ManufacturerCode = "ACM", ProductCode = "P", ModelCode = "M" }];
        Assert.Equal(LicenceRefusal, (await Assert.ThrowsAsync<ArgumentException>(() => service.BulkSalesForceTokenAssignment(
            new SalesForceBulkTokenAssignmentRequest(ServiceType.AdminConsole, "Admin", "a1") { OrgId = 1, IdentitySourceId = ids, BulkTokenRequests = Requests() }))).Message);
        Assert.Equal(LicenceRefusal, (await Assert.ThrowsAsync<ArgumentException>(() => service.BulkSalesForceTokenUnassignment(
            new SalesForceBulkTokenUnassignmentRequest(ServiceType.AdminConsole, "Admin", "a1") { OrgId = 1, IdentitySourceId = ids, BulkTokenRequests = Requests() }))).Message);
        // The refusals left all three Salesforce tokens in place.
        Assert.Equal(3, (await salesForce.GetSalesForceTokens(d.SalesForce, null, 10, 1)).SalesForceObjects.Count);

        // One user's tokens, with the serials of their assignments; the stale assignment goes.
        var tokens = await service.GetSalesForceUserTokens(d.SalesForce, "005A");
        // 0Ht1 takes serial 100001 and the token id from its row. 0Ht2 has no row, so its serial
        // reads UNKNOWN.
        Assert.Equal([("0Ht1", "100001", (int?)d.T(0)), ("0Ht2", "UNKNOWN", null)], tokens.Select(x => (x.Id, x.SerialNumber, x.TokenId)));
        // Listing 005A's tokens removed the stale row and kept 005B's row for 0Ht3.
        Assert.Equal([first.TokenAssignmentId, third.TokenAssignmentId], app.Db().Set<TokenAssignment>().OrderBy(x => x.TokenAssignmentId).Select(x => x.TokenAssignmentId));

        // The org's token list, a page at a time, with the local data of assigned tokens.
        var page = (await service.GetSalesForceTokens(d.SalesForce, null, 2, 2)).SalesForceObjects;
        // There are three tokens and two per page, so the second page holds only 0Ht3. Its serial,
        // the local product name OATH and the row id are filled from the local data.
        Assert.Equal(("0Ht3", "100003", "OATH", third.TokenAssignmentId), (Assert.Single(page).Id, page[0].SerialNumber, page[0].TokenProductDisplayName, page[0].TokenAssignmentId));
        // Filtering by ann returns 005A's two tokens.
        page = (await service.GetSalesForceTokens(d.SalesForce, "ann", 10, 1)).SalesForceObjects;
        // In this list the token without a row has a null serial, not UNKNOWN.
        Assert.Equal([("0Ht1", "100001"), ("0Ht2", null)], page.Select(x => (x.Id, x.SerialNumber)));

        // A user id made only of whitespace counts as blank.
        Assert.Equal("Sales Force User ID cannot be blank!", (await Assert.ThrowsAsync<ArgumentException>(() => service.GetSalesForceUserTokens(d.SalesForce, " "))).Message);
    }

    [Fact]
    public async Task SalesForceQrEmailAndAppInstallNeedTheTokenInSalesForce()
    {
        using var app = new TestApp();
        var d = await Seed(app);
        // Salesforce holds 0Ht1 for 005A. The second row's 0Ht-dropped is not held.
        app.Stub<SalesForceService>().AddToken(d.SalesForce.IdentitySourceId, new SalesForceToken { Id = "0Ht1", UserId = "005A", TokenProductType = TokenProductType.OathOtpToken });
        var held = Assignment(d, d.SalesForce, "005A", 0, "0Ht1");
        await app.Add(held, Assignment(d, d.SalesForce, "005A", 1, "0Ht-dropped"));
        var service = app.Get<IUserTokenAssignmentService>();
        var events = Listen(service);
        var ids = d.SalesForce.IdentitySourceId;
        const string claim = TestApp.AllPermissions;

        // The generic row-based QR request also works for a Salesforce row.
        await service.GenerateQrCode(new TokenAssignmentQrCodeRequest(ServiceType.AdminConsole, "Admin", "a1") { PermissionsClaimValue = claim, TokenAssingmentId = held.TokenAssignmentId });
        Assert.Equal(("SafeID QR Code Generated", false), Last(events));
        Assert.StartsWith("otpauth://totp/Org:ann%40org.example?" + SecretOf(d, 0), LastQrCode(events));

        await service.EmailSalesForceSafeIdQrCode(new SalesForceTokenSafeIdQrCodeEmailRequest(ServiceType.AdminConsole, "Admin", "a1")
        {
            PermissionsClaimValue = claim, OrgId = 1, IdentitySourceId = ids, SalesForceUserId = "005A", TokenId = d.T(0), Email = "ann@mail.example", EmailName = "Ann",
        });
        Assert.Equal(("SafeID QR Code sent", false), Last(events));
        Assert.Contains(SecretOf(d, 0), Assert.Single(Mail(app)).Content);

        await service.InstallSalesForceTokenOnSafeIdApp(new SalesForceTokenSafeIdAppTokenInstallRequest(ServiceType.AdminConsole, "Admin", "a1") { PermissionsClaimValue = claim, OrgId = 1, IdentitySourceId = ids, SalesForceUserId = "005A", TokenId = d.T(0) });
        Assert.Equal(("Token Installed on SafeID App Successfully", false), Last(events));
        var cloud = app.Stub<SafeIdAppCloudService>();
        // The installed identity is the Salesforce user's email, while the ownership id uses 005A.
        Assert.Equal("ann@mail.example", cloud.InstalledTokens[OwnershipId(d, "005A", 0)].Identity);
        await service.SafeIdAppTokenRemoval(new TokenAssignmentSafeIdAppTokenRemovalRequest(ServiceType.AdminConsole, "Admin", "a1") { PermissionsClaimValue = claim, TokenAssingmentId = held.TokenAssignmentId });
        Assert.Equal(("Token Removed from SafeID App Successfully", false), Last(events));
        // Removal through the row-based request emptied the installed tokens.
        Assert.Empty(cloud.InstalledTokens);

        // A token Salesforce does not hold for the user: its assignment goes; an unknown user; a
        // claim without the user.
        await service.GenerateSalesForceSafeIdQrCode(new SalesForceTokenSafeIdQrCodeRequest(ServiceType.AdminConsole, "Admin", "a1") { PermissionsClaimValue = claim, OrgId = 1, IdentitySourceId = ids, SalesForceUserId = "005A", TokenId = d.T(1) });
        // The error is reported through the event rather than thrown.
        Assert.Equal(("Error: Token not assigned to user in Sales Force", true), Last(events));
        // The failed QR call removed the dropped row and kept held.
        Assert.Equal([held.TokenAssignmentId], app.Db().Set<TokenAssignment>().Select(x => x.TokenAssignmentId));
        await service.RemoveSalesForceTokenFromSafeIdApp(new SalesForceTokenSafeIdAppTokenRemovalRequest(ServiceType.AdminConsole, "Admin", "a1") { PermissionsClaimValue = claim, OrgId = 1, IdentitySourceId = ids, SalesForceUserId = "005Z", TokenId = d.T(0) });
        // Salesforce has no user 005Z.
        Assert.Equal(("Error: User not found in Sales Force", true), Last(events));
        await service.InstallSalesForceTokenOnSafeIdApp(new SalesForceTokenSafeIdAppTokenInstallRequest(ServiceType.AdminConsole, "Admin", "a1") { PermissionsClaimValue = TokensOnly, OrgId = 1, IdentitySourceId = ids, SalesForceUserId = "005A", TokenId = d.T(0) });
        // The claim without Ann's user is refused with the install-specific message.
        Assert.Equal(("Error: You are not authorized to create install SafeID App Tokens for this user", true), Last(events));
        // The refused install left nothing installed.
        Assert.Empty(cloud.InstalledTokens);
    }
}
