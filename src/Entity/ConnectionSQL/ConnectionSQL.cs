/*
 * Keeps one process-wide MySQL connection built from stored parameters. refreshConfig reads the
 * server, port, database, user and password parameters, base64-decodes each one and formats them
 * into the connection string. The private constructor calls refreshConfig, then creates and opens
 * the connection. getDbInstance builds the singleton on first use and reopens the connection on
 * later calls if it is closed or broken. Commands and transactions from the instance all use that
 * one connection.
 */
using MySql.Data.MySqlClient;



namespace Mediatheque.Entity.ConnectionSQL
{
    /// <summary>
    /// Shared MySQL connection whose parameter names carry the jallevia prefix, for example
    /// "jalleviaServeur".
    /// </summary>
    public class ConnectionSQL
    {
        private const string jalleviaPrefix = "jallevia";

        /// <summary>
        /// Placeholders {0} to {4} receive server, port, database, user and password, in the order
        /// refreshConfig passes them.
        /// </summary>
        private static string defaultConfiguration = "SERVER={0};PORT={1};DATABASE={2};UID={3};PASSWORD={4};Allow Zero Datetime = true;" ;
        private static string configuration;
        

        static private MySqlConnection connection;

        static private ConnectionSQL dbInstance;

        private ConnectionSQL()
        {
            refreshConfig();
            connection = new MySqlConnection(configuration);
            connection.Open();
        }

        /// <summary>
        /// prefix is never read, so every caller gets the same jallevia connection.
        /// </summary>
        public static ConnectionSQL getDbInstance(string prefix = jalleviaPrefix)
        {
            if (dbInstance == null)
            {
                dbInstance = new ConnectionSQL();
            }
            else if (connection.State == System.Data.ConnectionState.Broken || connection.State == System.Data.ConnectionState.Closed)
            {
                // Only the Broken and Closed states trigger a reopen; an open or connecting
                // connection is returned unchanged.
                connection.Open();
            }

            return dbInstance;
        }

        public MySqlCommand getSqlCmd(string command)
        {
            return new MySqlCommand(command, connection);
        }

        public MySqlConnection getSqlConnection()
        {
            return connection;
        }

        public MySqlTransaction getTransaction()
        {
            // The transaction belongs to the shared connection, so it covers commands created by
            // getSqlCmd on this instance.
            return connection.BeginTransaction();
        }

        public    static void refreshConfig(  )
        {

            // Once the singleton exists, this method does nothing, so changed parameters only take
            // effect before the first getDbInstance call.
            if (dbInstance == null)
            {
                configuration = string.Format(defaultConfiguration, Tools.Encode.Base64Decode(new Parameter(jalleviaPrefix + "Serveur", true).value), Tools.Encode.Base64Decode(new Parameter(jalleviaPrefix + "Port", true).value), Tools.Encode.Base64Decode(new Parameter(jalleviaPrefix + "Database", true).value), Tools.Encode.Base64Decode(new Parameter(jalleviaPrefix + "UID", true).value), Tools.Encode.Base64Decode(new Parameter(jalleviaPrefix + "Password", true).value));
                connection = new MySqlConnection(configuration);
            }
        }
    }
}
