/*
 * Runs the real program from Program.Build through an in-memory TestServer and checks three
 * things. First, how the JWT middleware turns an Authorization header into AuthData and rewrites
 * the request body. Second, how the exception middleware turns exception types into status codes
 * and JSON error bodies. Third, how start-up creates the tables, seeds rows and runs database
 * functions. Serve appends a test endpoint after the program's own middleware, so each request
 * passes that middleware first; Echo and Send report back what the endpoint saw, and Jwt signs
 * tokens with TestApp's secret or another one.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ApplicationCore.Common.Data;
using ApplicationCore.Common.Extensions;
using ApplicationCore.Common.Interfaces;
using ApplicationCore.Entities;
using ApplicationCore.Exceptions;
using ApplicationCore.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Web;
using Xunit;

namespace ApplicationCore.Tests;

/// <summary>
/// The program itself: its container, repository, request pipeline (JwtMiddleware,
/// ExceptionMiddleware as Program.Build registers them) and database start-up.
/// </summary>
public class ProgramTests
{
    // ---------------------------------------------------------------- the program's pipeline

    /// <summary>
    /// Serves the pipeline that Program.Build made (UseCustomException, UseCustomJwt), ended by
    /// the given endpoint, through an in-memory TestServer.
    /// </summary>
    private static async Task<HttpClient> Serve(TestApp app, RequestDelegate endpoint)
    {
        // Run adds the endpoint as the terminal step after the middleware Program.Build
        // registered. It has to come before Build below, or the built delegate would not include
        // it.
        app.App.Run(endpoint);
        // The server is made over the program's own service provider rather than a host, and is
        // started by hand on the next line.
        var server = new TestServer(app.App.Services);
        // WebApplication exposes Build only through IApplicationBuilder. The built delegate is
        // wrapped in Pipeline so the server can call it for each request.
        await ((IServer)server).StartAsync(new Pipeline(((IApplicationBuilder)app.App).Build()), CancellationToken.None);
        return server.CreateClient();
    }

    /// <summary>
    /// A minimal IHttpApplication: each request gets a DefaultHttpContext over the server's
    /// features and is handed to the built pipeline. DisposeContext does nothing.
    /// </summary>
    private sealed class Pipeline(RequestDelegate pipeline) : IHttpApplication<HttpContext>
    {
        public HttpContext CreateContext(IFeatureCollection contextFeatures) => new DefaultHttpContext(contextFeatures);
        public Task ProcessRequestAsync(HttpContext context) => pipeline(context);
        public void DisposeContext(HttpContext context, Exception exception) { }
    }

    /// <summary>
    /// Answers with the AuthData that the request carries and the body as the endpoint reads it.
    /// </summary>
    private static async Task Echo(HttpContext context)
    {
        // The body is read after the middleware has run, so it shows whatever the JWT middleware
        // wrote back into the request.
        var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
        // Items["AuthData"] is where the middleware leaves the parsed token. When it left nothing,
        // auth is serialized as null and Send turns it back into a null AuthData.
        await context.Response.WriteAsJsonAsync(new { auth = context.Items["AuthData"] as AuthData, body });
    }

    private static async Task<(AuthData Auth, string Body)> Send(HttpClient client, string token, string body = null,
        string contentType = "application/json")
    {
        // Without a body the request is a GET. With one it is POSTed with the given content type,
        // so the stripping rules can be tried on non-JSON content.
        var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, "/echo");
        if (token != null)
        {
            // TryAddWithoutValidation passes the header through as written, including the bare
            // token without the Bearer scheme that one test sends.
            request.Headers.TryAddWithoutValidation("Authorization", token);
        }
        if (body != null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, contentType);
        }
        var response = await client.SendAsync(request);
        var json = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        // The web defaults read the camel-case names that WriteAsJsonAsync wrote, so "id" in the
        // echo fills AuthData.Id.
        return (json["auth"].Deserialize<AuthData>(new JsonSerializerOptions(JsonSerializerDefaults.Web)), (string)json["body"]);
    }

    /// <summary>
    /// Builds a token carrying the claims the middleware reads. Each parameter can spoil it in one
    /// way: another secret, negative minutes for a token already expired, a non-numeric id, or no
    /// branch claim.
    /// </summary>
    private static string Jwt(string secret = TestApp.JwtSecret, int minutes = 10, string id = "5", bool branch = true)
    {
        var claims = new List<Claim>
        {
            new("id", id), new("userType", "operator"), new("name", "Ann Smith"),
            new("permissions", "[\"1/*~0/0/*/*\",\"super-permission\"]"), new("role", "Admin"),
            new("username", "ann"), new("email", "ann@example.com"),
        };
        if (branch)
        {
            claims.Add(new Claim("branch", "HQ"));
        }
        // The signing key is the secret's ASCII bytes under HMAC-SHA256. The middleware accepts
        // only tokens signed with the same bytes of TestApp.JwtSecret.
        var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.ASCII.GetBytes(secret)), SecurityAlgorithms.HmacSha256);
        return "Bearer " + new JwtSecurityTokenHandler().WriteToken(
            new JwtSecurityToken(claims: claims, expires: DateTime.UtcNow.AddMinutes(minutes), signingCredentials: credentials));
    }

    /// <summary>
    /// Parses an echoed body so single properties can be read from it.
    /// </summary>
    private static JsonNode Body(string body) => JsonNode.Parse(body)!;

    // ---------------------------------------------------------------- J02 request authentication

    [Fact]
    public async Task J02_RequestAuthentication()
    {
        using var app = new TestApp();
        var client = await Serve(app, Echo);

        // The client sends an Auth of its own with Id 99; the echo shows what the middleware made
        // of it.
        var (auth, body) = await Send(client, Jwt(), "{\"name\":\"n1\",\"Auth\":{\"Id\":99}}");
        // Every claim Jwt wrote reaches AuthData, with the id claim "5" parsed to the long 5.
        Assert.Equal((5L, "operator", "Ann Smith", "Admin", "ann", "ann@example.com", "HQ"),
            (auth.Id, auth.UserType, auth.Name, auth.Role, auth.Username, auth.Email, auth.Branch));
        // The permissions claim is a JSON array inside a string and arrives as a list of its two
        // entries.
        Assert.Equal(["1/*~0/0/*/*", "super-permission"], auth.Permissions);
        // The client's Auth is replaced by the server's copy; the rest of the body stays.
        Assert.Equal("n1", (string)Body(body)["name"]);
        // The Id is 5 from the token, not the 99 the client sent.
        Assert.Equal(5, (long)Body(body)["Auth"]!["Id"]!);
        Assert.Equal("HQ", (string)Body(body)["Auth"]!["Branch"]);

        // A token signed with another secret: no AuthData, and the client's Auth is stripped.
        (auth, body) = await Send(client, Jwt("another-secret-that-is-long-enough-for-hmac-sha256"), "{\"name\":\"n1\",\"Auth\":{\"Id\":99}}");
        Assert.Null(auth);
        // Only name remains in the body, and nothing is put in place of the stripped Auth.
        Assert.Equal("{\"name\":\"n1\"}", body);
    }

    [Fact]
    public async Task TokenIsRefusedWhenExpiredOrAClaimIsMissingOrMalformed()
    {
        using var app = new TestApp();
        var client = await Serve(app, Echo);

        // An expired token, one without the branch claim, and one whose id is not a number are
        // each treated like a bad signature: no AuthData, and the client's Auth is removed.
        foreach (var token in new[] { Jwt(minutes: -1), Jwt(branch: false), Jwt(id: "five") })
        {
            var (auth, body) = await Send(client, token, "{\"x\":1,\"Auth\":{\"Id\":99}}");
            Assert.Null(auth);
            Assert.Equal("{\"x\":1}", body);
        }
    }

    [Fact]
    public async Task ClientAuthIsStrippedOnlyFromJsonObjects()
    {
        using var app = new TestApp();
        var client = await Serve(app, Echo);

        // Without a token every casing of Auth goes; other properties stay.
        var (auth, body) = await Send(client, null, "{\"auth\":1,\"x\":2,\"AUTH\":3}");
        // All three casings, auth, AUTH and the property between them, are handled: the two Auth
        // variants go and x stays, so the name match ignores case.
        Assert.Null(auth);
        Assert.Equal("{\"x\":2}", body);

        // Arrays, non-JSON content and unparseable JSON pass unchanged.
        Assert.Equal("[{\"Auth\":1}]", (await Send(client, null, "[{\"Auth\":1}]")).Body);
        // The same text that would lose Auth as JSON is left alone when sent as text/plain.
        Assert.Equal("{\"Auth\":1}", (await Send(client, null, "{\"Auth\":1}", "text/plain")).Body);
        // A truncated object cannot be parsed, so it is passed on exactly as sent.
        Assert.Equal("{\"Auth\":", (await Send(client, null, "{\"Auth\":")).Body);
    }

    [Fact]
    public async Task ValidTokenAddsAuthToEmptyBodiesAndKeepsOtherBodies()
    {
        using var app = new TestApp();
        var client = await Serve(app, Echo);

        // An empty body becomes an object holding only Auth; a token without "Bearer " works too.
        var (auth, body) = await Send(client, Jwt()["Bearer ".Length..]);
        Assert.Equal(5, auth.Id);
        // The created body has Auth as its only property.
        Assert.Equal(["Auth"], Body(body).AsObject().Select(x => x.Key));

        // A body that is not a JSON object is given back as sent, with the AuthData on the request.
        (auth, body) = await Send(client, Jwt(), "[1,2]");
        // The array is not rewritten, yet the AuthData is still set on the request.
        Assert.Equal(("ann", "[1,2]"), (auth.Username, body));
    }

    [Fact]
    public async Task ValidTokenPassesBinaryBodiesByteForByte()
    {
        using var app = new TestApp();
        // This endpoint copies the request body straight into the response, so any decoding and
        // re-encoding of the body by the middleware would show as changed bytes.
        var client = await Serve(app, context => context.Request.Body.CopyToAsync(context.Response.Body));
        var bytes = new byte[] { 0xFF, 0xD8, 0x00, 0x80, 0x7B };
        var request = new HttpRequestMessage(HttpMethod.Post, "/upload") { Content = new ByteArrayContent(bytes) };
        request.Headers.TryAddWithoutValidation("Authorization", Jwt());

        // The response must hold exactly the bytes that were sent.
        Assert.Equal(bytes, await (await client.SendAsync(request)).Content.ReadAsByteArrayAsync());
    }

    // ---------------------------------------------------------------- J03 exception handling

    [Fact]
    public async Task J03_ExceptionHandling()
    {
        // Each path throws one exception, and that exception's message must come back in the error
        // body.
        var exceptions = new Dictionary<string, Exception>
        {
            ["/notfound"] = new KeyNotFoundException("no token 7"),
            ["/unauthorized"] = new UnauthorizedAccessException("sign in"),
            ["/forbidden"] = new AuthorizationException("not allowed"),
            ["/license"] = new LicenseException(),
            ["/bad"] = new ArgumentException("name is empty"),
            ["/other"] = new InvalidOperationException("broken"),
        };
        using var app = new TestApp();
        // Paths not in the table write "fine" instead of throwing.
        var client = await Serve(app, context => exceptions.TryGetValue(context.Request.Path, out var exception)
            ? throw exception
            : context.Response.WriteAsync("fine"));

        // The expected mapping is: KeyNotFoundException gives 404, UnauthorizedAccessException
        // gives 401, AuthorizationException and LicenseException both give 403, ArgumentException
        // gives 400, and any other exception gives 500.
        foreach (var (path, status, code) in new[]
                 {
                     ("/notfound", HttpStatusCode.NotFound, ResponseCode.NotFound),
                     ("/unauthorized", HttpStatusCode.Unauthorized, ResponseCode.UnAuthorized),
                     ("/forbidden", HttpStatusCode.Forbidden, ResponseCode.Forbidden),
                     ("/license", HttpStatusCode.Forbidden, ResponseCode.Forbidden),
                     ("/bad", HttpStatusCode.BadRequest, ResponseCode.BadRequest),
                     ("/other", HttpStatusCode.InternalServerError, ResponseCode.ServerError),
                 })
        {
            var response = await client.GetAsync(path);
            var body = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
            // Each error is answered with the status from the table and an application/json body.
            Assert.Equal((status, "application/json"), (response.StatusCode, response.Content.Headers.ContentType?.MediaType));
            // The body's code is the numeric ResponseCode and its message is the exception's own,
            // for example "no token 7" for /notfound.
            Assert.Equal(((int)code, exceptions[path].Message), ((int)body["code"]!, (string)body["message"]));
        }

        // A request that throws nothing passes through untouched.
        var fine = await client.GetAsync("/fine");
        // The error middleware leaves a normal response's status and text unchanged.
        Assert.Equal((HttpStatusCode.OK, "fine"), (fine.StatusCode, await fine.Content.ReadAsStringAsync()));
    }

    // ---------------------------------------------------------------- J04 database start-up

    public class Note
    {
        /// <summary>
        /// A plain entity for the scratch context; Id serves as its key by convention.
        /// </summary>
        public int Id { get; set; }
        public string Text { get; set; }
    }

    private sealed class Seeder(int id, string text) : IDBSeeder
    {
        /// <summary>
        /// Each seeder adds one Note as model seed data, so creating the schema also inserts that
        /// row.
        /// </summary>
        public void Initialize(ModelBuilder modelBuilder) => modelBuilder.Entity<Note>().HasData(new Note { Id = id, Text = text });
    }

    private sealed class Functions : IDBFunctions
    {
        /// <summary>
        /// The text the second function inserts and that the test reads back from Log.
        /// </summary>
        private const string Text = "from a function";

        // The second statement needs the first: they must run in list order.
        public List<DBFunction> list { get; } =
        [
            new() { Name = "log", Function = $"CREATE TABLE Log (Entry TEXT)" },
            new() { Name = "first entry", Function = $"INSERT INTO Log (Entry) VALUES ({Text})" },
        ];
    }

    /// <summary>
    /// A context whose model is seeded through DbSeed and that carries DBFunctions.
    /// </summary>
    private sealed class NotesContext(DbContextOptions<NotesContext> options) : BaseDBContext(options, new Functions())
    {
        /// <summary>
        /// Query access to the notes the seeders put into the model.
        /// </summary>
        public DbSet<Note> Notes => Set<Note>();

        /// <summary>
        /// DbSeed runs each given seeder against the model builder, so both notes become seed data
        /// of this context.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder) =>
            modelBuilder.DbSeed([new Seeder(1, "first"), new Seeder(2, "second")]);
    }

    [Fact]
    public async Task J04_DatabaseStartUp()
    {
        // The program's start created every table of its model.
        using (var app = new TestApp())
        {
            var db = app.Db();
            // SQLite lists its tables in sqlite_master. EF's SqlQuery of a scalar type reads the
            // column named Value, hence the alias.
            var tables = await db.Database.SqlQuery<string>($"SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToListAsync();
            // Several entity types can map to one table, hence Distinct.
            var modelTables = db.Model.GetEntityTypes().Select(x => x.GetTableName()).Distinct().ToList();
            // A floor showing that the program's full model was loaded, not an empty one.
            Assert.True(modelTables.Count > 50);
            // Every table of the model must exist in the file; tables the model does not know are
            // allowed.
            Assert.Empty(modelTables.Except(tables));
        }

        // EnsureCreated, then CreateDbFunctions, on a context that has seeders and functions.
        var path = Path.Combine(Path.GetTempPath(), $"security-notes-{Guid.NewGuid():N}.db");
        // A separate database file and container, so the start-up helpers run on a context that
        // has seeders and functions but none of the program's model.
        var services = new ServiceCollection().AddDbContext<NotesContext>(x => x.UseSqlite($"Data Source={path}")).BuildServiceProvider();
        try
        {
            // EnsureCreated makes the file, the Notes table and its seed rows. CreateDbFunctions
            // then runs the context's DBFunctions, which create Log and write to it.
            new ApplicationBuilder(services).EnsureCreated<NotesContext>().CreateDbFunctions<NotesContext>();

            using var scope = services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<NotesContext>();
            // The two seeders' notes ordered by id read "1 first" and "2 second".
            Assert.Equal(["1 first", "2 second"], await db.Notes.OrderBy(x => x.Id).Select(x => x.Id + " " + x.Text).ToListAsync());
            // Log exists and holds the one row the functions inserted.
            Assert.Equal(["from a function"], await db.Database.SqlQuery<string>($"SELECT Entry AS Value FROM Log").ToListAsync());
        }
        finally
        {
            await services.DisposeAsync();
            // Disposing the container closes its contexts, and ClearAllPools drops the pooled
            // SQLite connections that would otherwise keep the file open and make the delete fail.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Delete(path);
        }
    }
}
