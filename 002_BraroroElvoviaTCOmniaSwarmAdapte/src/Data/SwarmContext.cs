using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Model;
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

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

        /// <summary>
        /// SQLite keeps no DateTimeKind; event times are UTC, so they are read back as UTC.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            var utc = new ValueConverter<DateTime, DateTime>(v => v, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
            modelBuilder.Entity<SwarmEvent>().Property(e => e.StartTime).HasConversion(utc);
            modelBuilder.Entity<SwarmEvent>().Property(e => e.EndTime).HasConversion(utc);
            modelBuilder.Entity<SwarmEvent>().Property(e => e.UpdateTime).HasConversion(utc);
        }
    }
}
