/*
 * Runs the authentication workflow, conditional access and NPS extension services end to end
 * inside a TestApp, taking services with Get and stubs with Stub. Helpers build the data first:
 * Arrange makes organisation 1 with a local user and an all-users MFA policy on one workflow,
 * while AddTokens, AddSelfRegistrationData and ArrangeEntra add tokens, self-registration policies
 * or an Entra tenant. EntraSession puts a ready session straight into the memory cache. A test
 * then opens a session and answers it step by step with Answer or an authenticator id, checking
 * each returned instruction, the stored rows and the stubs. Every call after the first passes the
 * SessionId that the first instruction carries.
 */
using ApplicationCore.Entities;
using ApplicationCore.Enums;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using OtpNet;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace ApplicationCore.Tests;

/// <summary>
/// Every test opens its own TestApp in a using declaration, which disposes it when the test
/// returns. All the helpers below take that app and add to its database or its stubs.
/// </summary>
public class AuthenticationTests
{
    /// <summary>
    /// OtpNet's new Totp(OtpSeed) uses SHA-1, six digits and a 30 second step by default. These are
    /// the settings AddTokens gives the OTP product, so ComputeTotp yields the code the service
    /// accepts at that moment.
    /// </summary>
    private static readonly byte[] OtpSeed = "12345678901234567890"u8.ToArray();
    /// <summary>
    /// The card is read row by row: the cell in column c and row r is GridSecret[r * 5 + c].
    /// GridAnswer and the free-navigation paths index it this way, and twenty letters fill exactly
    /// the 5 by 4 card that AddTokens creates.
    /// </summary>
    private const string GridSecret = "ABCDEFGHIJKLMNOPQRST"; // 5 wide, 4 high

    /// <summary>
    /// A local user of organisation 1 and an application whose all-users policy asks for MFA
    /// with a workflow of the given steps.
    /// </summary>
    private static async Task<(User User, Application Application, int IdentitySourceId)> Arrange(TestApp app, params string[] steps)
    {
        // The organisation is saved first because the user, application and workflow take its
        // OrgId. AddTokens, AddPolicy and the requests' "1" all assume that this id is 1.
        var org = await app.Add(new Organisation("Org", 1, true, true, null, null, false, false, "uc", "cac", "org", true) { ActivityLogEnabled = true });
        // The returned IdentitySourceId is the source that tokens and push authenticators are
        // filed under for this user.
        var ids = await app.Add<IdentitySource>(new LocalIdentitySource("Local", org, false) { Organisation = null });
        // The user's UserId, as a string, serves as the identity source user uuid throughout.
        // AddTokens, the push stub and AdminConsoleSession all use user.UserId.ToString(), so
        // their records meet in one session.
        var user = await app.Add(new User("Alice", "Smith", "alice@org.example", "0", org.OrgId, false, false, false, "alice@org.example"));
        var application = await app.Add(new Application { OrgId = org.OrgId, ApplicationName = "App", Description = "", Message = "" });
        // Step orders are numbered from 1 in argument order, so Arrange(app, "OTP", "GCCR") gives
        // step 1 OTP and step 2 GCCR. One argument can hold several methods separated by commas.
        var workflow = await app.Add(new AuthenticationWorkflow
        {
            OrgId = org.OrgId, Name = "Workflow", Description = "",
            AuthenticationWorkflowSteps = steps.Select((x, i) => new AuthenticationWorkflowStep { StepOrder = i + 1, AuthMethods = x }).ToList()
        });
        // Find returns an Application tracked by this context. The policy then links to the
        // existing row, rather than marking the application as a new entity to insert.
        var db = app.Db();
        // AllUsers with MfaRequired makes this policy cover the user whatever their groups. Its
        // one application is the one AdminConsoleSession names, so the tests expect StartSession
        // to follow the workflow above.
        db.Add(new ConditionalAccessPolicy(org.OrgId, "All users", "", PolicyStatus.Enabled)
        {
            AllUsers = true, Assessment = ConditionalAccessPolicyAssessment.MfaRequired,
            AuthenticationWorkflowId = workflow.AuthenticationWorkflowId,
            Applications = [db.Set<Application>().Find(application.ApplicationId)]
        });
        await db.SaveChangesAsync();
        // Callers need the identity source id so that they file tokens and push authenticators
        // under the same source as the session's user.
        return (user, application, ids.IdentitySourceId);
    }

    /// <summary>
    /// Assigns the user an OATH TOTP token and a grid card with a server PIN, under a grid card
    /// policy that asks for a PIN.
    /// </summary>
    private static async Task AddTokens(TestApp app, int identitySourceId, string uuid)
    {
        // The condition and store are created here, and AddSelfRegistrationData creates them too.
        // A test that called both helpers would have two of each and its Single() lookups would
        // throw, which is why no test below calls both.
        var condition = await app.Add(new TokenCondition { Name = "Good", CanBeAssigned = true, DefaultCondition = true });
        var store = await app.Add(new TokenStore { OrgId = 1, DefaultStore = true });
        // The tests compute OTP codes with new Totp(OtpSeed), and those codes match only while
        // TimeInterval stays 30, OtpDigits 6 and HmacHash sha1.
        var otpProduct = await app.Add(new OathOtpTokenProduct { DisplayName = "OTP", HmacHash = "sha1", OtpDigits = 6, TimeInterval = 30, Algorithm = "TOTP" });
        var gridProduct = await app.Add(new GridCardTokenProduct { DisplayName = "Grid" });
        var otp = await app.Add(new OathOtpToken(otpProduct.TokenProductId, store.TokenStoreId, "OTP1", OtpSeed, 0, 1, true, condition.TokenConditionId, null));
        // 5 and 4 are the card's width and height, as the note on GridSecret gives them;
        // GridSecret holds the card's cell letters.
        var grid = await app.Add(new GridCardToken(gridProduct.TokenProductId, store.TokenStoreId, "GRID1", 5, 4, GridSecret, 1, condition.TokenConditionId, null));
        // Both tokens are assigned, already activated, to the same user uuid. Only the grid card
        // carries the PIN 2468. Its PinSetDate is now, so the PIN is within its lifetime unless a
        // test backdates it. pinRequired on the grid policy makes the service ask for this PIN
        // after the grid answer, and the PinPolicy row is the one whose lifetime
        // GridFreeNavigationThenExpiredServerPinIsChanged sets.
        await app.Add(
            new TokenAssignment { OrgId = 1, IdentitySourceId = identitySourceId, IdentitySourceUserUuid = uuid, TokenId = otp.TokenId, TokenProductType = TokenProductType.OathOtpToken, Activated = true },
            new TokenAssignment { OrgId = 1, IdentitySourceId = identitySourceId, IdentitySourceUserUuid = uuid, TokenId = grid.TokenId, TokenProductType = TokenProductType.GridCardToken, Activated = true, Pin = "2468", PinSetDate = DateTime.UtcNow },
            new GridCardTokenPolicy(1, "Grid", "", PolicyStatus.Enabled, pinRequired: true) { ChallengeLength = 3, PasscodeLength = 4 },
            new PinPolicy(1, "Pin", "", PolicyStatus.Enabled));
    }

    /// <summary>
    /// Opens a session for the Arrange user on the Arrange application. IdentitySourceIdentifier
    /// carries the user id as text, the same string the tokens are assigned to. StsUrl is the base
    /// of the static password reset link that the push and static password test checks.
    /// </summary>
    private static StartSessionRequest AdminConsoleSession(User user, Application application) => new()
    {
        ServiceProviderType = ServiceProviderType.AdminConsole, IdentitySourceIdentifier = user.UserId.ToString(),
        Username = user.UserName, ApplicationId = application.ApplicationId, ApplicationName = application.ApplicationName,
        OrgId = user.OrgId, ServiceType = ServiceType.AdminConsole, StsUrl = "https://sts.example"
    };

    /// <summary>
    /// Every typed answer goes through this helper. Steps answered by choosing an authenticator
    /// build the request with AuthenticatorId instead.
    /// </summary>
    private static ProcessWorkflowStepResponseRequest Answer(string sessionId, string response) =>
        new() { SessionId = sessionId, ResponseType = WorkflowStepResponseType.Plaintext, Response = response };

    /// <summary>
    /// The cells that a grid card challenge prompt asks for ("... positions: \r\nA0, B1, and C2"),
    /// read off the grid secret.
    /// </summary>
    private static string GridAnswer(string prompt)
    {
        const string columns = "ABCDEFGHJKMNPRSTUVWXYZ";
        // The cells are the text after the first CRLF, and removing "and " leaves them split by ",
        // ". "A0, B1, and C2" becomes A0, B1 and C2.
        var cells = prompt.Split("\r\n")[1].Replace("and ", "").Split(", ");
        // Each cell is a column letter followed by a single row digit, so a row above 9 could not
        // be read. A0 gives GridSecret[0*5+0] = 'A', B1 gives [1*5+1] = 'G' and C2 gives [2*5+2] =
        // 'M', so the answer is "AGM".
        return string.Concat(cells.Select(c => GridSecret[(c[1] - '0') * 5 + columns.IndexOf(c[0])]));
    }

