using ApplicationCore.Common.Extensions;
using ApplicationCore.Interfaces;
using ApplicationCore.Services;
using Microsoft.EntityFrameworkCore;

namespace Web;

/// <summary>
/// The program: creates the services of ApplicationCore on the SQLite database, with the
/// stand-ins of stubs/Servers for the outside servers, and joins them to the host.
/// </summary>
public class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Builds the app; settings, when given, are laid over appsettings.json.
    /// </summary>
    public static WebApplication Build(string[] args, IDictionary<string, string> settings = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (settings != null)
        {
            builder.Configuration.AddInMemoryCollection(settings);
        }

        var services = builder.Services;
        services.AddDbContext<SecurityDbContext>(options =>
            options.UseSqlite(builder.Configuration.GetConnectionString("Security")));
        services.AddMemoryCache();

        services.AddScoped(typeof(IAsyncRepository<>), typeof(EfRepository<>));
        services.AddScoped<IOathTokenRepository, OathTokenRepository>();
        services.AddScoped<IGridCardTokenRepository, GridCardTokenRepository>();
        services.AddScoped<IRfidTokenRepository, RfidTokenRepository>();
        services.AddScoped<IDeviceFingerprintTokenRepository, DeviceFingerprintTokenRepository>();
        services.AddScoped<IUserTokenRepository, UserTokenRepository>();
        services.AddScoped<IIdentitySourceGroupMemberRepository, IdentitySourceGroupMemberRepository>();
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<ITokenAssignmentRepository, TokenAssignmentRepository>();
        services.AddScoped<IActivityLogRepository, ActivityLogRepository>();
        services.AddScoped<IUserAuthenticationService, UserAuthenticationService>();
        services.AddSingleton<IRequestProcessingManagementService, RequestProcessingManagementService>();

        // Every service class of ApplicationCore under each of its interfaces.
        foreach (var type in typeof(AssetService).Assembly.GetTypes()
                     .Where(t => t.Namespace == typeof(AssetService).Namespace && t.IsClass && !t.IsAbstract && t.IsPublic))
        {
            foreach (var serviceInterface in type.GetInterfaces())
            {
                services.AddScoped(serviceInterface, type);
            }
        }

        // The stand-ins for the outside servers, one instance each for the program's run; those
        // with progress events keep no data of their own and are scoped, like the services that
        // subscribe to their events.
        foreach (var type in typeof(Stubs.EmailService).Assembly.GetTypes()
                     .Where(t => t.Namespace == typeof(Stubs.EmailService).Namespace && t.IsClass && !t.IsAbstract && t.IsPublic))
        {
            var lifetime = type.GetEvents().Length > 0 ? ServiceLifetime.Scoped : ServiceLifetime.Singleton;
            services.Add(new ServiceDescriptor(type, type, lifetime));
            foreach (var serviceInterface in type.GetInterfaces())
            {
                services.Add(new ServiceDescriptor(serviceInterface, provider => provider.GetRequiredService(type), lifetime));
            }
        }

        var app = builder.Build();
        app.UseCustomException();
        app.UseCustomJwt(builder.Configuration["Jwt:Secret"]);
        app.EnsureCreated<SecurityDbContext>();
        app.CreateDbFunctions<SecurityDbContext>();
        return app;
    }
}
