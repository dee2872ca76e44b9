/*
 * Applies SQL migration scripts from a Migration folder next to the running assembly and records
 * each applied one in the migrations table. CreateMigrationTableIfNotExists must run first, since
 * SqlMigration queries that table. SqlMigration reports progress through its ref arguments: it
 * sets maximum to the number of .sql files and increases current by one for each file.
 */
using System;
using System.Data.SQLite;
using System.Windows;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Globalization;

namespace Mediatheque.Entity
{
    class Migration : Entity
    {
        public static void CreateMigrationTableIfNotExists()
        {
            SQLiteCommand createTable = Entity.dbInstance.getSqlLiteCmd();
            createTable.CommandText = "CREATE TABLE IF NOT EXISTS `migrations` ( `date` TEXT UNIQUE, PRIMARY KEY(`date`) );";
            createTable.ExecuteNonQuery();
        }

        /// <summary>
        /// Ajoute la structure de la base de donnée
        /// </summary>
        public static void SqlMigration(ref int current, ref int maximum)
        {
            try
            {
                // Only files whose name is a fourteen-digit yyyyMMddHHmmss stamp are applied; any
                // other .sql file gets a placeholder date, is skipped, and still counts towards
                // progress.
                string[] migrationFiles = Directory.GetFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Migration\", "*.sql");

                maximum = migrationFiles.Count();
                string tableName = "`migrations`";

                SQLiteCommand cmd = Entity.dbInstance.getSqlLiteCmd();

                foreach (string file in migrationFiles)
                {
                    string fileMigration = Path.GetFileNameWithoutExtension(file);

                    DateTime res;
                    try
                    {
                        res = DateTime.ParseExact(fileMigration, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        res = new DateTime(1, 1, 1);
                    }

                    if (res != new DateTime(1, 1, 1))
                    {
                        // Applied stamps are matched as text, so a script runs only when no row
                        // holds its exact name.
                        cmd.CommandText = "SELECT `date` FROM " + tableName + " WHERE `date` = '" + fileMigration + "'";

                        SQLiteDataReader resultMigration = cmd.ExecuteReader();
                        resultMigration.Read();

                        // Si la migration n'a pas déjà tournée
                        if (!resultMigration.HasRows)
                        {
                            // The reader is closed before the same command object is reused for
                            // the script.
                            resultMigration.Close();

                            cmd.CommandText = File.ReadAllText(file);
                            // The whole file runs as one command text. If it throws, the catch
                            // below stops every later file and the stamp is not recorded, so the
                            // script is tried again on the next run.
                            cmd.ExecuteNonQuery();

                            // The stored value is the parsed date formatted back into the same
                            // fourteen-digit pattern, which equals the file name for any name that
                            // parsed.
                            cmd.CommandText = "INSERT INTO " + tableName + " (`date`) VALUES ('" + res.ToString("yyyyMMddHHmmss") + "')";
                            cmd.ExecuteNonQuery();
                        }

                        resultMigration.Close();
                    }
                   
                    current ++;
                }
            }
            catch (Exception e)
            {
                // Any failure ends the loop; current keeps the count reached so far.
                MessageBox.Show("Sql migration : " + e.Message);
            }
        }
    }
}
