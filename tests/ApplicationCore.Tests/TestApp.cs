using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Web;

namespace ApplicationCore.Tests;

/// <summary>
/// The program built by Program.Build on a database file of its own; tests take services from a
/// scope of it, put rows straight into its database and data into its stand-ins.
/// </summary>
public sealed class TestApp : IDisposable
{
    public const string JwtSecret = "tests-jwt-secret-that-is-long-enough-for-hmac-sha256";

    /// <summary>
    /// All operations on all objects of organisation 1, in the claim format of PermissionsHelper.
    /// </summary>
    public const string AllPermissions = "1/*~0/0/*/*";

    private readonly List<IServiceScope> _scopes = [];
    private readonly string _databasePath = Path.Combine(Path.GetTempPath(), $"security-tests-{Guid.NewGuid():N}.db");

    public TestApp()
    {
        App = Program.Build([], new Dictionary<string, string>
        {
            ["ConnectionStrings:Security"] = $"Data Source={_databasePath}",
            ["Jwt:Secret"] = JwtSecret,
        });
        Scope = App.Services.CreateScope();
    }

    public WebApplication App { get; }

    /// <summary>
    /// The scope that the services under test come from.
    /// </summary>
    public IServiceScope Scope { get; }

    public T Get<T>() where T : notnull => Scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// A database context of a new scope, which reads what the services wrote, not what the
    /// services' own context still tracks.
    /// </summary>
    public SecurityDbContext Db()
    {
        var scope = App.Services.CreateScope();
        _scopes.Add(scope);
        return scope.ServiceProvider.GetRequiredService<SecurityDbContext>();
    }

    /// <summary>
    /// A stand-in of stubs/Servers, the one instance that the program's services use.
    /// </summary>
    public T Stub<T>() where T : notnull => App.Services.GetRequiredService<T>();

    /// <summary>
    /// Saves rows straight into the database and returns the first.
    /// </summary>
    public async Task<T> Add<T>(T entity, params object[] more) where T : class
    {
        var db = Db();
        db.Add(entity);
        db.AddRange(more);
        await db.SaveChangesAsync();
        return entity;
    }

    public void Dispose()
    {
        Scope.Dispose();
        _scopes.ForEach(x => x.Dispose());
        ((IDisposable)App).Dispose();
        SqliteConnection.ClearAllPools();
        File.Delete(_databasePath);
    }
}
