/*
 * EF Core context over a SQLite file whose path is given per instance, exposing the stored file
 * records. Each context opens the file passed to its constructor when it is first configured.
 */
using Rennevex.Launcher.Source.Download.Files;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace Rennevex.Launcher.Source.Download.Data
{
    internal class DownloadDbContext : DbContext
    {
        private string DbPath;
        public DbSet<MultiFilesInfo> multiFilesInfo { get; set; }
		public DownloadDbContext(String dbPath)
		{
		   this.DbPath = dbPath;
		}
        protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseSqlite($"Data Source={DbPath}");
        public void ClearAllData()
        {
            Database.ExecuteSqlRaw("DELETE FROM multiFilesInfo");
            // Removing the table's sqlite_sequence entry after deleting every row makes
            // AUTOINCREMENT ids start again at 1 instead of continuing after the old maximum.
            Database.ExecuteSqlRaw("DELETE FROM sqlite_sequence WHERE name='multiFilesInfo'");
        }

        public async Task ClearAllDataAsync()
        {
            await Database.ExecuteSqlRawAsync("DELETE FROM multiFilesInfo");
            await Database.ExecuteSqlRawAsync("DELETE FROM sqlite_sequence WHERE name='multiFilesInfo'");
        }
    }
}
