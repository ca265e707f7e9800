using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Model;
using System;
using System.Collections.Generic;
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
        private static readonly HashSet<string> createdStores = new HashSet<string>();
        private readonly string connectionString;

        public SwarmContext(string connectionString)
        {
            this.connectionString = connectionString;
            lock (createdStores)
            {
                if (!createdStores.Contains(connectionString))
                {
                    Database.EnsureCreated();
                    createdStores.Add(connectionString);
                }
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
