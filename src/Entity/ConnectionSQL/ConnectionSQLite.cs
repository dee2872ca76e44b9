/*
 * Keeps one process-wide SQLite connection whose connection string comes from the SQLLITECNX
 * application setting. The first getDbInstance call opens it. Unlike the MySQL holders,
 * getDbInstance never checks its state or reopens it. getSqlLiteCmd hands out text commands
 * created on this same connection.
 */
using System.Data.SQLite;
using Mediatheque.Properties;
namespace Mediatheque.Entity.ConnectionSQL
{
    public class ConnectionSQLite
    {
        private static SQLiteConnection dbConnection = new SQLiteConnection(Mediatheque.Properties.Settings.Default.SQLLITECNX.ToString());
        static private ConnectionSQLite dbInstance;

        private ConnectionSQLite()
        {
            dbConnection.Open();
        }

        public static ConnectionSQLite getDbInstance()
        {
            if (dbInstance == null)
            {
                // The constructor opens the connection, so an open failure propagates from this
                // first call.
                dbInstance = new ConnectionSQLite();
                
            }

            return dbInstance;
        }

        public SQLiteCommand getSqlLiteCmd()
        {
            SQLiteCommand cmd = dbConnection.CreateCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            return cmd;
        }

        public SQLiteConnection getSqlLiteConnection()
        {
            return dbConnection;
        }

        public SQLiteTransaction getTransaction()
        {
            return dbConnection.BeginTransaction();
        }

    }

}
