/*
 * Keeps a second process-wide MySQL connection whose settings come from parameters without the
 * jallevia prefix. A static initializer assembles the connection string from the base64-decoded
 * server, port, database, user and password parameters and creates the connection object. The
 * first getDbInstance call opens it, and later calls reopen it when closed or broken. getSqlCmd
 * returns a command already bound to that connection.
 */
using MySql.Data.MySqlClient;

namespace Mediatheque.Entity.ConnectionSQL
{
    public class ConnectionSQLMultiSite
    {
        /// <summary>
        /// As a static initializer, this reads the parameters before any member of the class runs.
        /// </summary>
        private static string configuration = "SERVER=" + Tools.Encode.Base64Decode(new Parameter("Serveur", true).value) + ";PORT=" + Tools.Encode.Base64Decode(new Parameter("Port", true).value) + ";DATABASE=" + Tools.Encode.Base64Decode(new Parameter("Database", true).value) + ";UID=" + Tools.Encode.Base64Decode(new Parameter("UID", true).value) + ";PASSWORD=" + Tools.Encode.Base64Decode(new Parameter("Password", true).value) + ";Allow Zero Datetime = true;" ;


        static private MySqlConnection connection = new MySqlConnection(configuration);

        static private ConnectionSQLMultiSite dbInstance;

        private ConnectionSQLMultiSite()
        {
            
            connection.Open();
        }

        public static ConnectionSQLMultiSite getDbInstance()
        {
            if (dbInstance == null)
            {
                dbInstance = new ConnectionSQLMultiSite();
            }
            else if (connection.State == System.Data.ConnectionState.Broken || connection.State == System.Data.ConnectionState.Closed)
            {
                // Only the Broken and Closed states trigger a reopen; other states are returned
                // unchanged.
                connection.Open();
            }
                
            return dbInstance;
        }

        public MySqlCommand getSqlCmd( )
        {
           
           return connection.CreateCommand();
        }

        public MySqlConnection getSqlConnection()
        {
            return connection;
        }

        public MySqlTransaction getTransaction()
        {
            return connection.BeginTransaction();
        }

        public    static void refreshConfig()
        {
            

            // The string and connection are replaced only while no instance exists; after
            // getDbInstance has run, calls have no effect.
            if (dbInstance == null)
            {
                  configuration = "SERVER=" + Tools.Encode.Base64Decode(new Parameter("Serveur", true).value) + ";PORT=" + Tools.Encode.Base64Decode(new Parameter("Port", true).value) + ";DATABASE=" + Tools.Encode.Base64Decode(new Parameter("Database", true).value) + ";UID=" + Tools.Encode.Base64Decode(new Parameter("UID", true).value) + ";PASSWORD=" + Tools.Encode.Base64Decode(new Parameter("Password", true).value) + ";Allow Zero Datetime = true;";
                connection = new MySqlConnection(configuration);
            }

               
        }
    }
}
