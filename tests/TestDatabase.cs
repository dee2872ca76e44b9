using Mediatheque.Entity;
using Mediatheque.Entity.ConnectionSQL;
using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mediatheque.Tests
{
    /// <summary>
    /// One fresh database file for the test run, the program's own Mediatheque.sqlite beside the
    /// test assembly, built from the migrations the program ships.
    /// Migration.SqlMigration names a WPF MessageBox, which Mono can't load, so its loop is
    /// followed here.
    /// </summary>
    static class TestDatabase
    {
        private static bool ready;

        public static void Ensure()
        {
            if (ready)
            {
                return;
            }
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mediatheque.sqlite"));
            Migration.CreateMigrationTableIfNotExists();
            foreach (string script in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Migration"), "*.sql").OrderBy(f => f))
            {
                Execute(File.ReadAllText(script));
            }
            ready = true;
        }

        public static void Execute(string sql)
        {
            var cmd = ConnectionSQLite.getDbInstance().getSqlLiteCmd();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        public static object Scalar(string sql)
        {
            var cmd = ConnectionSQLite.getDbInstance().getSqlLiteCmd();
            cmd.CommandText = sql;
            return cmd.ExecuteScalar();
        }
    }
}
