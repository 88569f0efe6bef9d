using ApplicationCore.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace ApplicationCore.Common.Data
{
    /// <summary>
    /// Base of the program's database contexts. dbFunctions holds the SQL statements that
    /// CreateDbFunctions runs at startup; it is null when a context has none.
    /// </summary>
    public abstract class BaseDBContext : DbContext
    {
        public IDBFunctions dbFunctions;

        protected BaseDBContext(DbContextOptions options, IDBFunctions dbFunctions = null) : base(options)
        {
            this.dbFunctions = dbFunctions;
        }
    }
}
