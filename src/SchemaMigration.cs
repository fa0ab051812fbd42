using System.Collections.Generic;
using System.Linq;

namespace QuareFen.LocalStorage
{
    /// <summary>
    /// One step of the schema; each script ends by setting PRAGMA user_version to its version.
    /// </summary>
    internal sealed class SchemaMigration
    {
        private static readonly SchemaMigration[] migrations =
        {
            new SchemaMigration(1, @"
PRAGMA journal_mode = WAL;
BEGIN;
CREATE TABLE Categories (
    Id INTEGER PRIMARY KEY,
    Name TEXT NOT NULL UNIQUE);
CREATE TABLE KeyValues (
    Id INTEGER PRIMARY KEY,
    CategoryId INTEGER NOT NULL,
    Name TEXT NOT NULL,
    Value,
    VersionId INTEGER NOT NULL,
    IsDeleted INTEGER NOT NULL DEFAULT 0,
    UNIQUE (CategoryId, Name));
CREATE INDEX KeyValuesVersionId ON KeyValues (VersionId);
PRAGMA user_version = 1;
COMMIT;")
        };

        private SchemaMigration(long userVersion, string sqlScript)
        {
            UserVersion = userVersion;
            SqlScript = sqlScript;
        }

        public long UserVersion { get; }

        public string SqlScript { get; }

        /// <summary>
        /// The migrations above currentUserVersion, in the order they must run.
        /// </summary>
        public static IEnumerable<SchemaMigration> GetMigrationForMigrationToLatestVersion(long currentUserVersion)
        {
            return migrations.Where(migration => migration.UserVersion > currentUserVersion);
        }
    }
}
