using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Model;
using Microsoft.EntityFrameworkCore;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data
{
    /// <summary>
    /// The local SQLite store of measures waiting to be posted and of open events; its tables are
    /// created on first use.
    /// </summary>
    public class SwarmContext : DbContext
    {
        private static readonly object createLock = new object();
        private readonly string connectionString;

        public SwarmContext(string connectionString)
        {
            this.connectionString = connectionString;
            lock (createLock)
            {
                Database.EnsureCreated();
            }
        }

        public DbSet<Measure> Measures { get; set; }
        public DbSet<SwarmEvent> SwarmEvents { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite(connectionString);
        }
    }
}