    /// <summary>
    /// Builds the steps on the request side, numbered from 1 in argument order, the same way
    /// Arrange numbers the saved steps.
    /// </summary>
    private static List<AuthenticationWorkflowStepBase> Steps(params string[] authMethods) =>
        authMethods.Select((x, i) => new AuthenticationWorkflowStepBase { StepOrder = i + 1, AuthMethods = x }).ToList();

    [Fact]
    public async Task J08_WorkflowAdministration()
    {
        using var app = new TestApp();
        // The test checks each call's effect by reading the database through app.Db(), not by the
        // service's return values.
        var service = app.Get<IAuthenticationWorkflowService>();

        // AllPermissions lets the admin act for organisation 1. Step 1 offers OTP or PUSH and step
        // 2 offers SPASS.
        await service.CreateAuthenticationWorkflow(new AuthenticationWorkflowCreateRequest(ServiceType.AdminConsole, "admin", "1")
        {
            PermissionsClaimValue = TestApp.AllPermissions, OrgId = 1, Name = "Two steps", Description = "d",
            AuthenticationWorkflowSteps = Steps("OTP,PUSH", "SPASS")
        });
        // Single() holds because this test never runs Arrange, so the created workflow is the only
        // one. Include brings its steps along.
        var created = app.Db().Set<AuthenticationWorkflow>().Include(x => x.AuthenticationWorkflowSteps).Single();
        Assert.Equal(("Two steps", 1), (created.Name, created.OrgId));
        // The steps are sorted by StepOrder before the comparison because the query gives them no
        // order; each is written as StepOrder:AuthMethods.
        Assert.Equal(["1:OTP,PUSH", "2:SPASS"], created.AuthenticationWorkflowSteps.OrderBy(x => x.StepOrder).Select(x => $"{x.StepOrder}:{x.AuthMethods}"));

        // The update sends three steps for a workflow that had two.
        await service.UpdateAuthenticationWorkflow(new AuthenticationWorkflowUpdateRequest(ServiceType.AdminConsole, "admin", "1")
        {
            PermissionsClaimValue = TestApp.AllPermissions, AuthenticationWorkflowId = created.AuthenticationWorkflowId,
            Name = "Renamed", Description = "e", AuthenticationWorkflowSteps = Steps("GCCR", "OTP", "RFID,DFP")
        });
        var updated = app.Db().Set<AuthenticationWorkflow>().Include(x => x.AuthenticationWorkflowSteps).Single();
        Assert.Equal("Renamed", updated.Name);
        Assert.Equal(["GCCR", "OTP", "RFID,DFP"], updated.AuthenticationWorkflowSteps.OrderBy(x => x.StepOrder).Select(x => x.AuthMethods));
        // Three rows in all means the update replaced the two old steps; keeping them would leave
        // five.
        Assert.Equal(3, app.Db().Set<AuthenticationWorkflowStep>().Count());

        // A claim that doesn't reach the workflow.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.DeleteAuthenticationWorkflow(
            new AuthenticationWorkflowDeletionRequest(ServiceType.AdminConsole, "admin", "1")
                { PermissionsClaimValue = "2/*~0/0/*/*", AuthenticationWorkflowId = created.AuthenticationWorkflowId }));

        // The refused delete left the workflow in place, so this delete with AllPermissions
        // removes it and the table ends empty.
        await service.DeleteAuthenticationWorkflow(new AuthenticationWorkflowDeletionRequest(ServiceType.AdminConsole, "admin", "1")
            { PermissionsClaimValue = TestApp.AllPermissions, AuthenticationWorkflowId = created.AuthenticationWorkflowId });
        Assert.Empty(app.Db().Set<AuthenticationWorkflow>());
    }

    [Fact]
    public async Task WorkflowStepRulesAndWorkflowInUse()
    {
        using var app = new TestApp();
        // Arrange saves one workflow, which the "All users" policy uses; the delete below must
        // refuse it.
        await Arrange(app, "OTP");
        var service = app.Get<IAuthenticationWorkflowService>();
        // Returns the message of the ArgumentException that each invalid create must throw. The
        // test fails if a create succeeds or throws another type.
        async Task<string> Create(List<AuthenticationWorkflowStepBase> steps) => (await Assert.ThrowsAsync<ArgumentException>(() => service.CreateAuthenticationWorkflow(
            new AuthenticationWorkflowCreateRequest(ServiceType.AdminConsole, "admin", "1") { PermissionsClaimValue = TestApp.AllPermissions, OrgId = 1, Name = "W", AuthenticationWorkflowSteps = steps }))).Message;

        // Orders 1 and 3 leave a gap at 2, so orders must run 1, 2, 3 and so on without gaps.
        Assert.Equal("One or more steps have incorrect step order values!", await Create([new() { StepOrder = 1, AuthMethods = "OTP" }, new() { StepOrder = 3, AuthMethods = "PUSH" }]));
        // The second step holds only a space, which counts as having no method.
        Assert.Equal("All steps must contain at least one authentication method!", await Create(Steps("OTP", " ")));
        // OTP appears twice within one step.
        Assert.Equal("One or more steps contain duplicate authentication methods!", await Create(Steps("OTP,PUSH,OTP")));

        // The workflow of the "All users" policy can't be deleted; an unknown one isn't found.
        var workflowId = app.Db().Set<AuthenticationWorkflow>().Single().AuthenticationWorkflowId;
        var inUse = await Assert.ThrowsAsync<ArgumentException>(() => service.DeleteAuthenticationWorkflow(
            new AuthenticationWorkflowDeletionRequest(ServiceType.AdminConsole, "admin", "1") { PermissionsClaimValue = TestApp.AllPermissions, AuthenticationWorkflowId = workflowId }));
        // The message ends with a blank line and then the names of the policies that use the
        // workflow, one per line; here that is only All users.
        Assert.EndsWith("so it cannot be deleted\r\n\r\nAll users\r\n", inUse.Message);
        // The steps sent are valid, so the error can only come from id 99, which no workflow has.
        var unknown = await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateAuthenticationWorkflow(
            new AuthenticationWorkflowUpdateRequest(ServiceType.AdminConsole, "admin", "1") { PermissionsClaimValue = TestApp.AllPermissions, AuthenticationWorkflowId = 99, AuthenticationWorkflowSteps = Steps("OTP") }));
        Assert.Equal("Workflow not found", unknown.Message);
        // Only Arrange's workflow is left, so none of the refused creates or the refused delete
        // changed anything.
        Assert.Single(app.Db().Set<AuthenticationWorkflow>());
    }

    [Fact]
    public async Task J09_AuthenticationSession()
    {
        using var app = new TestApp();
        // Step 1 is OTP and step 2 is grid challenge-response; AddTokens gives the user a token
        // for each.
        var (user, application, identitySourceId) = await Arrange(app, "OTP", "GCCR");
        await AddTokens(app, identitySourceId, user.UserId.ToString());
        var service = app.Get<IAuthenticationWorkflowService>();

        // The first instruction carries the SessionId that every later call in this test passes.
        var first = Assert.IsType<AgentDisplayPromptInstruction>(await service.StartSession(AdminConsoleSession(user, application)));
        // TotalNumberOfSteps counts the workflow's steps, here 2.
        Assert.Equal((1, 2, "OTP"), (first.CurrentStep, first.TotalNumberOfSteps, first.WorkflowStep.AuthMethods));
        // Step 1 has the single method OTP, so there is exactly one method option.
        Assert.Equal("Please enter your OTP code", Assert.Single(first.AuthenticationMethodOptions).Prompt);

        // A wrong code keeps the user on step 1.
        var wrong = Assert.IsType<AgentDisplayPromptInstruction>(await service.ProcessWorkflowStepResponse(Answer(first.SessionId, "000000")));
        // One wrong answer keeps the user on step 1. The log below records it with 2 attempts
        // remaining, and PushAnswersAndThirdWrongAnswer shows that a third wrong answer denies
        // access.
        Assert.Equal((1, "Incorrect response. Please try again."), (wrong.CurrentStep, wrong.ErrorMessage));

        // The code is computed just before it is sent, so it is the one for the current 30 second
        // step.
        var otp = new Totp(OtpSeed).ComputeTotp();
        var second = Assert.IsType<AgentDisplayPromptInstruction>(await service.ProcessWorkflowStepResponse(Answer(first.SessionId, otp)));
        Assert.Equal((2, "GCCR"), (second.CurrentStep, second.WorkflowStep.AuthMethods));

        // The prompt of the step's only option lists the cells asked for, and GridAnswer reads
        // them off GridSecret.
        var pin = Assert.IsType<AgentDisplayPromptInstruction>(await service.ProcessWorkflowStepResponse(
            Answer(first.SessionId, GridAnswer(second.AuthenticationMethodOptions[0].Prompt))));
        // A right grid answer does not end the step: because the grid policy requires a PIN, the
        // service adds a PIN sub-step within the same step.
        Assert.Equal((WorkflowSubStepType.AuthenticatorPin, "Please enter your PIN"), (pin.WorkflowSubStepType, pin.WorkflowSubStepPrompt));

        // 2468 is the PIN AddTokens stored on the grid assignment. It passes the last step, so
        // access is granted.
        Assert.IsType<AgentGrantAccessInstruction>(await service.ProcessWorkflowStepResponse(Answer(first.SessionId, "2468")));
        // The session data is given out only now that the workflow is complete.
        var session = service.GetSessionDataForCompletedWorkflow(first.SessionId);
        // CurrentStep 3 is one past the last of the two steps, and the upn is the address Arrange
        // gave the user.
        Assert.Equal((3, "alice@org.example"), (session.CurrentStep, session.AuthenticationUser.Upn));
        // Sorted by DateTime, the log holds exactly two entries: the wrong OTP answer and the
        // final grant. Passing step 1 and giving the grid answer add none.
        var signIns = app.Db().Set<ActivityLog>().OrderBy(x => x.DateTime).Select(x => x.ActivityDescription).ToList();
        Assert.Equal(["Conditional Access Policy All users and Workflow Workflow. Incorrect response entered. 2 attempts remaining",
            "Conditional Access Policy All users and Workflow Workflow"], signIns);
    }

    /// <summary>
    /// Organisation 1 with an Entra identity source whose tenant holds Alice (in group g1), Bob
    /// and Carol, and an application.
    /// </summary>
    private static async Task<(int IdentitySourceId, Application Application)> ArrangeEntra(TestApp app)
    {
        // This is the same organisation as Arrange, but it gets an Entra identity source and no
        // local user.
        var org = await app.Add(new Organisation("Org", 1, true, true, null, null, false, false, "uc", "cac", "org", true) { ActivityLogEnabled = true });
        var ids = await app.Add(new AzureAdIdentitySource("Entra", org.OrgId, "app", "secret", "tenant", "client_credentials", null, null, null,
            "client", null, AzureMultitenantType.Disabled, false, false, false, false, null, null, false, false, EntraCloudType.Global, true));
        // The stub's tenant for this identity source holds the users and groups that policies and
        // sessions look up.
        var tenant = app.Stub<Stubs.AzureTenants>().For(ids.IdentitySourceId);
        foreach (var name in new[] { "alice", "bob", "carol" })
        {
            tenant.Users.Add(new AzureAdUser(null) { Id = "u-" + name, Upn = name + "@org.example", DisplayName = name });
        }
        tenant.Groups.Add(new AzureAdGroup { Id = "g1", DisplayName = "Group 1" });
        tenant.Groups.Add(new AzureAdGroup { Id = "g2", DisplayName = "Group 2" });
        // Only g1 has members, and Alice is its only member; no user here is in g2.
        tenant.GroupMembers["g1"] = ["u-alice"];
        var application = await app.Add(new Application { OrgId = org.OrgId, ApplicationName = "App", Description = "", Message = "" });
        return (ids.IdentitySourceId, application);
    }

    /// <summary>
    /// Every step is OTP, so only the step count varies, which is what the tiers test compares.
    /// Zero steps gives a workflow with no steps.
    /// </summary>
    private static AuthenticationWorkflow Workflow(string name, int steps) => new()
    {
        OrgId = 1, Name = name, Description = "",
        AuthenticationWorkflowSteps = Enumerable.Range(1, steps).Select(i => new AuthenticationWorkflowStep { StepOrder = i, AuthMethods = "OTP" }).ToList()
    };

    /// <summary>
    /// Saves a policy of organisation 1 on the application.
    /// </summary>
    private static async Task AddPolicy(TestApp app, Application application, string name, ConditionalAccessPolicyAssessment assessment,
        AuthenticationWorkflow workflow = null, bool allUsers = false, string user = null, string group = null, string excludedGroup = null,
        int identitySourceId = 0, PolicyStatus status = PolicyStatus.Enabled)
    {
        // Find returns the application tracked by this context, for the same reason as in Arrange.
        var db = app.Db();
        // The workflow and assignments are new objects that are saved with the policy. Item2 marks
        // the excluded group, and null group names are dropped. identitySourceId stays 0 for
        // policies with no user or group.
        var policy = new ConditionalAccessPolicy(1, name, "", status)
        {
            AllUsers = allUsers, Assessment = assessment, AuthenticationWorkflow = workflow,
            Applications = application == null ? [] : [db.Set<Application>().Find(application.ApplicationId)],
            UserAssignments = user == null ? [] : [new() { IdentitySourceId = identitySourceId, Identifier = user }],
            GroupAssignments = new[] { (group, false), (excludedGroup, true) }.Where(x => x.Item1 != null)
                .Select(x => new ConditionalAccessPolicyGroupAssignment { IdentitySourceId = identitySourceId, Identifier = x.Item1, Exclude = x.Item2 }).ToList()
        };
        // A null application makes the policy cover all applications; with allUsers as well, the
        // tiers and creation-rules tests use it as the organisation's system policy.
        if (application == null)
        {
            policy.AllApplications = true;
        }
        db.Add(policy);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Asks which policy governs an ArrangeEntra user for the application. The uuid and upn are
    /// built from the name just as ArrangeEntra stores them.
    /// </summary>
    private static Task<Results.ConditionalAccessResult> Assess(TestApp app, int identitySourceId, Application application, string name) =>
        app.Get<IConditionalAccessService>().ProcessAccessRequest(new ConditionalAccessRequest
        {
            ApplicationId = application.ApplicationId,
            AuthenticationUser = new AuthenticationUser { OrgId = 1, IdentitySourceId = identitySourceId, Uuid = "u-" + name, Upn = name + "@org.example" }
        });

    [Fact]
    public async Task ChangingStepMethodAndAuthenticatorThenPushAndStaticPasswordAndSessionRefusals()
    {
        using var app = new TestApp();
        // Step 1 offers OTP or PUSH and step 2 a static password. AddTokens is not called, so the
        // user has no OTP token.
        var (user, application, identitySourceId) = await Arrange(app, "OTP,PUSH", "SPASS");
        var uuid = user.UserId.ToString();
        // The push stub lists authenticators in the order they were set, 7 then 8, and answers
        // with the chosen one's response: 7 rejects and 8 accepts.
        var push = app.Stub<Stubs.PushAuthenticationService>();
        push.SetAuthenticator(identitySourceId, uuid, 7, "Phone A", PushAuthenticationResponse.Reject);
        push.SetAuthenticator(identitySourceId, uuid, 8, "Phone B", PushAuthenticationResponse.Accept);
        var service = app.Get<IAuthenticationWorkflowService>();
        var start = (AgentDisplayPromptInstruction)await service.StartSession(AdminConsoleSession(user, application));
        // The options follow the step's methods, so options[0] is OTP and options[1] is PUSH.
        // PUSH's authenticator list stays null while PUSH is not the current method.
        Assert.True(start.AuthenticationMethodOptions[0].NoActiveTokensAssigned);
        Assert.Null(start.AuthenticationMethodOptions[1].AuthenticatorOptions);

        // Switching to PUSH moves it to the front of the step's methods, and the first option then
        // lists the stub's authenticators.
        var changed = Assert.IsType<AgentDisplayPromptInstruction>(await service.ChangeCurrentStepAuthMethod(start.SessionId, "PUSH"));
        Assert.Equal("PUSH,OTP", changed.WorkflowStep.AuthMethods);
        Assert.Equal(["7:Phone A", "8:Phone B"], changed.AuthenticationMethodOptions[0].AuthenticatorOptions.Select(x => $"{x.AuthenticatorId}:{x.AuthenticatorName}"));
        // EOTP is not one of this step's methods, so the change is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ChangeCurrentStepAuthMethod(start.SessionId, "EOTP"));
        var chosen = (AgentDisplayPromptInstruction)await service.ChangeCurrentStepAuthenticator(start.SessionId, "8");
        Assert.Equal("8", chosen.CurrentAuthenticatorId);

        // A response with an authenticator id and no text sends the push. The stub finds token 8
        // and answers Accept, which passes step 1.
        var password = (AgentDisplayPromptInstruction)await service.ProcessWorkflowStepResponse(new() { SessionId = start.SessionId, AuthenticatorId = "8" });
        // The reset link is the session's StsUrl with the upn as userName, and @ is encoded as
        // %40.
        Assert.Equal((2, "Static Password", "https://sts.example/Account/ResetPasswordRequest?userName=alice%40org.example"),
            (password.CurrentStep, password.AuthenticationMethodOptions[0].AuthMethodName, password.AuthenticationMethodOptions[0].ResetLink));
        // The session data of a workflow is only given out once its last step is passed.
        Assert.Equal("Workflow incomplete!", Assert.Throws<ArgumentException>(() => service.GetSessionDataForCompletedWorkflow(start.SessionId)).Message);
        // The password is set through the reset-token flow so that the static password step has a
        // known right answer.
        var logins = app.Get<IUserAuthenticationService>();
        await logins.ResetPassword(await logins.GeneratePasswordResetToken(user.UserName), "Secret-1");
        // A wrong password keeps the session on step 2 with a retry message.
        Assert.Equal("Incorrect response. Please try again.",
            ((AgentDisplayPromptInstruction)await service.ProcessWorkflowStepResponse(Answer(start.SessionId, "Secret-2"))).ErrorMessage);
        Assert.IsType<AgentGrantAccessInstruction>(await service.ProcessWorkflowStepResponse(Answer(start.SessionId, "Secret-1")));

        // Session ids that have timed out.
        Assert.Equal("Your login session has timed out", ((AgentDenyAccessInstruction)await service.ChangeCurrentStepAuthenticator("gone", "8")).ErrorMessage);
        // An unknown session id is answered as a timed-out session, whether the call changes the
        // authenticator or sends a response.
        Assert.Equal("Your login session has timed out", Assert.IsType<AgentDenyAccessInstruction>(await service.ProcessWorkflowStepResponse(Answer("gone", "000000"))).ErrorMessage);
    }

    [Fact]
    public async Task GridFreeNavigationThenExpiredServerPinIsChanged()
    {
        using var app = new TestApp();
        // The workflow has a single GCFN step, which is answered with a path of grid cells.
        var (user, application, identitySourceId) = await Arrange(app, "GCFN");
        await AddTokens(app, identitySourceId, user.UserId.ToString());
        var db = app.Db();
        // The grid PIN is backdated 40 days against a 30 day PinLifeTimeInDays set below. Because
        // 40 > 30 the PIN has expired, so a right PIN leads to a PIN change.
        db.Set<TokenAssignment>().Single(x => x.TokenProductType == TokenProductType.GridCardToken).PinSetDate = DateTime.UtcNow.AddDays(-40);
        db.Set<PinPolicy>().Single().PinLifeTimeInDays = 30;
        // Both changes are saved through the one context that loaded them.
        await db.SaveChangesAsync();
        var service = app.Get<IAuthenticationWorkflowService>();
        var sessionId = ((AgentDisplayPromptInstruction)await service.StartSession(AdminConsoleSession(user, application))).SessionId;

        // A path of cells that aren't neighbours, then one that is (A, B, G, L on the 5x4 grid).
        Assert.Equal("Incorrect response. Please try again.", ((AgentDisplayPromptInstruction)await service.ProcessWorkflowStepResponse(Answer(sessionId, "AGMS"))).ErrorMessage);
        // ABGL steps A(0,0), B(0,1), G(1,1), L(2,1) as (row, column) through GridSecret: right
        // once, then down twice. The refused AGMS goes A(0,0), G(1,1), M(2,2), S(3,3), all
        // diagonal moves, so the test expects diagonal cells not to count as neighbours.
        Assert.Equal(WorkflowSubStepType.AuthenticatorPin, ((AgentDisplayPromptInstruction)await service.ProcessWorkflowStepResponse(Answer(sessionId, "ABGL"))).WorkflowSubStepType);
        // 1111 is not the stored PIN, so the session stays on the PIN sub-step.
        var wrongPin = (AgentDisplayPromptInstruction)await service.ProcessWorkflowStepResponse(Answer(sessionId, "1111"));
        Assert.Equal((WorkflowSubStepType.AuthenticatorPin, "Incorrect response. Please try again."), (wrongPin.WorkflowSubStepType, wrongPin.ErrorMessage));
        // The PIN is right but has expired, so the service asks for a new PIN instead of granting
        // access.
        var change = (AgentDisplayPromptInstruction)await service.ProcessWorkflowStepResponse(Answer(sessionId, "2468"));
        Assert.Equal((WorkflowSubStepType.AuthenticatorPinChange, "Please enter a new PIN"), (change.WorkflowSubStepType, change.WorkflowSubStepPrompt));

        // The new PIN completes the only step.
        Assert.IsType<AgentGrantAccessInstruction>(await service.ProcessWorkflowStepResponse(Answer(sessionId, "9753")));
        var assignment = app.Db().Set<TokenAssignment>().Single(x => x.TokenProductType == TokenProductType.GridCardToken);
        // The assignment now holds the new PIN and a PinSetDate within the last minute, in place
        // of the backdated one.
        Assert.Equal("9753", assignment.Pin);
        Assert.True(assignment.PinSetDate > DateTime.UtcNow.AddMinutes(-1));
    }

    [Fact]
    public async Task DeviceFingerprintAnswerOfADeviceNotAssigned()
    {
        using var app = new TestApp();
        // The workflow has a single DFP step. AddSelfRegistrationData supplies the device
        // fingerprint product, store, condition and D1 code, but assigns no device.
        var (user, application, identitySourceId) = await Arrange(app, "DFP");
        await AddSelfRegistrationData(app, identitySourceId, user.UserId.ToString());
        // Single() holds because AddTokens is not called, so there is one product, store and
        // condition.
        var product = app.Db().Set<DeviceFingerprintTokenProduct>().Single();
        // D7 is added to the organisation's store but assigned to nobody.
        await app.Add(new DeviceFingerprintToken(product.TokenProductId, app.Db().Set<TokenStore>().Single().TokenStoreId, "D7", [1, 2], 1, app.Db().Set<TokenCondition>().Single().TokenConditionId));
        var service = app.Get<IAuthenticationWorkflowService>();
        var sessionId = ((AgentDisplayPromptInstruction)await service.StartSession(AdminConsoleSession(user, application))).SessionId;

        // 200404 for a device the organisation has, 404404 for one it hasn't.
        Assert.Equal(200404, ((AgentDisplayPromptInstruction)await service.ProcessWorkflowStepResponse(Answer(sessionId, "D7_123456"))).ErrorCode);
        // An answer is the serial, an underscore and a code. The two answers differ only in the
        // serial, so the error codes depend on whether the serial is known.
        Assert.Equal(404404, ((AgentDisplayPromptInstruction)await service.ProcessWorkflowStepResponse(Answer(sessionId, "D8_123456"))).ErrorCode);
    }

    [Fact]
    public async Task PushAnswersAndThirdWrongAnswer()
    {
        using var app = new TestApp();
        // Push comes first, then OTP; AddTokens supplies the OTP token for step 2.
        var (user, application, identitySourceId) = await Arrange(app, "PUSH", "OTP");
        await AddTokens(app, identitySourceId, user.UserId.ToString());
        // These are the same authenticators as in the other push test: 7 rejects and 8 accepts.
        var push = app.Stub<Stubs.PushAuthenticationService>();
        push.SetAuthenticator(identitySourceId, user.UserId.ToString(), 7, "Phone A", PushAuthenticationResponse.Reject);
        push.SetAuthenticator(identitySourceId, user.UserId.ToString(), 8, "Phone B", PushAuthenticationResponse.Accept);
        var service = app.Get<IAuthenticationWorkflowService>();
        var sessionId = ((AgentDisplayPromptInstruction)await service.StartSession(AdminConsoleSession(user, application))).SessionId;

        // No authenticator has id 9, so the stub answers PushCapableDeviceNotFound.
        var notFound = (AgentDisplayPromptInstruction)await service.ProcessWorkflowStepResponse(new() { SessionId = sessionId, AuthenticatorId = "9" });
        // Not finding a device keeps the session open: a prompt comes back, not a denial.
        Assert.Equal((404, "A push capable device was not found"), (notFound.ErrorCode, notFound.ErrorMessage));
        // The accepted push moves the session on to the OTP step.
        Assert.Equal(2, Assert.IsType<AgentDisplayPromptInstruction>(await service.ProcessWorkflowStepResponse(new() { SessionId = sessionId, AuthenticatorId = "8" })).CurrentStep);
        // Two wrong OTP answers still return prompts, and the third one below denies access.
        for (var i = 0; i < 2; i++)
        {
            Assert.IsType<AgentDisplayPromptInstruction>(await service.ProcessWorkflowStepResponse(Answer(sessionId, "000000")));
        }
        Assert.Equal("Access Denied", ((AgentDenyAccessInstruction)await service.ProcessWorkflowStepResponse(Answer(sessionId, "000000"))).ErrorMessage);

        // A fresh session is needed because the first one ended in a denial.
        var rejected = ((AgentDisplayPromptInstruction)await service.StartSession(AdminConsoleSession(user, application))).SessionId;
        // A push rejected on the first try denies access outright, whereas a wrong OTP allows
        // retries.
        Assert.Equal("Access Denied", ((AgentDenyAccessInstruction)await service.ProcessWorkflowStepResponse(new() { SessionId = rejected, AuthenticatorId = "7" })).ErrorMessage);
    }

    /// <summary>
    /// RFID and device fingerprint products, a pre-imported RFID card R1, policies that allow
    /// self-registration, and authorisation codes for the user; with the program's device
    /// fingerprint key pair.
    /// </summary>
    private static async Task<(RfidTokenProduct Product, RSA Rsa)> AddSelfRegistrationData(TestApp app, int identitySourceId, string uuid,
        bool activationRequired = false, bool pinRequired = false)
    {
        // These are created as in AddTokens, and the tests that call this helper look them up with
        // Single().
        var condition = await app.Add(new TokenCondition { Name = "Good", CanBeAssigned = true, DefaultCondition = true });
        var store = await app.Add(new TokenStore { OrgId = 1, DefaultStore = true });
        var rfidProduct = await app.Add(new RfidTokenProduct { DisplayName = "RFID" });
        await app.Add(new DeviceFingerprintTokenProduct { DisplayName = "DFP" });
        var rsa = RSA.Create();
        // The RSA object holds the program's device fingerprint private key, read from the
        // SystemKeyPair rows. It later verifies the service's signature and encrypts the device
        // secret with the public half.
        rsa.ImportRSAPrivateKey(app.Db().Set<SystemKeyPair>().Single(x => x.SystemKeyPairType == SystemKeyPairType.DeviceFingerprint).PrivateKey, out _);
        // R1 is pre-imported with uid 1, 2, 3, 4, which in base64 is the "AQIDBA==" the tests
        // send. The authorisation codes are for serials R2 and D1, neither of which has a token
        // yet.
        await app.Add(new RfidToken(rfidProduct.TokenProductId, store.TokenStoreId, "R1", [1, 2, 3, 4], 1, condition.TokenConditionId),
            new RfidTokenPolicy(1, "RFID", "", PolicyStatus.Enabled) { SelfRegistrationAllowed = true, ActivationRequired = activationRequired, PinRequired = pinRequired },
            new DeviceFingerprintTokenPolicy(1, "DFP", "", PolicyStatus.Enabled, pinRequired) { SelfRegistrationAllowed = true },
            new TokenActivationPolicy(1, "Activation", "", PolicyStatus.Enabled) { SendActivationCodeAfterSelfRegister = true, ContactInformationForActivation = "Ask" },
            AuthorisationCode(identitySourceId, uuid, "R2", "RCODE"),
            AuthorisationCode(identitySourceId, uuid, "D1", "DCODE"));
        // The caller needs the RFID product's id for registration calls, and the key pair.
        return (rfidProduct, rsa);
    }

    /// <summary>
    /// A property of an anonymous object that the service returns.
    /// </summary>
    private static object Property(object value, string name) => value.GetType().GetProperty(name)!.GetValue(value);

    /// <summary>
    /// Each code expires a day from now, so it stays valid for the whole test.
    /// </summary>
    private static TokenAuthorisationCode AuthorisationCode(int identitySourceId, string uuid, string serialNumber, string code) => new()
        { OrgId = 1, IdentitySourceId = identitySourceId, UserUuid = uuid, SerialNumber = serialNumber, Code = code, ExpiryDate = DateTime.UtcNow.AddDays(1) };

    [Fact]
    public async Task J10_SelfRegistrationInASession()
    {
        using var app = new TestApp();
        // The RFID step comes first, then the DFP step.
        var (user, application, identitySourceId) = await Arrange(app, "RFID", "DFP");
        var uuid = user.UserId.ToString();
        // By default neither activation nor a PIN is required, so a registered card can be used at
        // once.
        var (product, rsa) = await AddSelfRegistrationData(app, identitySourceId, uuid);
        var service = app.Get<IAuthenticationWorkflowService>();
        var start = (AgentDisplayPromptInstruction)await service.StartSession(AdminConsoleSession(user, application));
        // The RFID option tells the client that self-registration is allowed for it.
        Assert.True(start.AuthenticationMethodOptions[0].SelfRegistrationAllowed);

        // A card that isn't in the database needs the authorisation code sent for it.
        var uid = Convert.ToBase64String([9, 8, 7, 6]);
        // The serial is right but the code is wrong.
        var wrongCode = await service.SelfRegisterRfidToken(start.SessionId, product.TokenProductId, "R2", uid, null, "WRONG");
        Assert.Equal((false, "Registration failed. Authorisation code incorrect or expired"), (wrongCode.Success, wrongCode.ErrorMessage));
        // RCODE was issued to this user for R2, so the registration succeeds and needs no
        // activation.
        var rfid = await service.SelfRegisterRfidToken(start.SessionId, product.TokenProductId, "R2", uid, null, "RCODE");
        Assert.Equal((true, false), (rfid.Success, rfid.ActivationRequired));
        // R2 now exists with the uid sent and one activated assignment to the session's user.
        var card = app.Db().Set<RfidToken>().Include(x => x.TokenAssignments).Single(x => x.SerialNumber == "R2");
        Assert.Equal((uid, uuid, true), (Convert.ToBase64String(card.Uid), Assert.Single(card.TokenAssignments).IdentitySourceUserUuid, card.TokenAssignments[0].Activated));
        // The RFID step is answered with the card's uid in base64, the same string that was
        // registered.
        var dfpStep = (AgentDisplayPromptInstruction)await service.ProcessWorkflowStepResponse(Answer(start.SessionId, uid));
        Assert.Equal((2, "DFP"), (dfpStep.CurrentStep, dfpStep.WorkflowStep.AuthMethods));

        // The device sends its secret encrypted with the public key of the key pair.
        var reset = await service.GetDeviceFingerprintResetRequestData(start.SessionId, "D1", "DCODE");
        // Property reads the members of the anonymous object by reflection; a missing name would
        // throw, since GetProperty returns null.
        Assert.Equal("D1", Property(reset, "SerialNumber"));
        // The signature must verify with SHA-256 and PSS over the UTF-8 bytes of "D1" followed by
        // ValidUntil as text.
        Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes("D1" + Property(reset, "ValidUntil")), (byte[])Property(reset, "Signature"), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        var secret = RandomNumberGenerator.GetBytes(20);
        // The secret goes out encrypted with OAEP SHA-256, so only the holder of the private key
        // can read it.
        var dfp = await service.SelfRegisterDeviceFingerprintToken(start.SessionId, "D1", rsa.Encrypt(secret, RSAEncryptionPadding.OaepSHA256), null, "DCODE");
        Assert.True(dfp.Success);
        // The stored secret equals the plain bytes, so the service decrypted the secret before
        // saving it.
        Assert.Equal(secret, app.Db().Set<DeviceFingerprintToken>().Single(x => x.SerialNumber == "D1").Secret);
        // Both authorisation codes, RCODE and DCODE, are used up by the two registrations.
        Assert.Empty(app.Db().Set<TokenAuthorisationCode>());
        // A DFP answer is the serial, an underscore and the TOTP of the device secret; this one
        // completes the last step.
        Assert.IsType<AgentGrantAccessInstruction>(await service.ProcessWorkflowStepResponse(Answer(start.SessionId, "D1_" + new Totp(secret).ComputeTotp())));
    }

    [Fact]
    public async Task SelfRegistrationRulesAndActivation()
    {
        using var app = new TestApp();
        var (user, application, identitySourceId) = await Arrange(app, "RFID", "DFP");
        // Both activation and a PIN are required, and pinRequired applies to RFID and DFP alike.
        var (product, _) = await AddSelfRegistrationData(app, identitySourceId, user.UserId.ToString(), activationRequired: true, pinRequired: true);
        var service = app.Get<IAuthenticationWorkflowService>();
        var sessionId = ((AgentDisplayPromptInstruction)await service.StartSession(AdminConsoleSession(user, application))).SessionId;

        // The session id is checked first, so an unknown one fails before anything else.
        Assert.Equal("Registration failed. Session not found", (await service.SelfRegisterRfidToken("gone", product.TokenProductId, "R1", "AQIDBA==", "1357", null)).ErrorMessage);
        // The current step is RFID, so a DFP registration is refused.
        Assert.Equal("Registration failed. You are not permitted to add DFP token at this stage of the workflow",
            (await service.SelfRegisterDeviceFingerprintToken(sessionId, "D1", [1], "1357", "DCODE")).ErrorMessage);
        // A serial of only a space is an invalid parameter.
        Assert.Equal("Registration failed. One or more request parameters is invalid",
            (await service.SelfRegisterRfidToken(sessionId, product.TokenProductId, " ", "AQIDBA==", "1357", null)).ErrorMessage);
        // No PIN is given while the policy requires one.
        Assert.Equal("Registration failed. A PIN is required", (await service.SelfRegisterRfidToken(sessionId, product.TokenProductId, "R1", "AQIDBA==", null, null)).ErrorMessage);

        // The pre-imported card R1 needs no code; the policy asks for activation, whose code is mailed.
        var registered = await service.SelfRegisterRfidToken(sessionId, product.TokenProductId, "R1", "AQIDBA==", "1357", null);
        // The activation policy sends a code after self-registration, so the result reports it as
        // sent.
        Assert.Equal((true, true, true), (registered.Success, registered.ActivationRequired, registered.ActivationOptionsResult.ActivationCodeSent));
        // Single() holds because only this registration made an assignment; the refused ones made
        // none.
        var assignment = app.Db().Set<TokenAssignment>().Single();
        // The card is not activated yet, and the PIN given at registration is stored.
        Assert.Equal((false, "1357"), (assignment.Activated, assignment.Pin));
        // The email stub holds exactly one message at [1], and its content includes the
        // assignment's activation code.
        Assert.Contains(assignment.ActivationCode, Assert.Single(app.Stub<Stubs.EmailService>().SentMessages[1]).Content);

        // While activation is pending, the answer to the step is taken in an Activation sub-step,
        // and a wrong code keeps the session there.
        var wrong = (AgentDisplayPromptInstruction)await service.ProcessWorkflowStepResponse(Answer(sessionId, "nope"));
        Assert.Equal((WorkflowSubStepType.Activation, "Code incorrect"), (wrong.WorkflowSubStepType, wrong.ErrorMessage));
        // The mailed code activates the card and moves the session to step 2.
        var next = (AgentDisplayPromptInstruction)await service.ProcessWorkflowStepResponse(Answer(sessionId, assignment.ActivationCode));
        Assert.Equal(2, next.CurrentStep);
        Assert.True(app.Db().Set<TokenAssignment>().Single().Activated);
    }

    [Fact]
    public async Task J12_ConditionalAccess()
    {
        using var app = new TestApp();
        var (ids, application) = await ArrangeEntra(app);
        // All four policies name the application; Everyone covers anyone that no narrower policy
        // reaches.
        await AddPolicy(app, application, "Everyone", ConditionalAccessPolicyAssessment.MfaNotRequired, allUsers: true);
        // Alice reaches this policy only through her membership of g1.
        await AddPolicy(app, application, "Group", ConditionalAccessPolicyAssessment.MfaRequired, Workflow("Two steps", 2), group: "g1", identitySourceId: ids);
        // Bob is blocked under the blocking policy, not the one collected before it.
        await AddPolicy(app, application, "Bob allowed", ConditionalAccessPolicyAssessment.MfaNotRequired, user: "u-bob", identitySourceId: ids);
        await AddPolicy(app, application, "Bob", ConditionalAccessPolicyAssessment.Blocked, user: "u-bob", identitySourceId: ids);

        // The group policy wins over the all-users one for Alice, and the result carries its
        // workflow with both steps.
        var alice = await Assess(app, ids, application, "alice");
        Assert.Equal((ConditionalAccessPolicyAssessment.MfaRequired, "Group", "Two steps", 2),
            (alice.Assessment, alice.ConditionalAccessPolicyName, alice.WorkflowName, alice.AuthenticationWorkflow.AuthenticationWorkflowSteps.Count));
        var bob = await Assess(app, ids, application, "bob");
        Assert.Equal((ConditionalAccessPolicyAssessment.Blocked, "Bob"), (bob.Assessment, bob.ConditionalAccessPolicyName));
        // Carol has no user or group policy, so the all-users policy applies to her.
        var carol = await Assess(app, ids, application, "carol");
        Assert.Equal((ConditionalAccessPolicyAssessment.MfaNotRequired, "Everyone"), (carol.Assessment, carol.ConditionalAccessPolicyName));

        // Create a policy for Carol and group g2, then update it to all users.
        var service = app.Get<IConditionalAccessService>();
        // This one-step workflow is the one the new policy will use.
        var workflow = await app.Add(Workflow("One step", 1));
        // u-nobody is not in the tenant, and g2 is given as an excluded group.
        var create = new ConditionalAccessPolicyCreateRequest(ServiceType.AdminConsole, "admin", "1")
        {
            PermissionsClaimValue = TestApp.AllPermissions, OrgId = 1, Name = "New", Description = "d", PolicyStatus = PolicyStatus.Enabled,
            Assessment = ConditionalAccessPolicyAssessment.MfaRequired, AuthenticationWorkflowId = workflow.AuthenticationWorkflowId,
            AssignedApplicationIds = [application.ApplicationId],
            UserAssignments = [new() { IdentitySourceId = ids, Identifier = "u-carol" }, new() { IdentitySourceId = ids, Identifier = "u-nobody" }],
            GroupAssignments = [new() { IdentitySourceId = ids, Identifier = "g2", Exclude = true }]
        };
        await service.CreateConditionalAccessPolicy(create);
        // The policy is found by its name, with its assignments and applications loaded for the
        // checks.
        var created = app.Db().Set<ConditionalAccessPolicy>().Include(x => x.UserAssignments).Include(x => x.GroupAssignments).Include(x => x.Applications).Single(x => x.Name == "New");
        // Only u-carol is kept, so the test expects an unknown user identifier to be dropped on
        // create.
        Assert.Equal((workflow.AuthenticationWorkflowId, "u-carol", "g2", true, application.ApplicationId),
            (created.AuthenticationWorkflowId, Assert.Single(created.UserAssignments).Identifier, Assert.Single(created.GroupAssignments).Identifier,
                created.GroupAssignments[0].Exclude, Assert.Single(created.Applications).ApplicationId));
        // Carol now has a direct policy, and it wins over the all-users one.
        var carolNow = await Assess(app, ids, application, "carol");
        Assert.Equal(("New", "One step"), (carolNow.ConditionalAccessPolicyName, carolNow.WorkflowName));

        // The update switches to AllUsers and Blocked and sends no user or group assignments.
        await service.UpdateConditionalAccessPolicy(new ConditionalAccessPolicyUpdateRequest(ServiceType.AdminConsole, "admin", "1")
        {
            PermissionsClaimValue = TestApp.AllPermissions, PolicyId = created.PolicyId, Name = "Renamed", Description = "e",
            PolicyStatus = PolicyStatus.Disabled, Assessment = ConditionalAccessPolicyAssessment.Blocked, AuthenticationWorkflowId = workflow.AuthenticationWorkflowId,
            AllUsers = true, AssignedApplicationIds = [application.ApplicationId]
        });
        var updated = app.Db().Set<ConditionalAccessPolicy>().Include(x => x.UserAssignments).Include(x => x.GroupAssignments).Include(x => x.Applications).Single(x => x.PolicyId == created.PolicyId);
        // The request still passes a workflow id, yet Blocked clears it, and AllUsers leaves no
        // user or group assignments.
        Assert.Equal(("Renamed", PolicyStatus.Disabled, ConditionalAccessPolicyAssessment.Blocked, null, true, 0, 0, 1),
            (updated.Name, updated.Status, updated.Assessment, updated.AuthenticationWorkflowId, updated.AllUsers, updated.UserAssignments.Count, updated.GroupAssignments.Count, updated.Applications.Count));

        // A claim of another organisation, and an unknown policy id.
        create.PermissionsClaimValue = "2/*~0/0/*/*";
        // The same create request is sent again with only the claim changed.
        await Assert.ThrowsAsync<AuthorizationException>(() => service.CreateConditionalAccessPolicy(create));
        // No policy has id 999.
        var unknown = await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateConditionalAccessPolicy(
            new ConditionalAccessPolicyUpdateRequest(ServiceType.AdminConsole, "admin", "1") { PermissionsClaimValue = TestApp.AllPermissions, PolicyId = 999 }));
        Assert.Equal("Policy not found", unknown.Message);
    }

    [Fact]
    public async Task AccessRequestFallsThroughTiersAndPicksLongestWorkflow()
    {
        using var app = new TestApp();
        var (ids, application) = await ArrangeEntra(app);

        // No policy at all blocks.
        var none = await Assess(app, ids, application, "alice");
        // When no policy applies, the service blocks and reports a fixed policy name.
        Assert.Equal((ConditionalAccessPolicyAssessment.Blocked, "No Conditional Access Policy"), (none.Assessment, none.ConditionalAccessPolicyName));

        // The organisation's system policy is the last resort.
        await AddPolicy(app, null, "System", ConditionalAccessPolicyAssessment.MfaNotRequired, allUsers: true);
        // System has AllApplications and AllUsers, so it is chosen when nothing narrower applies.
        Assert.Equal("System", (await Assess(app, ids, application, "alice")).ConditionalAccessPolicyName);

        // A disabled direct policy falls through; a direct policy is skipped for a member of its
        // excluded group; of the enabled group policies the one with most steps wins.
        await AddPolicy(app, application, "Disabled", ConditionalAccessPolicyAssessment.Blocked, user: "u-alice", identitySourceId: ids, status: PolicyStatus.Disabled);
        await AddPolicy(app, application, "Excluded", ConditionalAccessPolicyAssessment.Blocked, user: "u-alice", excludedGroup: "g1", identitySourceId: ids);
        await AddPolicy(app, application, "One", ConditionalAccessPolicyAssessment.MfaRequired, Workflow("W1", 1), group: "g1", identitySourceId: ids);
        // One and Three both apply to Alice through g1; Three has 3 steps against One's 1, so
        // Three wins.
        await AddPolicy(app, application, "Three", ConditionalAccessPolicyAssessment.MfaRequired, Workflow("W3", 3), group: "g1", identitySourceId: ids);
        // W5 has the most steps, but Alice is not in g2, so this policy plays no part.
        await AddPolicy(app, application, "Not a member", ConditionalAccessPolicyAssessment.MfaRequired, Workflow("W5", 5), group: "g2", identitySourceId: ids);
        // Disabled and Excluded both name Alice directly, yet neither is chosen, so the choice
        // falls through to her group policies.
        var alice = await Assess(app, ids, application, "alice");
        Assert.Equal(("Three", "W3"), (alice.ConditionalAccessPolicyName, alice.WorkflowName));

        // MFA required with a workflow of no steps blocks.
        await AddPolicy(app, application, "Empty", ConditionalAccessPolicyAssessment.MfaRequired, Workflow("W0", 0), user: "u-bob", identitySourceId: ids);
        // Bob's direct MfaRequired policy has a workflow with zero steps, so the result is
        // Blocked.
        Assert.Equal(ConditionalAccessPolicyAssessment.Blocked, (await Assess(app, ids, application, "bob")).Assessment);
    }

    [Fact]
    public async Task PolicyCreationRules()
    {
        using var app = new TestApp();
        var (ids, application) = await ArrangeEntra(app);
        var service = app.Get<IConditionalAccessService>();
        // The system policy exists before any create is attempted.
        await AddPolicy(app, null, "System", ConditionalAccessPolicyAssessment.MfaNotRequired, allUsers: true);
        // allUsers sets both AllUsers and AllApplications, so Request(..., true) asks for a second
        // system policy.
        ConditionalAccessPolicyCreateRequest Request(ConditionalAccessPolicyAssessment assessment, int? workflowId, bool allUsers) =>
            new(ServiceType.AdminConsole, "admin", "1")
            {
                PermissionsClaimValue = TestApp.AllPermissions, OrgId = 1, Name = "P", Assessment = assessment, AuthenticationWorkflowId = workflowId,
                AllUsers = allUsers, AllApplications = allUsers, AssignedApplicationIds = [application.ApplicationId], UserAssignments = [], GroupAssignments = []
            };

        // The create is refused because System already holds that role, and the message starts
        // with its name.
        var second = await Assert.ThrowsAsync<ArgumentException>(() => service.CreateConditionalAccessPolicy(Request(ConditionalAccessPolicyAssessment.Blocked, null, true)));
        Assert.StartsWith("A System Policy (System)", second.Message);
        // MfaRequired is asked for without a workflow id.
        var noWorkflow = await Assert.ThrowsAsync<ArgumentException>(() => service.CreateConditionalAccessPolicy(Request(ConditionalAccessPolicyAssessment.MfaRequired, null, false)));
        Assert.Equal("Authentication workflow must be set if assessment is set to MFA Required", noWorkflow.Message);
        // An organisation 1 policy may not use this workflow, which belongs to organisation 2.
        var otherOrg = await app.Add(new AuthenticationWorkflow { OrgId = 2, Name = "Other", Description = "", AuthenticationWorkflowSteps = [] });
        await Assert.ThrowsAsync<AuthorizationException>(() => service.CreateConditionalAccessPolicy(Request(ConditionalAccessPolicyAssessment.MfaRequired, otherOrg.AuthenticationWorkflowId, false)));
        // Only System remains, so none of the three refused creates saved anything.
        Assert.Single(app.Db().Set<ConditionalAccessPolicy>());
    }

    [Fact]
    public async Task J20_NpsExtension()
    {
        using var app = new TestApp();
        var (ids, application) = await ArrangeEntra(app);
        var db = app.Db();
        // The domain links org.example to the application and to the Entra identity source; every
        // username in this test is under org.example.
        db.Add(new Domain { OrgId = 1, FQDN = "org.example", Applications = [db.Set<Application>().Find(application.ApplicationId)], IdentitySources = [db.Set<IdentitySource>().Find(ids)] });
        // The agent id "nps-client" is the RADIUS client id that MfaCheck is called with below.
        db.Add(new NpsExtensionClientServiceProvider(1, "sp-guid", "NPS", application.ApplicationId, "") { Agents = [new NpsExtensionAgent(1, "nps-client", "NPS", [1], [2])] });
        await db.SaveChangesAsync();
        // The tokens are assigned to u-alice, Alice's id in the tenant.
        await AddTokens(app, ids, "u-alice");
        var nps = app.Get<INpsExtensionService>();

        // MFA check: Alice is found in her directory, and has no MFA licence.
        var check = await nps.MfaCheck(new NpsExtensionMfaCheckRequest { Username = "alice@org.example" }, "nps-client", "https://sts.example");
        // For a user without an MFA licence the test expects StatusCode 0, validAccess false and
        // authCode true.
        Assert.Equal((0, false, true), ((int)Property(check, "StatusCode"), (bool)Property(Property(check, "Value"), "validAccess"), (bool)Property(Property(check, "Value"), "authCode")));
        // Single() holds because the refused check writes exactly one activity log entry.
        var log = app.Db().Set<ActivityLog>().Single();
        Assert.Equal(("alice (alice@org.example)", "User does not have an MFA License"), (log.Actor, log.ActivityDescription));

        // Verify, on the session that a licensed check opens (put straight into the session cache).
        var sessionId = NpsSession(app, ids, "OTP,PUSH");
        // A wrong code keeps validAccess true and asks again. authCode becomes the current
        // method's name, and the message repeats the prompt and gives the number that switches to
        // PUSH.
        var wrong = Property(await nps.Verify(Verify(sessionId, "000000"), "https://sts.example"), "Value");
        Assert.Equal((true, "OTP", "Incorrect response. Please try again. Please enter your OTP code. Alernatively please enter 1 for Push"),
            ((bool)Property(wrong, "validAccess"), (string)Property(wrong, "authCode"), (string)Property(wrong, "message")));
        // The right TOTP passes the only step, and authCode becomes false.
        var granted = Property(await nps.Verify(Verify(sessionId, new Totp(OtpSeed).ComputeTotp()), "https://sts.example"), "Value");
        Assert.Equal((true, false), ((bool)Property(granted, "validAccess"), (bool)Property(granted, "authCode")));
    }

    [Fact]
    public async Task NpsVerifySwitchesToPushByNumberAndRefusesUnknownClientsProtocolsAndTimedOutSessions()
    {
        using var app = new TestApp();
        var (ids, _) = await ArrangeEntra(app);
        // Alice's one push authenticator accepts. No tokens are added yet, so the OTP method has
        // none.
        app.Stub<Stubs.PushAuthenticationService>().SetAuthenticator(ids, "u-alice", 7, "Phone", PushAuthenticationResponse.Accept);
        var nps = app.Get<INpsExtensionService>();

        // The code "1" switches the step to PUSH, and the accepted push grants access.
        var pushed = Property(await nps.Verify(Verify(NpsSession(app, ids, "OTP,PUSH"), "1"), "https://sts.example"), "Value");
        Assert.Equal((true, false), ((bool)Property(pushed, "validAccess"), (bool)Property(pushed, "authCode")));

        // MS-CHAPv2 carries the OTP hidden in an NT-Response (RADIUS form: ident, flags, peer
        // challenge, 8 reserved bytes, NT-Response).
        await AddTokens(app, ids, "u-alice");
        // challenge is the authenticator challenge and peer the peer challenge, each 16 random
        // bytes.
        byte[] challenge = RandomNumberGenerator.GetBytes(16), peer = RandomNumberGenerator.GetBytes(16);
        // In the NT-Response calculation, the current TOTP takes the place of the password.
        var ntResponse = Helpers.Mschapv2Verifier.GenerateNtResponse(challenge, peer, "alice@org.example", new Totp(OtpSeed).ComputeTotp());
        // Both the challenge and the response are sent base64-encoded in the credential.
        var mschap = new NpsExtensionVerifyRequest
        {
            Session_id = NpsSession(app, ids, "OTP"), Protocol = "MSCHAPv2",
            Credential = new NpsExtensionCredential
                { Ms_chap_challenge = Convert.ToBase64String(challenge), Ms_chap2_response = Convert.ToBase64String([0, 0, .. peer, .. new byte[8], .. ntResponse]) }
        };
        // The test expects the service to recover the OTP from the NT-Response and grant the OTP
        // step.
        var chapGranted = Property(await nps.Verify(mschap, "https://sts.example"), "Value");
        Assert.Equal((true, false), ((bool)Property(chapGranted, "validAccess"), (bool)Property(chapGranted, "authCode")));
        // A static password step takes no MS-CHAPv2 answer: it is refused, not a server error.
        mschap.Session_id = NpsSession(app, ids, "SPASS");
        // The same MS-CHAPv2 credential is sent on a session whose step is SPASS.
        var spassDenied = await nps.Verify(mschap, "https://sts.example");
        Assert.Equal((0, false), ((int)Property(spassDenied, "StatusCode"), (bool)Property(Property(spassDenied, "Value"), "validAccess")));

        // No service provider has an agent with id "other".
        var unknownClient = await nps.MfaCheck(new NpsExtensionMfaCheckRequest { Username = "alice@org.example" }, "other", "https://sts.example");
        Assert.Equal((400, "A service provider has not been found for this Radius client"), ((int)Property(unknownClient, "StatusCode"), (string)Property(unknownClient, "message")));
        var chap = Verify(NpsSession(app, ids, "OTP"), "1");
        // The helper's protocol, " PAP " with spaces, is accepted in the tests above, while "chap"
        // is refused.
        chap.Protocol = "chap";
        var unsupported = await nps.Verify(chap, "https://sts.example");
        Assert.Equal((400, "Unsupported protocol chap used for request"), ((int)Property(unsupported, "StatusCode"), (string)Property(unsupported, "message")));

        // An unknown session id is denied with errorCode 401.
        var denied = Property(await nps.Verify(Verify("gone", "1"), "https://sts.example"), "Value");
        Assert.Equal((false, 401), ((bool)Property(denied, "validAccess"), (int)Property(denied, "errorCode")));
    }

    [Fact]
    public async Task EntraStepsGoThroughTheEntraStandIn()
    {
        using var app = new TestApp();
        var (ids, _) = await ArrangeEntra(app);
        var tenant = app.Stub<Stubs.AzureTenants>().For(ids);
        // The voice session checked below must show this number.
        tenant.FindUser("u-alice").MobilePhone = "+44 100";
        var service = app.Get<IAuthenticationWorkflowService>();
        // The session has four Entra steps: ESMS, EVOICEOTP, EPUSHNM and EPUSH.
        var sessionId = EntraSession(app, ids, ServiceProviderType.Oidc, "ESMS", "EVOICEOTP", "EPUSHNM", "EPUSH");

        // Each Entra step starts by sending the code or push, and checks the answer with Entra.
        var sms = await service.StartEntraAuthenticationWorkflowStep(sessionId);
        // Started confirms that the code went out. The tenant now holds one phone session, and its
        // Code is the right answer.
        Assert.True(sms.Started);
        var smsCode = Assert.Single(tenant.PhoneSessions.Values).Code;
        Assert.Equal(2, ((AgentDisplayPromptInstruction)await service.ProcessWorkflowStepResponse(Answer(sessionId, smsCode))).CurrentStep);
        Assert.True((await service.StartEntraAuthenticationWorkflowStep(sessionId)).Started);
        // Single() holds again, so the SMS phone session is gone once answered; the new one uses
        // the voice channel to Alice's number.
        var voice = Assert.Single(tenant.PhoneSessions.Values);
        Assert.Equal(("Voice", "+44 100"), (voice.Channel, voice.PhoneNumber));
        Assert.Equal(3, ((AgentDisplayPromptInstruction)await service.ProcessWorkflowStepResponse(Answer(sessionId, voice.Code))).CurrentStep);
        var push = await service.StartEntraAuthenticationWorkflowStep(sessionId);
        // Starting EPUSHNM returns as Entropy the code held in the tenant's phone session.
        Assert.Equal(Assert.Single(tenant.PhoneSessions.Values).Code, push.Entropy);
        // With no answer in the tenant, the session stays on step 3 with an error instead of
        // denying access.
        var unanswered = (AgentDisplayPromptInstruction)await service.ProcessWorkflowStepResponse(Answer(sessionId, null));
        Assert.Equal((3, "The user did not respond"), (unanswered.CurrentStep, unanswered.ErrorMessage));
        // Alice's answer, keyed by her upn, lets the same null response pass step 3.
        tenant.Answers["alice@org.example"] = true;
        Assert.Equal(4, ((AgentDisplayPromptInstruction)await service.ProcessWorkflowStepResponse(Answer(sessionId, null))).CurrentStep);
        // Starting is refused for EPUSH, the fourth step.
        await Assert.ThrowsAsync<ArgumentException>(() => service.StartEntraAuthenticationWorkflowStep(sessionId));
        // With Alice's answer still true, a null response completes EPUSH and access is granted.
        Assert.IsType<AgentGrantAccessInstruction>(await service.ProcessWorkflowStepResponse(Answer(sessionId, null)));

        // An EAM session asks again for a blank code.
        var eam = EntraSession(app, ids, ServiceProviderType.Eam, "OTP");
        // In an EAM session a blank OTP brings a retry prompt, not a denial.
        Assert.Equal("OTP cannot be blank!", ((AgentDisplayPromptInstruction)await service.ProcessWorkflowStepResponse(Answer(eam, " "))).ErrorMessage);

        // A wrong SMS code denies access.
        var other = EntraSession(app, ids, ServiceProviderType.Oidc, "ESMS");
        await service.StartEntraAuthenticationWorkflowStep(other);
        // In an OIDC session a wrong SMS code denies access at once.
        Assert.Equal("Access Denied", ((AgentDenyAccessInstruction)await service.ProcessWorkflowStepResponse(Answer(other, "x"))).ErrorMessage);
    }

    /// <summary>
    /// A PAP credential carries the code as plain text, and the protocol name is padded with
    /// spaces.
    /// </summary>
    private static NpsExtensionVerifyRequest Verify(string sessionId, string code) =>
        new() { Session_id = sessionId, Username = "alice@org.example", Protocol = " PAP ", Credential = new NpsExtensionCredential { Code = code } };

    /// <summary>
    /// Builds an NPS extension client session with one step for each method string given.
    /// </summary>
    private static string NpsSession(TestApp app, int identitySourceId, string authMethods) =>
        EntraSession(app, identitySourceId, ServiceProviderType.NpsExtensionClient, authMethods);

    /// <summary>
    /// A session of Alice from the Entra directory, as StartSession keeps it once her licence
    /// passes (no licence can, so it is put straight into the session cache).
    /// </summary>
    private static string EntraSession(TestApp app, int identitySourceId, ServiceProviderType serviceProviderType, params string[] steps)
    {
        // ServiceType is NpsExtension whatever serviceProviderType is given. Steps are numbered
        // from 1, the session starts at step 1, and ChallengeDataByAuthCode starts empty.
        var session = new SessionData
        {
            SessionId = Guid.NewGuid().ToString(), Username = "alice@org.example", CurrentStep = 1, ServiceType = ServiceType.NpsExtension,
            ServiceProviderType = serviceProviderType, StsUrl = "https://sts.example", ApplicationName = "App",
            ConditionalAccessPolicyName = "Policy", WorkflowName = "Workflow", ChallengeDataByAuthCode = [],
            SessionWorkflowSteps = steps.Select((x, i) => new SessionWorkflowStep { StepOrder = i + 1, AuthMethods = x }).ToList(),
            AuthenticationUser = new AuthenticationUser
            {
                OrgId = 1, IdentitySourceId = identitySourceId, IdentitySourceType = IdentitySourceType.Entra, Uuid = "u-alice",
                Upn = "alice@org.example", DisplayName = "alice"
            }
        };
        // The session is cached under its own id with an absolute expiry 20 minutes ahead; the
        // tests rely on the service finding it by the id each call passes.
        app.Stub<IMemoryCache>().Set(session.SessionId, session, DateTimeOffset.UtcNow.AddMinutes(20));
        return session.SessionId;
    }
}
