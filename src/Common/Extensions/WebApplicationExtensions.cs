/*
 * Startup helpers that each open a service scope, resolve the DbContext, act on the database and
 * return the builder for chaining. EnsureCreated creates the database and schema only when the
 * database is absent. CreateDbFunctions runs each SQL statement from the context's dbFunctions
 * list. Both work synchronously and dispose the scope, and the context with it, on return.
 */
using ApplicationCore.Common.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ApplicationCore.Common.Extensions
{
    public static class WebApplicationExtensions
    {
        /// <summary>
        /// Creates An Empty Database On Startup
        /// </summary>
        /// <typeparam name="TContext">DatabaseContext</typeparam>
        /// <param name="builder">WebApplication</param>
        public static IApplicationBuilder EnsureCreated<TContext>(this IApplicationBuilder builder) where TContext : DbContext
        {
            // DbContext registrations are scoped by default, so the context is resolved inside a
            // scope disposed at method end.
            using var serviceScope = builder.ApplicationServices.CreateScope();

            var dbContext = serviceScope.ServiceProvider.GetRequiredService<TContext>();
            dbContext.Database.EnsureCreated();

            return builder;
        }
        /// <summary>
        /// Creates Dependent Database functions Defined in DBFunction class.
        /// </summary>
        /// <typeparam name="TContext">DbContext</typeparam>
        /// <param name="builder">IApplicationBuilder</param>
        public static IApplicationBuilder CreateDbFunctions<TContext>(this IApplicationBuilder builder) where TContext : DbContext
        {
            using var serviceScope = builder.ApplicationServices.CreateScope();

            // TContext must derive from BaseDBContext, because the as-cast yields null otherwise;
            // a null dbFunctions list skips execution.
            var dbContext = serviceScope.ServiceProvider.GetRequiredService<TContext>() as BaseDBContext;
            if (dbContext.dbFunctions != null)
            {
                // ExecuteSql turns interpolated values in each FormattableString into parameters,
                // and the statements run in list order.
                foreach (var dbFunction in dbContext.dbFunctions.list)
                    dbContext.Database.ExecuteSql(dbFunction.Function);
            }

            return builder;
        }
    }
}
