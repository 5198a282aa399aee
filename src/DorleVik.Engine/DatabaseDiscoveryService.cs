using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace DorleVik.Engine
{
    public class DatabaseDiscoveryResult
    {
        public string DatabaseName { get; set; } = "";
        public string MifDisplay { get; set; } = "";
    }

    public static class DatabaseDiscoveryService
    {
        /// <summary>
        /// Connect to master, find all vitr-na-master-* databases,
        /// return the most recent one with a formatted display string.
        /// </summary>
        public static async Task<DatabaseDiscoveryResult> FindLatestVitrDatabaseAsync(string baseConnStr)
        {
            // The base string must end with a semicolon or be empty, since the database key is
            // appended directly.
            await using var conn = new SqlConnection(baseConnStr + "Database=master;");
            await conn.OpenAsync();

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT name FROM sys.databases
                WHERE name LIKE 'vitr-na-master-%'
                ORDER BY name";

            var dbNames = new List<string>();
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                dbNames.Add(reader.GetString(0));

            if (dbNames.Count == 0)
                throw new InvalidOperationException("No vitr-na-master-* databases found on the server.");

            // Suffixes that do not start with a yyyy-MM month are dropped; ordinal descending order
            // then puts the newest month first. If every name is dropped, First throws.
            var latest = dbNames
                .Select(n => new { Name = n, Suffix = n.Replace("vitr-na-master-", "") })
                .Where(x => Regex.IsMatch(x.Suffix, @"^\d{4}-\d{2}"))
                .OrderByDescending(x => x.Suffix)
                .First();

            // Expects the suffix to start yyyy-MM, e.g. "2024-03" gives year 2024, month 3 and a
            // display of the month name and year.
            var parts = latest.Suffix.Split('-');
            int year = int.Parse(parts[0]);
            int month = int.Parse(parts[1]);
            string mifDisplay = $"{new DateTime(year, month, 1):MMMM yyyy}";

            return new DatabaseDiscoveryResult
            {
                DatabaseName = latest.Name,
                MifDisplay = mifDisplay
            };
        }
    }
}
