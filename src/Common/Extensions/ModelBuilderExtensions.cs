/*
 * Runs each seeder's Initialize against one shared ModelBuilder, in list order; an empty list does
 * nothing.
 */
using System.Collections.Generic;
using ApplicationCore.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace ApplicationCore.Common.Extensions
{
    public static class ModelBuilderExtensions
    {
        public static void DbSeed(this ModelBuilder modelBuilder, List<IDBSeeder> seeders)
        {
            foreach (var seeder in seeders)
            {
                seeder.Initialize(modelBuilder);
            }
        }
    }
}
