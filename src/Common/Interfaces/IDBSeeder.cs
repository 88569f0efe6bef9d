/*
 * Contract for DbSeed: each implementation receives the shared ModelBuilder.
 */
using Microsoft.EntityFrameworkCore;

namespace ApplicationCore.Common.Interfaces
{
    public interface IDBSeeder
    {
        void Initialize(ModelBuilder modelBuilder);
    }
}
