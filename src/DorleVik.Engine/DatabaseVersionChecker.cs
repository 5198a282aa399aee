using System;
using System.Data.Common;
using System.Threading.Tasks;
using DorleVik.Engine.Models;

namespace DorleVik.Engine
{
    public static class DatabaseVersionChecker
    {
        /// <summary>
        /// Query DatabaseReleaseInfo for the latest release, the row with the highest Version and
        /// then Update, from the connected database. Returns null if the table holds no release.
        /// </summary>
        public static async Task<DatabaseReleaseVersion?> GetReleaseInfoAsync(DbConnection conn, bool isPostgres = false)
        {
            await using var cmd = conn.CreateCommand();
            // PostgreSQL folds unquoted names to lower case, so the mixed-case identifiers are
            // double-quoted; SQL Server brackets Update because it is a reserved word.
            cmd.CommandText = isPostgres
                ? @"SELECT ""Version"", ""MifMonth"", ""Update"" FROM ""DatabaseReleaseInfo"" ORDER BY ""Version"" DESC, ""Update"" DESC LIMIT 1"
                : "SELECT TOP 1 Version, MifMonth, [Update] FROM DatabaseReleaseInfo ORDER BY Version DESC, [Update] DESC";

            await using var reader = await cmd.ExecuteReaderAsync();
            // An empty table yields no row; a row without a Version is no release either.
            if (!await reader.ReadAsync() || reader.IsDBNull(0))
                return null;

            return new DatabaseReleaseVersion
            {
                Version = Convert.ToInt32(reader.GetValue(0)),
                MifMonth = Convert.ToDateTime(reader.GetValue(1)),
                Update = Convert.ToInt32(reader.GetValue(2)),
            };
        }

        /// <summary>
        /// Returns true if the selected database is behind the latest release.
        /// Compares Version first, then Update if versions match.
        /// </summary>
        public static bool IsBehind(DatabaseReleaseVersion selected, DatabaseReleaseVersion latest)
        {
            // Version outranks Update: a newer Version is ahead even with a lower Update, e.g.
            // Version 5 Update 1 is not behind Version 4 Update 9.
            if (selected.Version != latest.Version)
                return selected.Version < latest.Version;
            return selected.Update < latest.Update;
        }
    }
}
