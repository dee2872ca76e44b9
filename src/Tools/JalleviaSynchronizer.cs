/*
 * Copies staff data from the central MySQL database into local SQLite tables and writes wallet
 * payments and their accounting lines back to MySQL. The three table syncs share one pattern. They
 * count the central rows changed since the session's last update date into `maximum` and read the
 * local jallevia_id values. Then, for each central row, they run either one parameterised UPDATE
 * or add a row to a multi-row INSERT, advancing the caller's `current`. SyncUsers resolves profile
 * and person ids through the local profiles and beneficiairies tables. CreditCE and DebitCE return
 * a new payment id, and the two accounting-entry methods take such an id to link their OD lines to
 * it.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Mediatheque.Entity;
using Mediatheque.Entity.ConnectionSQL;
using System.Windows;

namespace Mediatheque.Tools
{
    /// <summary>
    /// Pulls staff-management data from the "jallevia" MySQL database into the local SQLite
    /// database, and writes wallet payments and their accounting entries back to MySQL. Both
    /// connections are static, so they are opened once when this class is first touched and shared
    /// by every method.
    /// </summary>
    class JalleviaSynchronizer
    {
        /// <summary>
        /// The static initialisers run before the class is first used. A failure in either
        /// getDbInstance call therefore surfaces as a TypeInitializationException from whichever
        /// method is called first, and the class stays unusable for the rest of the process.
        /// </summary>
        protected static ConnectionSQL sql_dbInstance = ConnectionSQL.getDbInstance("jallevia");
        /// <summary>
        /// Every SQLite statement here is built on a command taken from this connection. The sync
        /// loops take a command again after each execution instead of clearing the Parameters of
        /// the one just run.
        /// </summary>
        protected static ConnectionSQLite sqlite_dbConnection = ConnectionSQLite.getDbInstance();

        /// <summary>
        /// Simple select request
        /// </summary>
        /// <param name="tableName">Table to select</param>
        /// <param name="columns">Column to select</param>
        /// <param name="conditions">Conditions of the request</param>
        protected static MySqlDataReader LoadJallevia(string tableName, string[] columns, string conditions = "")
        {
            // The column list is built by appending each name plus a comma and then cutting the
            // final character. For columns {"a","b"} this yields "SELECT a,b" before the FROM
            // clause is added.
            string Source = "SELECT ";
            foreach (string column in columns)
            {
                Source += column + ",";
            }
            Source = Source.Substring(0, Source.Length - 1);
            Source += " FROM " + tableName;
            // `conditions` goes into the text as given, after WHERE, so it must already be a
            // complete SQL fragment. An empty string leaves the WHERE clause out altogether.
            if (conditions.Length != 0)
            {
                Source += " WHERE " + conditions;
            }
            // The reader is returned open and the caller must Close it. MySQL Connector/NET allows
            // only one open reader per connection, so any further command on this connection fails
            // until then.
            return sql_dbInstance.getSqlCmd(Source).ExecuteReader();
        }

        /// <summary>
        /// Select request with a parameter bound to the conditions
        /// </summary>
        protected static MySqlDataReader LoadJallevia(string tableName, string[] columns, string conditions, MySqlParameter parameter)
        {
            // String.Join produces the same comma-separated column list as the first overload
            // without needing the trailing-comma trim. The conditions may also carry more than a
            // filter, since SyncBeneficiairies appends a GROUP BY to it.
            string Source = "SELECT " + String.Join(",", columns) + " FROM " + tableName;
            if (conditions.Length != 0)
            {
                Source += " WHERE " + conditions;
            }
            MySqlCommand cmd = sql_dbInstance.getSqlCmd(Source);
            // Exactly one parameter is bound, so the conditions text must name it. The sync
            // methods all pass @dateUpdate here.
            cmd.Parameters.Add(parameter);
            return cmd.ExecuteReader();
        }

        /// <summary>
        /// Copies one accounting code from central ref_catalog into the local parameters row whose
        /// code is accountingCode plus "_accounting_code". For example, "wallet" updates
        /// "wallet_accounting_code". Only "wallet" and "beneficiairy" set a label. Any other value
        /// leaves label and types empty, which gives "label = '' AND type IN('')". `current` rises
        /// by one per catalog row written.
        /// </summary>
        public static void SyncAccountingCode(ref int current, string accountingCode)
        {
            CurrentSession session = CurrentSession.getInstance();
             
            // The column name read back from the reader further down must match this spelling
            // exactly, "acountingcode".
            string[] columns = {"acountingcode"};
            string Table = "parameters";

            MySqlDataReader mySqlReader;
            SQLiteCommand sqlCmd = sqlite_dbConnection.getSqlLiteCmd();
            List<string> types = new List<string>();
            string label = "";

            // "wallet" looks for the "Porte-monnaie" label under either of two catalog types.
            // "beneficiairy" looks for "Clients" under "System" only.
            switch (accountingCode)
            {
                case "wallet":
                    label = "Porte-monnaie";
                    types.Add("Cahier de tresorerie");
                    types.Add("System");
                    break;
                case "beneficiairy":
                    label = "Clients";
                    types.Add("System");
                    break;
            }

            // The type list is joined inside one pair of quotes. For "wallet" this gives "label =
            // 'Porte-monnaie' AND type IN('Cahier de tresorerie','System')", and for
            // "beneficiairy" it gives "label = 'Clients' AND type IN('System')".
            string conditions = "label = '" + label + "' AND type IN('" + String.Join("','", types) + "')";

            mySqlReader = LoadJallevia("ref_catalog", columns, conditions);
            sqlCmd = sqlite_dbConnection.getSqlLiteCmd();

            // Each matching catalog row rewrites the same local parameter row, so when several
            // rows match the last one read wins. With no match, the local value stays as it was
            // and `current` does not move.
            while (mySqlReader.Read())
            {
                /* Update LiteDB parameters table */
                sqlCmd.CommandText = "UPDATE " + Table + " SET ";
                sqlCmd.CommandText += "value = @value";
                sqlCmd.CommandText += " WHERE code = @code";

                sqlCmd.Parameters.Add(new SQLiteParameter("@value", mySqlReader["acountingcode"]));
                // The target row is chosen by code, not by id. If the local parameters table has
                // no row with that code, the UPDATE changes nothing and raises no error.
                sqlCmd.Parameters.Add(new SQLiteParameter("@code", accountingCode + "_accounting_code"));

                sqlCmd.ExecuteNonQuery();
                // A command is taken again before the next row so that @value and @code are not
                // added a second time to the command just run.
                sqlCmd = sqlite_dbConnection.getSqlLiteCmd();
                current += 1;
            }
            // The reader must be closed here so the MySQL connection is free for the next caller's
            // command.
            mySqlReader.Close();
        }

        /// <summary>
        /// Synchronises beneficiairies: existing local rows, matched on jallevia_id, are updated
        /// one at a time, and new ones are inserted in multi-row batches. `maximum` receives the
        /// expected row count for progress, and `current` counts every row processed. Both counters
        /// are shared with the caller, and `current` also drives the batching below.
        /// </summary>
        public static void SyncBeneficiairies(ref int current, ref int maximum)
        {
            // The session supplies the last sync date and the forced-sync flag. Both decide which
            // central persons are read.
            CurrentSession session = CurrentSession.getInstance();


            // Synchronisation of beneficiairies

            string[] columns = {
                                    "person.idperson",
                                    "firstname",
                                    "lastname",
                                    "private_email",
                                    "DATE_FORMAT(exit_date, '%Y-%m-%d')",
                                    "liste.label",
                                    "person.dateupdate",
                                    "person.datecreate",
                                    "person.matricule",
                                    "wallet.idWallet",
                                    "IF (actives_beneficiairies.idperson IS NOT NULL AND (person.exit_date IS NULL OR DATE_FORMAT(person.exit_date, '%Y-%m-%d') = '0000-00-00' OR DATE_FORMAT(person.exit_date, '%Y-%m-%d') > '" + DateTime.Now.ToString("yyyy-MM-dd") + "'), 1, 0) AS is_active"
                                };

            // The INSERT header and every row's placeholders are both generated from this array,
            // so their columns line up by position. Three entries (deposit_check, check_number,
            // check_date) have no central source and receive fixed values on insert. The UPDATE
            // never writes them.
            string[] parameters = {
                                    "jallevia_id",
                                    "firstname",
                                    "lastname",
                                    "private_email",
                                    "exit_date",
                                    "contract_type",
                                    "deposit_check",
                                    "check_number",
                                    "check_date",
                                    "matricule",
                                    "wallet_id",
                                    "is_active"
                                  };


            // The same table name is used to build the INSERT header. The header text is compared
            // against this name when the code decides whether a batch still holds rows.
            string Table = "beneficiairies";

            MySqlDataReader mySqlReader;
            SQLiteCommand sqlCmd = sqlite_dbConnection.getSqlLiteCmd();
            SQLiteDataReader sqliteReader;


            // The last sync date is bound as @dateUpdate both to the count query and to the data
            // query. This way `maximum` describes the same set of persons that the loop reads.
            string synchronizationDate = session.dateUpdate.value;
            // Holds the central ids already present locally. Membership in this list decides
            // between UPDATE and INSERT for each central row.
            List<long> listIdBenef = new List<long>();

            // creating condition to actualize records in this table
            bool lastWasUpdate = false;

            // Persons need a non-empty first and last name and a type. Their contract must have
            // started today or earlier. The test also passes when history_beneficiaire.debut is
            // NULL, which includes persons with no CONTRACT row at all, because that table is LEFT
            // JOINed.
            string beneficiairyJalleviaAccessCondition = "firstname != '' AND firstname IS NOT NULL";
            beneficiairyJalleviaAccessCondition += " AND lastname != '' AND lastname IS NOT NULL ";
            beneficiairyJalleviaAccessCondition += " AND person.type IS NOT NULL";
            beneficiairyJalleviaAccessCondition += " AND (history_beneficiaire.debut <= CURRENT_DATE OR history_beneficiaire.debut IS NULL)";

            // Only the exact value "0" adds the date filter. Any other value, including "1", reads
            // every eligible person regardless of when it was last changed.
            if (session.forceBeneficiairiesSync.value == "0")
            {
                beneficiairyJalleviaAccessCondition += " AND person.dateupdate > @dateUpdate";
            }


            // All four joins are LEFT JOINs, so a person without a contract, list entry, wallet or
            // active status still appears. A person with several contract rows or wallets yields
            // several joined rows, and the GROUP BY below folds them into one.
            string from = "person";
            from += " LEFT JOIN history_beneficiaire ON (person.idperson = history_beneficiaire.idperson AND history_beneficiaire.`type` = 'CONTRACT')";
            from += " LEFT JOIN liste ON (history_beneficiaire.idValue = liste.idlist)";
            from += " LEFT JOIN wallet ON (person.idperson = wallet.idperson)";
            // The derived table lists persons with a BENEFICIAIRE_STATUS history row whose list
            // label is 'Salarié en cours'. is_active is 1 only when the person is in that list and
            // the exit date is NULL, formats as '0000-00-00', or comes after today's date, which
            // is formatted into the query. Otherwise is_active is 0.
            from += " LEFT JOIN ( SELECT history_beneficiaire.idperson FROM history_beneficiaire JOIN liste ON (liste.idlist = history_beneficiaire.idvalue AND liste.label = 'Salarié en cours') WHERE history_beneficiaire.type = 'BENEFICIAIRE_STATUS' ) actives_beneficiairies ON (person.idperson = actives_beneficiairies.idperson)";

            // execute request to know what is the maximum user to update
            string requestForMax = "SELECT count(DISTINCT person.idperson) FROM " + from + " WHERE " + beneficiairyJalleviaAccessCondition;

            // GROUP BY is added only after the count query text is built. A GROUP BY there would
            // return one count row per person, and the reader would then see just the first row's
            // value of 1.
            beneficiairyJalleviaAccessCondition += " GROUP BY person.idperson";

            // The count uses COUNT(DISTINCT person.idperson), so persons with several joined rows
            // are counted once, matching the grouped data query.
            MySqlCommand maxCmd = sql_dbInstance.getSqlCmd(requestForMax);
            maxCmd.Parameters.Add(new MySqlParameter("@dateUpdate", synchronizationDate));
            mySqlReader = maxCmd.ExecuteReader();
            // When the count query returns no row, `maximum` keeps whatever value the caller
            // passed in.
            if (mySqlReader.Read())
            {
                maximum = (mySqlReader.GetInt32(0));
            }
            mySqlReader.Close();

            // add listid already in base
            sqlCmd.CommandText = "SELECT jallevia_id FROM beneficiairies";
            // Each jallevia_id is cast to long, which is how System.Data.SQLite returns INTEGER
            // values. A NULL jallevia_id in a local row would make the cast throw.
            sqliteReader = sqlCmd.ExecuteReader();

            while (sqliteReader.Read())
            {
                listIdBenef.Add((long)sqliteReader["jallevia_id"]);
            }
            // The SQLite reader is closed before the command is replaced and used for the batched
            // writes.
            sqliteReader.Close();



            // The resulting text is "SELECT <columns> FROM <joins> WHERE <conditions> GROUP BY
            // person.idperson". Columns from the joined tables are picked from one row of each
            // group.
            mySqlReader = LoadJallevia(from, columns, beneficiairyJalleviaAccessCondition, new MySqlParameter("@dateUpdate", synchronizationDate));
            sqlCmd = sqlite_dbConnection.getSqlLiteCmd();

            while (mySqlReader.Read())
            {
                // -1 stands for "no wallet" and is written to wallet_id when the person has no
                // joined wallet row.
                long idWallet = -1;
                string labelContractType = "";
                if (!mySqlReader.IsDBNull(mySqlReader.GetOrdinal("idwallet")))
                {
                    idWallet = (long)mySqlReader["idwallet"];
                }
                // An empty string is stored as contract_type when no contract row was joined,
                // instead of NULL.
                if (!mySqlReader.IsDBNull(mySqlReader.GetOrdinal("label")))
                {
                    labelContractType = mySqlReader["label"].ToString();
                }

                // idperson is read as a 32-bit int and widened to long for the comparison with
                // local ids. IndexOf scans the whole list, so each central row costs one pass over
                // all local ids.
                if (listIdBenef.IndexOf((int)mySqlReader["idperson"]) != -1)
                {
                    // An update is about to run while an insert batch may still be open. If rows
                    // were already processed since the last UPDATE, that pending batch is executed
                    // first, with its trailing comma removed, so those rows are not lost when the
                    // command is replaced. A batch just flushed holds only the bare INSERT header
                    // and is not run.
                    if (!lastWasUpdate)
                    {
                        if (current != 0 && sqlCmd.CommandText != "INSERT INTO " + Table + " (id," + String.Join(",", parameters) + ") VALUES ")
                        {
                            sqlCmd.CommandText = sqlCmd.CommandText.Substring(0, sqlCmd.CommandText.Length - 1);
                            sqlCmd.ExecuteNonQuery();
                            sqlCmd = sqlite_dbConnection.getSqlLiteCmd();
                        }
                    }

                    /* Update LiteDB */
                    sqlCmd.CommandText = "UPDATE " + Table + " SET ";
                    sqlCmd.CommandText += "firstname = @firstname,";
                    sqlCmd.CommandText += "lastname = @lastname,";
                    sqlCmd.CommandText += "private_email = @private_email,";
                    sqlCmd.CommandText += "exit_date = @exit_date,";
                    sqlCmd.CommandText += "contract_type = @contract_type,";
                    sqlCmd.CommandText += "matricule = @matricule,";
                    sqlCmd.CommandText += "wallet_id = @wallet_id,";
                    sqlCmd.CommandText += "is_active = @is_active";
                    // The row is located by jallevia_id, not by the local GUID id. Every local row
                    // carrying this central id is rewritten, and if none does, the UPDATE changes
                    // nothing.
                    sqlCmd.CommandText += " WHERE jallevia_id = @jallevia_id";

                    sqlCmd.Parameters.Add(new SQLiteParameter("@jallevia_id", mySqlReader["idperson"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@firstname", mySqlReader["firstname"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@lastname", mySqlReader["lastname"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@private_email", mySqlReader["private_email"]));
                    // The exit date is read back under the column name MySQL gives the expression,
                    // which is the expression text itself. That is because the column list gives
                    // it no AS alias.
                    sqlCmd.Parameters.Add(new SQLiteParameter("@exit_date", mySqlReader["DATE_FORMAT(exit_date, '%Y-%m-%d')"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@contract_type", labelContractType));
                    // Deposit and check fields are recorded here, not centrally, so an update
                    // leaves them as they are.
                    sqlCmd.Parameters.Add(new SQLiteParameter("@matricule", mySqlReader["matricule"]));
                    // The -1 sentinel set above is written when no wallet was joined, so wallet_id
                    // is never NULL after a sync.
                    sqlCmd.Parameters.Add(new SQLiteParameter("@wallet_id", idWallet));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@is_active", mySqlReader["is_active"]));

                    // Marking the update tells the next inserted row to start a fresh INSERT
                    // header instead of appending to this UPDATE text.
                    lastWasUpdate = true;
                    sqlCmd.ExecuteNonQuery();
                    sqlCmd = sqlite_dbConnection.getSqlLiteCmd();
                }
                else
                {
                    // A header is written only when the command holds no insert text: after an
                    // update, or on the first row, which `current == 0` stands for. Callers
                    // therefore start `current` at 0. After a flush, the header has already been
                    // reset at the end of this branch.
                    if (lastWasUpdate || current == 0)
                    {
                        sqlCmd.CommandText = "INSERT INTO " + Table + " (id," + String.Join(",", parameters) + ") VALUES ";
                    }
                    lastWasUpdate = false;
                    // Each placeholder is prefixed with the running counter so that names stay
                    // unique inside one multi-row statement. For example, with current = 7 this
                    // appends "(@7id,@7jallevia_id,@7firstname,...),".
                    sqlCmd.CommandText += "(@" + current + "id,@" + current + String.Join(",@" + current, parameters) + "),";

                    // Insert a new beneficiairy (par lot de 50)
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "id", Guid.NewGuid().ToString()));
                    // jallevia_id stores the central idperson. It is what the next sync's list of
                    // local ids is matched against, so this person will take the UPDATE path from
                    // then on.
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "jallevia_id", mySqlReader["idperson"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "firstname", mySqlReader["firstname"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "lastname", mySqlReader["lastname"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "private_email", mySqlReader["private_email"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "exit_date", mySqlReader["DATE_FORMAT(exit_date, '%Y-%m-%d')"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "contract_type", labelContractType));
                    // New beneficiairies start with no deposit check, check number "0" and an
                    // empty check date. Updates never touch these three fields.
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "deposit_check", false));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "check_number", "0"));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "check_date", ""));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "matricule", mySqlReader["matricule"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "wallet_id", idWallet));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "is_active", mySqlReader["is_active"]));

                    // The batch is flushed when the counter is a multiple of 50. Updates also
                    // advance `current`, so a batch can hold fewer rows. For example, after an
                    // update at 47, inserts at 48, 49 and 50 are sent as three rows. The very
                    // first row, at current 0, is also sent on its own.
                    if (current % 50 == 0)
                    {
                        // Dropping the final character removes the trailing comma after the last
                        // value tuple, leaving valid multi-row INSERT syntax.
                        sqlCmd.CommandText = sqlCmd.CommandText.Substring(0, sqlCmd.CommandText.Length - 1);
                        sqlCmd.ExecuteNonQuery();
                        sqlCmd = sqlite_dbConnection.getSqlLiteCmd();
                        // The bare header is restored so the next insert appends to it. This exact
                        // text is also what the pending-batch checks compare against to tell an
                        // empty batch from a filled one.
                        sqlCmd.CommandText = "INSERT INTO " + Table + " (id," + String.Join(",", parameters) + ") VALUES ";
                    }
                }
                // `current` counts every central row, updated or inserted. It serves both as the
                // caller's progress against `maximum` and as the unique placeholder prefix.
                current += 1;
            }

            // Runs a last partial batch only when rows were read, the final row was an insert,
            // and the command holds more than the bare INSERT header (a batch just flushed at a
            // multiple of 50 holds only the header). An empty header would be invalid SQL.
            if (!lastWasUpdate && current != 0 && sqlCmd.CommandText != "INSERT INTO " + Table + " (id," + String.Join(",", parameters) + ") VALUES ")
            {
                sqlCmd.CommandText = sqlCmd.CommandText.Substring(0, sqlCmd.CommandText.Length - 1);
                sqlCmd.ExecuteNonQuery();
            }
            // The MySQL reader is closed only after the last batch is written, because the loop
            // was streaming from it.
            mySqlReader.Close();

            // if beneficiairy sync forced, switch value to 0 to prevent multiple sync at each start
            if (session.forceBeneficiairiesSync.value == "1")
            {
                session.forceBeneficiairiesSync.value = "0";
                // Save runs only after every row has been written. If anything throws earlier, the
                // flag stays "1" and the next run forces a full sync again.
                session.forceBeneficiairiesSync.Save();
            }
        }

        /// <summary>
        /// Follows the same UPDATE-or-batched-INSERT pattern as SyncBeneficiairies for the users
        /// table. It always filters on the last sync date and has no forced mode. Each user's
        /// central profile and person ids are translated to local GUIDs through two maps built from
        /// the local tables before the loop starts.
        /// </summary>
        public static void SyncUsers(ref int current, ref int maximum)
        {
            CurrentSession session = CurrentSession.getInstance();


            // Synchronisation of users

            string[] columns = {
                                    "iduser",
                                    "login",
                                    "password",
                                    "idperson",
                                    "idrefprofil",
                                    "enabled"
                                };

            // The INSERT header and each row's placeholders are both built from this array, so
            // their columns match by position. The parameters themselves are bound by name, so the
            // Add calls may come in any order, as jallevia_id being added last shows.
            string[] parameters = {
                                    "jallevia_id",
                                    "login",
                                    "password",
                                    "beneficiary_id",
                                    "profile_id",
                                    "enabled",
                                  };


            string Table = "users";

            MySqlDataReader mySqlReader;
            SQLiteCommand sqlCmd = sqlite_dbConnection.getSqlLiteCmd();
            SQLiteDataReader sqliteReader;


            // The same last-sync date filters both the count and the user rows, so `maximum`
            // describes exactly the rows the loop reads.
            string synchronizationDate = session.dateUpdate.value;
            // Holds the local jallevia_id values of users, used to choose between UPDATE and
            // INSERT.
            List<long> listIdUser = new List<long>();
            // Maps central profile ids to local profile GUIDs. Local rows sharing a jallevia_id
            // (the seeded ones carry 0) keep the last one read.
            Dictionary<long, string> listIdProfile = new Dictionary<long, string>();
            // Maps the central person id to the local beneficiairy GUID. Several local rows with
            // the same jallevia_id leave only the last one read.
            Dictionary<long, string> listIdBeneficiairy = new Dictionary<long, string>();

            // creating condition to actualize records in this table
            bool lastWasUpdate = false;

            // Only users changed since the last sync, not flagged as CMS users, and having a
            // profile id are read. The non-null profile id is needed for the profile lookup in the
            // loop.
            string userJalleviaAccessCondition = "user.dateupdate > @dateUpdate And user.iscmsuser = 0 and user.idrefprofil is not null"; 

            string from = "user";

            // execute request to know what is the maximum user to update
            string requestForMax = "SELECT count(*) FROM " + from + " WHERE " + userJalleviaAccessCondition;

            // No GROUP BY is involved here, so count(*) equals the number of rows the data query
            // returns.
            MySqlCommand maxCmd = sql_dbInstance.getSqlCmd(requestForMax);
            maxCmd.Parameters.Add(new MySqlParameter("@dateUpdate", synchronizationDate));
            mySqlReader = maxCmd.ExecuteReader();
            if (mySqlReader.Read())
            {
                maximum = (mySqlReader.GetInt32(0));
            }
            mySqlReader.Close();

            // add listid already in base
            sqlCmd.CommandText = "SELECT jallevia_id FROM users";
            // Each jallevia_id is cast to long, as System.Data.SQLite returns INTEGER values. A
            // NULL in a local row would make the cast throw.
            sqliteReader = sqlCmd.ExecuteReader();

            while (sqliteReader.Read())
            {
                listIdUser.Add((long)sqliteReader["jallevia_id"]);
            }
            sqliteReader.Close();


            // Profiles are loaded before users are read. SyncProfiles therefore has to have
            // brought the central profiles in for the lookup inside the loop to succeed.
            sqlCmd.CommandText = "SELECT id, jallevia_id FROM profiles";
            sqliteReader = sqlCmd.ExecuteReader();

            while (sqliteReader.Read())
            {
                listIdProfile[(long)sqliteReader["jallevia_id"]] = sqliteReader["id"].ToString();
            }
            sqliteReader.Close();


            // Beneficiairies are loaded from the local table, so only persons that
            // SyncBeneficiairies accepted can be linked to a user.
            sqlCmd.CommandText = "SELECT id, jallevia_id FROM beneficiairies";
            sqliteReader = sqlCmd.ExecuteReader();

            while (sqliteReader.Read())
            {
                listIdBeneficiairy[(long)sqliteReader["jallevia_id"]] = sqliteReader["id"].ToString();
            }
            sqliteReader.Close();


            // Because only one parameter can be bound, the condition text must name @dateUpdate,
            // which it does.
            mySqlReader = LoadJallevia(from, columns, userJalleviaAccessCondition, new MySqlParameter("@dateUpdate", synchronizationDate));
            sqlCmd = sqlite_dbConnection.getSqlLiteCmd();

            while (mySqlReader.Read())
            {
                // The dictionary indexer throws KeyNotFoundException when the user's profile has
                // no local row. That stops the whole loop, and any rows collected in the current
                // insert batch are not sent.
                string profile_id = listIdProfile[long.Parse(mySqlReader["idrefprofil"].ToString())].ToString();
                // The central person id is mapped to the local beneficiairy id (SyncBeneficiairies
                // runs first); a person who is no local beneficiairy leaves beneficiary_id NULL.
                string beneficiary_id;
                listIdBeneficiairy.TryGetValue(long.Parse(mySqlReader["idperson"].ToString()), out beneficiary_id);
                // iduser is read as a 32-bit int and widened to long for the lookup. A match means
                // this user already exists locally and is updated in place.
                if (listIdUser.IndexOf((int)mySqlReader["iduser"]) != -1)
                {
                    // If an insert batch is still pending (more than the bare header), it is
                    // executed before the command is reused for an update, the same as in
                    // SyncBeneficiairies.
                    if (!lastWasUpdate)
                    {
                        if (current != 0 && sqlCmd.CommandText != "INSERT INTO " + Table + " (id," + String.Join(",", parameters) + ") VALUES ")
                        {
                            sqlCmd.CommandText = sqlCmd.CommandText.Substring(0, sqlCmd.CommandText.Length - 1);
                            sqlCmd.ExecuteNonQuery();
                            sqlCmd = sqlite_dbConnection.getSqlLiteCmd();
                        }
                    }

                    /* Update LiteDB */
                    sqlCmd.CommandText = "UPDATE " + Table + " SET ";
                    // login, password and enabled are copied from the central row unchanged. Only
                    // the profile and beneficiairy references are translated to local ids.
                    sqlCmd.CommandText += "login = @login,";
                    sqlCmd.CommandText += "password = @password,";
                    sqlCmd.CommandText += "beneficiary_id = @beneficiary_id,";
                    sqlCmd.CommandText += "profile_id = @profile_id,";
                    sqlCmd.CommandText += "enabled = @enabled";
                    sqlCmd.CommandText += " WHERE jallevia_id = @jallevia_id";

                    sqlCmd.Parameters.Add(new SQLiteParameter("@login", mySqlReader["login"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@password", mySqlReader["password"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@beneficiary_id", beneficiary_id));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@profile_id", profile_id));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@enabled", mySqlReader["enabled"]));
                    // The local row is found by jallevia_id, the central user id, not by its local
                    // GUID.
                    sqlCmd.Parameters.Add(new SQLiteParameter("@jallevia_id", mySqlReader["iduser"]));

                    // Setting this flag makes the next inserted user start a fresh INSERT header.
                    lastWasUpdate = true;
                    sqlCmd.ExecuteNonQuery();
                    sqlCmd = sqlite_dbConnection.getSqlLiteCmd();
                }
                else
                {
                    // The header is written only after an update or on the first row (`current ==
                    // 0`). After a flush, the header has already been set at the end of this
                    // branch.
                    if (lastWasUpdate || current == 0)
                    {
                        sqlCmd.CommandText = "INSERT INTO " + Table + " (id," + String.Join(",", parameters) + ") VALUES ";
                    }
                    lastWasUpdate = false;
                    // Placeholder names carry the counter prefix so they stay unique within the
                    // batch. For example, current = 3 gives "@3id,@3jallevia_id,...".
                    sqlCmd.CommandText += "(@" + current + "id,@" + current + String.Join(",@" + current, parameters) + "),";

                    // Insert a new user (par lot de 50)
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "id", Guid.NewGuid().ToString()));
                    // Each row gets a fresh GUID as its local id. jallevia_id keeps the central
                    // iduser so later syncs take the UPDATE path.
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "login", mySqlReader["login"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "password", mySqlReader["password"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "beneficiary_id", beneficiary_id));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "profile_id", profile_id));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "enabled", mySqlReader["enabled"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "jallevia_id", mySqlReader["iduser"]));

                    // The flush happens whenever the counter is a multiple of 50, the first row
                    // included. Because updates advance `current` as well, batches can be shorter
                    // than 50 rows.
                    if (current % 50 == 0)
                    {
                        sqlCmd.CommandText = sqlCmd.CommandText.Substring(0, sqlCmd.CommandText.Length - 1);
                        sqlCmd.ExecuteNonQuery();
                        sqlCmd = sqlite_dbConnection.getSqlLiteCmd();
                        // The restored bare header is the text the pending-batch checks compare
                        // against to decide whether anything remains to send.
                        sqlCmd.CommandText = "INSERT INTO " + Table + " (id," + String.Join(",", parameters) + ") VALUES ";
                    }
                }
                // `current` advances for every user read. It gives progress against `maximum` and
                // unique placeholder prefixes across batches.
                current += 1;
            }

            // Final partial batch, sent only if rows were read, it holds at least one row and the
            // last row was not an update.
            if (!lastWasUpdate && current != 0 && sqlCmd.CommandText != "INSERT INTO " + Table + " (id," + String.Join(",", parameters) + ") VALUES ")
            {
                sqlCmd.CommandText = sqlCmd.CommandText.Substring(0, sqlCmd.CommandText.Length - 1);
                sqlCmd.ExecuteNonQuery();
            }
            // The reader stays open until the final batch is written, since the loop streams rows
            // from it.
            mySqlReader.Close();
        }

        /// <summary>
        /// Mirrors ref_profil into the local profiles table, storing the central label as name.
        /// Only profiles changed since the last sync date are read. SyncUsers looks profiles up by
        /// this table's jallevia_id, so a user whose profile was never synced here makes SyncUsers
        /// throw.
        /// </summary>
        public static void SyncProfiles(ref int current, ref int maximum)
        {
            CurrentSession session = CurrentSession.getInstance();


            // Synchronisation of profiles

            string[] columns = {
                                    "idrefprofil",
                                    "label",
                                    "enabled"
                                };

            // The header and placeholders come from this array. The central label is written into
            // the local name column.
            string[] parameters = {
                                    "jallevia_id",
                                    "name",
                                    "enabled"
                                };


            string Table = "profiles";

            MySqlDataReader mySqlReader;
            SQLiteCommand sqlCmd = sqlite_dbConnection.getSqlLiteCmd();
            SQLiteDataReader sqliteReader;


            string synchronizationDate = session.dateUpdate.value;
            // Holds the central ids of local profiles, used to choose between UPDATE and INSERT.
            List<long> listIdProfile = new List<long>();

            // creating condition to actualize records in this table
            bool lastWasUpdate = false;

            // Only profiles whose dateupdate is after the last sync date are counted and read. The
            // same condition serves both queries.
            string profileJalleviaAccessCondition = "dateupdate > @dateUpdate";

            string from = "ref_profil";

            // execute request to know what is the maximum user to update
            string requestForMax = "SELECT count(*) FROM " + from + " WHERE " + profileJalleviaAccessCondition;

            MySqlCommand maxCmd = sql_dbInstance.getSqlCmd(requestForMax);
            maxCmd.Parameters.Add(new MySqlParameter("@dateUpdate", synchronizationDate));
            mySqlReader = maxCmd.ExecuteReader();
            if (mySqlReader.Read())
            {
                maximum = (mySqlReader.GetInt32(0));
            }
            mySqlReader.Close();

            // add listid already in base
            sqlCmd.CommandText = "SELECT jallevia_id FROM " + Table + "";
            // Each jallevia_id comes back as a 64-bit integer, matching the (long) cast below.
            sqliteReader = sqlCmd.ExecuteReader();

            while (sqliteReader.Read())
            {
                listIdProfile.Add((long)sqliteReader["jallevia_id"]);
            }
            sqliteReader.Close();


            // The data query uses the same condition and date as the count, so `maximum` matches
            // the number of rows read here.
            mySqlReader = LoadJallevia(from, columns, profileJalleviaAccessCondition, new MySqlParameter("@dateUpdate", synchronizationDate));
            sqlCmd = sqlite_dbConnection.getSqlLiteCmd();

            while (mySqlReader.Read())
            {
                // idrefprofil is read as a 32-bit int and widened to long for the lookup against
                // local ids.
                if (listIdProfile.IndexOf((int)mySqlReader["idrefprofil"]) != -1)
                {
                    // An open insert batch (more than the bare header) is executed before the
                    // command is reused for an update.
                    if (!lastWasUpdate)
                    {
                        if (current != 0 && sqlCmd.CommandText != "INSERT INTO " + Table + " (id," + String.Join(",", parameters) + ") VALUES ")
                        {
                            sqlCmd.CommandText = sqlCmd.CommandText.Substring(0, sqlCmd.CommandText.Length - 1);
                            sqlCmd.ExecuteNonQuery();
                            sqlCmd = sqlite_dbConnection.getSqlLiteCmd();
                        }
                    }

                    /* Update LiteDB */
                    sqlCmd.CommandText = "UPDATE " + Table + " SET ";
                    sqlCmd.CommandText += "name = @name,";
                    sqlCmd.CommandText += "enabled = @enabled";
                    // The row is matched on jallevia_id, so every local profile carrying this
                    // central id is renamed and re-enabled together.
                    sqlCmd.CommandText += " WHERE jallevia_id = @jallevia_id";

                    sqlCmd.Parameters.Add(new SQLiteParameter("@name", mySqlReader["label"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@enabled", mySqlReader["enabled"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@jallevia_id", mySqlReader["idrefprofil"]));

                    // Setting this flag makes the next inserted profile start a new INSERT header
                    // instead of appending to this UPDATE.
                    lastWasUpdate = true;
                    sqlCmd.ExecuteNonQuery();
                    sqlCmd = sqlite_dbConnection.getSqlLiteCmd();
                }
                else
                {
                    // The header is written only after an update or on the first row, the same as
                    // in the other syncs.
                    if (lastWasUpdate || current == 0)
                    {
                        sqlCmd.CommandText = "INSERT INTO " + Table + " (id," + String.Join(",", parameters) + ") VALUES ";
                    }
                    lastWasUpdate = false;
                    // For current = 5 this appends "(@5id,@5jallevia_id,@5name,@5enabled),". The
                    // trailing comma is cut before the statement runs.
                    sqlCmd.CommandText += "(@" + current + "id,@" + current + String.Join(",@" + current, parameters) + "),";

                    // Insert a new profile (par lot de 50)
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "id", Guid.NewGuid().ToString()));
                    // The central label is bound under the local name column's placeholder. The
                    // local id is a fresh GUID.
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "name", mySqlReader["label"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "enabled", mySqlReader["enabled"]));
                    sqlCmd.Parameters.Add(new SQLiteParameter("@" + current + "jallevia_id", mySqlReader["idrefprofil"]));

                    // Flushes at each multiple of 50 of the shared counter, including current = 0,
                    // then restores the bare header.
                    if (current % 50 == 0)
                    {
                        sqlCmd.CommandText = sqlCmd.CommandText.Substring(0, sqlCmd.CommandText.Length - 1);
                        sqlCmd.ExecuteNonQuery();
                        sqlCmd = sqlite_dbConnection.getSqlLiteCmd();
                        sqlCmd.CommandText = "INSERT INTO " + Table + " (id," + String.Join(",", parameters) + ") VALUES ";
                    }
                }
                // `current` advances for updates and inserts alike, keeping placeholder prefixes
                // unique and progress in step with `maximum`.
                current += 1;
            }

            // Sends the remaining rows, if rows were read, unless the command holds only the
            // bare INSERT header.
            if (!lastWasUpdate && current != 0 && sqlCmd.CommandText != "INSERT INTO " + Table + " (id," + String.Join(",", parameters) + ") VALUES ")
            {
                sqlCmd.CommandText = sqlCmd.CommandText.Substring(0, sqlCmd.CommandText.Length - 1);
                sqlCmd.ExecuteNonQuery();
            }
            // The reader closes only after the final batch, since the loop streamed from it until
            // then.
            mySqlReader.Close();
        }

        /// <summary>
        /// Records a wallet movement in MySQL in two steps. First it inserts a payment row with the
        /// amount in its debit column, then a wallet_payment row linking that payment to the
        /// beneficiairy's wallet. Returns the new payment id, or 0 without writing anything when
        /// price is 0. The sign of price is dropped, so -5 and 5 both record 5.
        /// </summary>
        public static long CreditCE(Beneficiairy benef, double price, string jalleviaWalletPaymentTypeDesignation, MySqlTransaction tr)
        {
            CurrentSession session = CurrentSession.getInstance();
            if (price == 0)
            {
                return 0;
            }
            MySqlCommand myCom;
            MySqlDataReader myReader;
            string req = "";
            long idListeMode = 0;
            long myId = 0;

            // Looks up the list id of the wallet payment mode. If no list row matches, idListeMode
            // stays 0 and the payment is stored with mode 0.
            req = "SELECT idlist FROM liste WHERE code = 'SUBSCRIPTION_PAYMENT_MODE' AND label = 'PORTE-MONNAIE'";
            myCom = sql_dbInstance.getSqlCmd(req);
            myReader = myCom.ExecuteReader();
            if (myReader.Read())
            {
                idListeMode = (int)myReader["idlist"];
            }
            myReader.Close();

            // idpayment is sent as NULL and the generated key is read back through LastInsertedId
            // after the insert. Both the amount and debit columns receive the absolute price.
            req = "INSERT INTO payment (idpayment, idlistmode, paymentdate, amount, idpersoncreate, datecreate, dateupdate, idbankaccount, titulaire, idrefcatalog, debit, avoir_id, acompte)";
            req += " VALUES (NULL, @pIdListe,	@pPaymentDate, @pMontant, @idpersoncreate,	@pDateCreate, @pDateUpdate,	@pIdBankAccount, @pTitulaire, @pIdRefCata, @pDebit, @pIdAvoir, @pAcompte)";

            myCom = sql_dbInstance.getSqlCmd(req);

            myCom.Parameters.Add(new MySqlParameter("@pIdListe", idListeMode));
            myCom.Parameters.Add(new MySqlParameter("@pPaymentDate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pMontant", Math.Abs(price)));
            // The payment is attributed to the central id of the user logged into the current
            // session.
            myCom.Parameters.Add(new MySqlParameter("@idpersoncreate", session.userConnected.jalleviaId));
            myCom.Parameters.Add(new MySqlParameter("@pDateCreate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pDateUpdate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pIdBankAccount", null));
            // The holder name is the beneficiairy's text form in upper case, the same string the
            // accounting lines use as tiers.
            myCom.Parameters.Add(new MySqlParameter("@pTitulaire", benef.ToString().ToUpper()));
            myCom.Parameters.Add(new MySqlParameter("@pIdRefCata", "0"));
            myCom.Parameters.Add(new MySqlParameter("@pDebit", Math.Abs(price)));
            myCom.Parameters.Add(new MySqlParameter("@pIdAvoir", "0"));
            myCom.Parameters.Add(new MySqlParameter("@pAcompte", "0"));
            myCom.ExecuteNonQuery();

            // LastInsertedId belongs to this command's INSERT, so it is the new payment's key. The
            // wallet link below refers to it.
            myId = myCom.LastInsertedId;

            req = "INSERT INTO wallet_payment (idwallet, idpayment, type) VALUES (@pIdWallet, @pIdPayment, @pType)";
            myCom = sql_dbInstance.getSqlCmd(req);
            myCom.Parameters.Add(new MySqlParameter("@pIdWallet", benef.idWallet));
            myCom.Parameters.Add(new MySqlParameter("@pIdPayment", myId));

            // The session maps the designation to a central wallet payment type id. The link row
            // is written only for a positive id.
            int paiementTypeWallet = session.getJalleviaWalletPaymentType(jalleviaWalletPaymentTypeDesignation);
            if (paiementTypeWallet > 0)
            {
                myCom.Parameters.Add(new MySqlParameter("@pType", paiementTypeWallet));
                myCom.ExecuteNonQuery();
            }
            else
            {
                // When the throw happens, the payment row has already been inserted, so a payment
                // without a wallet link remains unless the caller undoes it.
                throw new Exception("Error insert in wallet_payment");
            }

            return myId;
        }

        /// <summary>
        /// Does the same work as CreditCE, with one difference: the absolute price goes into
        /// payment.credit instead of payment.debit. It also returns the new payment id, or 0 with
        /// nothing written when price is 0, and links the payment to the beneficiairy's wallet
        /// through wallet_payment.
        /// </summary>
        public static long DebitCE(Beneficiairy benef, double price, string jalleviaWalletPaymentTypeDesignation, MySqlTransaction tr)
        {
            CurrentSession session = CurrentSession.getInstance();
            if (price == 0)
            {
                return 0;
            }
            MySqlCommand myCom;
            MySqlDataReader myReader;
            string req = "";
            long idListeMode = 0;
            long myId = 0;

            // Resolves the same wallet payment mode as CreditCE. When no row matches, the payment
            // is stored with mode 0.
            req = "SELECT idlist FROM liste WHERE code = 'SUBSCRIPTION_PAYMENT_MODE' AND label = 'PORTE-MONNAIE'";
            myCom = sql_dbInstance.getSqlCmd(req);
            myReader = myCom.ExecuteReader();
            if (myReader.Read())
            {
                idListeMode = (int)myReader["idlist"];
            }
            myReader.Close();

            // This column list names credit where CreditCE names debit. That column is the only
            // difference between the two payment inserts.
            req = "INSERT INTO payment (idpayment, idlistmode, paymentdate, amount, idpersoncreate, datecreate, dateupdate, idbankaccount, titulaire, idrefcatalog, credit, avoir_id, acompte)";
            req += " VALUES (NULL, @pIdListe,	@pPaymentDate, @pMontant, @idpersoncreate,	@pDateCreate, @pDateUpdate,	@pIdBankAccount, @pTitulaire, @pIdRefCata, @pCredit, @pIdAvoir, @pAcompte)";

            myCom = sql_dbInstance.getSqlCmd(req);

            myCom.Parameters.Add(new MySqlParameter("@pIdListe", idListeMode));
            myCom.Parameters.Add(new MySqlParameter("@pPaymentDate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pMontant", Math.Abs(price)));
            myCom.Parameters.Add(new MySqlParameter("@idpersoncreate", session.userConnected.jalleviaId));
            myCom.Parameters.Add(new MySqlParameter("@pDateCreate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pDateUpdate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pIdBankAccount", null));
            myCom.Parameters.Add(new MySqlParameter("@pTitulaire", benef.ToString().ToUpper()));
            myCom.Parameters.Add(new MySqlParameter("@pIdRefCata", "0"));
            // The absolute value is used, so a negative price still records a positive credit.
            myCom.Parameters.Add(new MySqlParameter("@pCredit", Math.Abs(price)));
            myCom.Parameters.Add(new MySqlParameter("@pIdAvoir", "0"));
            myCom.Parameters.Add(new MySqlParameter("@pAcompte", "0"));
            myCom.ExecuteNonQuery();

            // The new key is read from this INSERT command and is passed on as the wallet_payment
            // link and the return value.
            myId = myCom.LastInsertedId;

            req = "INSERT INTO wallet_payment (idwallet, idpayment, type) VALUES (@pIdWallet, @pIdPayment, @pType)";
            myCom = sql_dbInstance.getSqlCmd(req);
            myCom.Parameters.Add(new MySqlParameter("@pIdWallet", benef.idWallet));
            myCom.Parameters.Add(new MySqlParameter("@pIdPayment", myId));

            // A non-positive type id stops the link insert. The exception below then leaves the
            // payment row already written.
            int paiementTypeWallet = session.getJalleviaWalletPaymentType(jalleviaWalletPaymentTypeDesignation);
            if (paiementTypeWallet > 0)
            {
                myCom.Parameters.Add(new MySqlParameter("@pType", paiementTypeWallet));
                myCom.ExecuteNonQuery();
            }
            else
            {
                throw new Exception("Error insert in wallet_payment");
            }

            // The returned id is the value the accounting-entry methods take as `idPayment` for
            // their OD lines.
            return myId;
        }

        /// <summary>
        /// Writes four accounting lines for a wallet charge, as two balanced pairs that each share
        /// one entry number. The first pair, in the VE journal, debits the client account and
        /// credits the accounting code of the loan's or sale's medium. The second pair, in the OD
        /// journal, debits the wallet account and credits the client account, and is linked to
        /// `idPayment`. For example, with a MAX(NUMBER) of 120 and a price of 12.50, lines 121/121
        /// and 122/122 each carry 12.50 debit and 12.50 credit.
        /// </summary>
        public static void CreditCEAccountingEntry(Beneficiairy benef, double price, Entity.Entity loaningSale, long idPayment, MySqlTransaction trMySql)
        {
            // A zero price writes no accounting line at all.
            if (price == 0)
            {
                return;
            }
            CurrentSession session = CurrentSession.getInstance();
            MySqlCommand myCom;
            MySqlDataReader myReader;
            string req = "";
            long idListeMode = 0;
            long max_num = 0;

            // Entry numbers continue from the current maximum. The (int) cast requires a non-NULL
            // result, so an empty acc_entries table, whose MAX is NULL, makes it throw.
            req = "SELECT MAX(acc_entries.NUMBER) AS max_number FROM acc_entries";
            myCom = sql_dbInstance.getSqlCmd(req);
            myReader = myCom.ExecuteReader();
            if (myReader.Read())
            {
                max_num = (int)myReader["max_number"];
            }
            myReader.Close();

            req = "SELECT idlist FROM liste WHERE code = 'SUBSCRIPTION_PAYMENT_MODE' AND label = 'PORTE-MONNAIE'";
            myCom = sql_dbInstance.getSqlCmd(req);
            myReader = myCom.ExecuteReader();
            if (myReader.Read())
            {
                idListeMode = (int)myReader["idlist"];
            }
            myReader.Close();

            req = "INSERT INTO acc_entries ( code_comptable, libelle, debit, credit, source, DATE, code_journal, idsite, tiers, NUMBER, codethree, codethreetype, datecreate, dateupdate)";
            req += " VALUES ( @pCodeComptable, @pLib, @pDebit, @pCredit, @pSource, @pDate, @pCodeJournal, @idSite, @pLibPerson, @pNumber, @pCodeThree, @pCodeThreeType, @pDateCreate, @pDateUpdt)";

            /*Compte 411 - client*/
            string codeCompteClient = "411".PadRight(6, '0');

            // codeCompteClient is "411000": PadRight fills "411" with zeros up to six characters.
            // It is used only when the session's beneficiairy accounting code is null or empty.
            myCom = sql_dbInstance.getSqlCmd(req);

            myCom.Parameters.Add(new MySqlParameter("@pIDPayment", 0));
            // The session's beneficiairy code, filled by SyncAccountingCode under "beneficiairy",
            // takes precedence over the 411000 default.
            myCom.Parameters.Add(new MySqlParameter("@pCodeComptable", session.beneficiairyAccountingCode.value != null && session.beneficiairyAccountingCode.value != "" ? session.beneficiairyAccountingCode.value : codeCompteClient));
            myCom.Parameters.Add(new MySqlParameter("@pDebit", Math.Abs(price)));
            myCom.Parameters.Add(new MySqlParameter("@pCredit", 0));
            myCom.Parameters.Add(new MySqlParameter("@pDate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pCodeJournal", "VE"));
            myCom.Parameters.Add(new MySqlParameter("@pLibPerson", benef.ToString().ToUpper()));
            // The prefix increment raises the counter and binds the new value in one step, so this
            // line opens entry max_num+1. The matching credit line below reuses that number
            // without incrementing it.
            myCom.Parameters.Add(new MySqlParameter("@pNumber", ++max_num));
            myCom.Parameters.Add(new MySqlParameter("@pCodeThree", benef.JalleviaId));
            myCom.Parameters.Add(new MySqlParameter("@pCodeThreeType", "person"));
            myCom.Parameters.Add(new MySqlParameter("@pDateCreate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pDateUpdt", DateTime.Now));
            // The site id is bound as a string, and every line of this entry carries the same
            // site.
            myCom.Parameters.Add(new MySqlParameter("@idSite", session.site.Id.ToString()));


            String loaning_sale_label = String.Empty;
            String loaning_type = String.Empty;
            // `as` gives null on a type mismatch. Exactly one of loaning and sale is non-null for
            // a loan or a sale, and both stay null for any other entity, which leaves the type and
            // label empty.
            Entity.Loaning loaning = loaningSale as Entity.Loaning;
            Entity.Sale sale = loaningSale as Entity.Sale;
            if (loaning != null)
            {
                // Today is cut to midnight by formatting and parsing it again. A loan that ended
                // yesterday at midnight gives Days = 1 and becomes "Pénalité". One that ends today
                // gives Days = 0 and is "Location payante".
                TimeSpan diffDate = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd")) - loaning.endDate;
                if (diffDate.Days > 0 && loaning.endDate < DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd")))
                {
                    loaning_type = "Pénalité";
                }
                else
                {
                    loaning_type = "Location payante";
                }

                // The item label combines the copy's category view with its reference name and is
                // used only for the medium-account line.
                loaning_sale_label = loaning.CategoryCopyView + " " + loaning.copy.reference.name;
            }
            else if (sale != null)
            {
                // Sales always get the "Vente" type, whatever their date.
                loaning_type = "Vente";
                loaning_sale_label = sale.CategoryCopyView + " " + sale.copy.reference.name;
            }

            // Brico settings take precedence when both are enabled. With neither enabled the
            // method throws, and at this first line nothing has been inserted yet.
            if (session.brico.enabled)
            {
                // The label reads "<site name> - <type> <BENEFICIAIRY>", while the source carries
                // only "<site name> - <type>".
                myCom.Parameters.Add(new MySqlParameter("@pLib", session.brico.name + " - " + loaning_type + " " + benef.ToString().ToUpper()));
                myCom.Parameters.Add(new MySqlParameter("@pSource", session.brico.name + " - " + loaning_type));
                myCom.ExecuteNonQuery();
            }
            else if (session.media.enabled)
            {
                myCom.Parameters.Add(new MySqlParameter("@pLib", session.media.name + " - " + loaning_type + " " + benef.ToString().ToUpper()));
                myCom.Parameters.Add(new MySqlParameter("@pSource", session.media.name + " - " + loaning_type));
                myCom.ExecuteNonQuery();
            }
            else
            {
                throw new Exception("Error insert in acounting entry");
            }






            // The second VE line credits the medium's account for the same amount and under the
            // same entry number as the client debit above.
            req = "INSERT INTO acc_entries ( code_comptable, libelle, debit, credit, source, DATE, code_journal, idsite, tiers, NUMBER, codethree, codethreetype, datecreate, dateupdate)";
            req += " VALUES ( @pCodeComptable, @pLib, @pDebit, @pCredit, @pSource, @pDate, @pCodeJournal, @idSite, @pLibPerson, @pNumber, @pCodeThree, @pCodeThreeType, @pDateCreate, @pDateUpdt)";
            myCom = sql_dbInstance.getSqlCmd(req);

            if (loaning != null)
            {
                // The credited account comes from the medium of the loaned copy's reference.
                myCom.Parameters.Add(new MySqlParameter("@pCodeComptable", loaning.copy.reference.medium.accountingCode));
            }
            else if (sale != null)
            {
                myCom.Parameters.Add(new MySqlParameter("@pCodeComptable", sale.copy.reference.medium.accountingCode));
            }
            myCom.Parameters.Add(new MySqlParameter("@pDebit", 0));
            myCom.Parameters.Add(new MySqlParameter("@pCredit", Math.Abs(price)));
            myCom.Parameters.Add(new MySqlParameter("@pDate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pCodeJournal", "VE"));
            myCom.Parameters.Add(new MySqlParameter("@pLibPerson", benef.ToString().ToUpper()));
            // This line reuses max_num unchanged, so the debit and credit lines share one entry
            // number and balance each other.
            myCom.Parameters.Add(new MySqlParameter("@pNumber", max_num));
            myCom.Parameters.Add(new MySqlParameter("@pCodeThree", benef.JalleviaId));
            myCom.Parameters.Add(new MySqlParameter("@pCodeThreeType", "person"));
            myCom.Parameters.Add(new MySqlParameter("@pDateCreate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pDateUpdt", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@idSite", session.site.Id.ToString()));


            if (session.brico.enabled)
            {
                // Unlike the client line, this label ends with the item's category and name
                // instead of the beneficiairy.
                myCom.Parameters.Add(new MySqlParameter("@pLib", session.brico.name + " - " + loaning_type + " " + loaning_sale_label));
                myCom.Parameters.Add(new MySqlParameter("@pSource", session.brico.name + " - " + loaning_type));
                myCom.ExecuteNonQuery();
            }
            else if (session.media.enabled)
            {
                myCom.Parameters.Add(new MySqlParameter("@pLib", session.media.name + " - " + loaning_type + " " + loaning_sale_label));
                myCom.Parameters.Add(new MySqlParameter("@pSource", session.media.name + " - " + loaning_type));
                myCom.ExecuteNonQuery();
            }
            else
            {
                // When the throw happens, the first VE line has already been inserted.
                throw new Exception("Error insert in acounting entry");
            }


            // The OD pair includes the idpayment column, which links these two lines to the
            // payment passed in.
            req = "INSERT INTO acc_entries (idpayment, code_comptable, libelle, debit, credit, source, DATE, code_journal, idsite, tiers, NUMBER, codethree, codethreetype, datecreate, dateupdate)";
            req += " VALUES (@pIDPayment, @pCodeComptable, @pLib, @pDebit, @pCredit, @pSource, @pDate, @pCodeJournal, @idSite, @pLibPerson, @pNumber, @pCodeThree, @pCodeThreeType, @pDateCreate, @pDateUpdt)";

            /*Compte 511 - Porte-monnaie*/
            string codeComptePorteMonnaie = "511".PadRight(6, '0');

            // codeComptePorteMonnaie is "511000". It is used when the session's wallet accounting
            // code, filled by SyncAccountingCode under "wallet", is null or empty.
            myCom = sql_dbInstance.getSqlCmd(req);

            myCom.Parameters.Add(new MySqlParameter("@pIDPayment", idPayment));
            // The wallet account is debited for the absolute price on the OD journal.
            myCom.Parameters.Add(new MySqlParameter("@pCodeComptable", session.walletAccountingCode.value != null && session.walletAccountingCode.value != "" ? session.walletAccountingCode.value : codeComptePorteMonnaie));
            myCom.Parameters.Add(new MySqlParameter("@pDebit", Math.Abs(price)));
            myCom.Parameters.Add(new MySqlParameter("@pCredit", 0));
            myCom.Parameters.Add(new MySqlParameter("@pDate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pCodeJournal", "OD"));
            myCom.Parameters.Add(new MySqlParameter("@pLibPerson", benef.ToString().ToUpper()));
            // A second increment gives the OD pair its own entry number, one above the VE pair's.
            // With a maximum of 120 the result is 121 for VE and 122 for OD.
            myCom.Parameters.Add(new MySqlParameter("@pNumber", ++max_num));
            myCom.Parameters.Add(new MySqlParameter("@pCodeThree", benef.JalleviaId));
            myCom.Parameters.Add(new MySqlParameter("@pCodeThreeType", "person"));
            myCom.Parameters.Add(new MySqlParameter("@pDateCreate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pDateUpdt", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@idSite", session.site.Id.ToString()));


            if (session.brico.enabled)
            {
                myCom.Parameters.Add(new MySqlParameter("@pLib", session.brico.name + " - " + loaning_type + " " + benef.ToString().ToUpper()));
                myCom.Parameters.Add(new MySqlParameter("@pSource", session.brico.name + " - " + loaning_type));
                myCom.ExecuteNonQuery();
            }
            else if (session.media.enabled)
            {
                myCom.Parameters.Add(new MySqlParameter("@pLib", session.media.name + " - " + loaning_type + " " + benef.ToString().ToUpper()));
                myCom.Parameters.Add(new MySqlParameter("@pSource", session.media.name + " - " + loaning_type));
                myCom.ExecuteNonQuery();
            }
            else
            {
                // When the throw happens, both VE lines have already been written.
                throw new Exception("Error insert in acounting entry");
            }


            req = "INSERT INTO acc_entries (idpayment, code_comptable, libelle, debit, credit, source, DATE, code_journal, idsite, tiers, NUMBER, codethree, codethreetype, datecreate, dateupdate)";
            req += " VALUES (@pIDPayment, @pCodeComptable, @pLib, @pDebit, @pCredit, @pSource, @pDate, @pCodeJournal, @idSite, @pLibPerson, @pNumber, @pCodeThree, @pCodeThreeType, @pDateCreate, @pDateUpdt)";
            myCom = sql_dbInstance.getSqlCmd(req);

            // The final line credits the client account, using the same fallback as the first
            // line, and settles the client debit against the wallet.
            myCom.Parameters.Add(new MySqlParameter("@pIDPayment", idPayment));
            myCom.Parameters.Add(new MySqlParameter("@pCodeComptable", session.beneficiairyAccountingCode.value != null && session.beneficiairyAccountingCode.value != "" ? session.beneficiairyAccountingCode.value : codeCompteClient));
            myCom.Parameters.Add(new MySqlParameter("@pDebit", 0));
            myCom.Parameters.Add(new MySqlParameter("@pCredit", Math.Abs(price)));
            myCom.Parameters.Add(new MySqlParameter("@pDate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pCodeJournal", "OD"));
            myCom.Parameters.Add(new MySqlParameter("@pLibPerson", benef.ToString().ToUpper()));
            // It shares the OD number with the wallet debit above, closing the second balanced
            // pair.
            myCom.Parameters.Add(new MySqlParameter("@pNumber", max_num));
            myCom.Parameters.Add(new MySqlParameter("@pCodeThree", benef.JalleviaId));
            myCom.Parameters.Add(new MySqlParameter("@pCodeThreeType", "person"));
            myCom.Parameters.Add(new MySqlParameter("@pDateCreate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pDateUpdt", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@idSite", session.site.Id.ToString()));

            if (session.brico.enabled)
            {
                myCom.Parameters.Add(new MySqlParameter("@pLib", session.brico.name + " - " + loaning_type + " " + benef.ToString().ToUpper()));
                myCom.Parameters.Add(new MySqlParameter("@pSource", session.brico.name + " - " + loaning_type));
                myCom.ExecuteNonQuery();
            }
            else if (session.media.enabled)
            {
                myCom.Parameters.Add(new MySqlParameter("@pLib", session.media.name + " - " + loaning_type + " " + benef.ToString().ToUpper()));
                myCom.Parameters.Add(new MySqlParameter("@pSource", session.media.name + " - " + loaning_type));
                myCom.ExecuteNonQuery();
            }
            else
            {
                // When the throw happens, three of the four lines have already been inserted.
                throw new Exception("Error insert in acounting entry");
            }

            return;
        }

        /// <summary>
        /// The reverse of CreditCEAccountingEntry for a refund ("Remboursement"), with every side
        /// swapped. The VE pair credits the client account and debits the medium's account. The
        /// OD pair credits the wallet account and debits the client account, and is linked to
        /// `idPayment`. Nothing is written when `price` is 0.
        /// </summary>
        public static void DebitCEAccountingEntry(Beneficiairy benef, double price, Entity.Entity loaningSale, long idPayment, MySqlTransaction trMySql)
        {
            // A zero price writes nothing.
            if (price == 0)
            {
                return;
            }
            CurrentSession session = CurrentSession.getInstance();
            MySqlCommand myCom;
            MySqlDataReader myReader;
            string req = "";
            long idListeMode = 0;
            long max_num = 0;

            // The next two entry numbers follow the current maximum. An empty acc_entries table
            // gives NULL, and the (int) cast throws on it.
            req = "SELECT MAX(acc_entries.NUMBER) AS max_number FROM acc_entries";
            myCom = sql_dbInstance.getSqlCmd(req);
            myReader = myCom.ExecuteReader();
            if (myReader.Read())
            {
                max_num = (int)myReader["max_number"];
            }
            myReader.Close();

            req = "SELECT idlist FROM liste WHERE code = 'SUBSCRIPTION_PAYMENT_MODE' AND label = 'PORTE-MONNAIE'";
            myCom = sql_dbInstance.getSqlCmd(req);
            myReader = myCom.ExecuteReader();
            if (myReader.Read())
            {
                idListeMode = (int)myReader["idlist"];
            }
            myReader.Close();

            req = "INSERT INTO acc_entries (code_comptable, libelle, debit, credit, source, DATE, code_journal, idsite, tiers, NUMBER, codethree, codethreetype, datecreate, dateupdate)";
            req += " VALUES ( @pCodeComptable, @pLib, @pDebit, @pCredit, @pSource, @pDate, @pCodeJournal, @idSite, @pLibPerson, @pNumber, @pCodeThree, @pCodeThreeType, @pDateCreate, @pDateUpdt)";

            /*Compte 411 - client*/
            string codeCompteClient = session.beneficiairyAccountingCode.value != null && session.beneficiairyAccountingCode.value != "" ? session.beneficiairyAccountingCode.value : "411000";

            // The client account is chosen once, falling back to "411000" written out in full, and
            // both client lines reuse it.
            myCom = sql_dbInstance.getSqlCmd(req);

            myCom.Parameters.Add(new MySqlParameter("@pCodeComptable", codeCompteClient));
            myCom.Parameters.Add(new MySqlParameter("@pDebit", 0));
            // For a refund the client account is credited on the VE journal, which reverses the
            // debit written by CreditCEAccountingEntry.
            myCom.Parameters.Add(new MySqlParameter("@pCredit", Math.Abs(price)));
            myCom.Parameters.Add(new MySqlParameter("@pDate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pCodeJournal", "VE"));
            myCom.Parameters.Add(new MySqlParameter("@pLibPerson", benef.ToString().ToUpper()));
            // The prefix increment opens entry max_num+1 for the VE pair, and the medium-account
            // line reuses that number.
            myCom.Parameters.Add(new MySqlParameter("@pNumber", ++max_num));
            myCom.Parameters.Add(new MySqlParameter("@pCodeThree", benef.JalleviaId));
            myCom.Parameters.Add(new MySqlParameter("@pCodeThreeType", "person"));
            myCom.Parameters.Add(new MySqlParameter("@pDateCreate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pDateUpdt", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@idSite", session.site.Id.ToString()));

            string loaning_sale_label = String.Empty;
            // Every line of a refund carries the fixed type "Remboursement", whether the item is a
            // loan or a sale, and no penalty check is made.
            string loaning_type = "Remboursement";
            Entity.Loaning loaning = loaningSale as Entity.Loaning;
            Entity.Sale sale = loaningSale as Entity.Sale;
            if (loaning != null)
            {
                loaning_sale_label = loaning.CategoryCopyView + " " + loaning.copy.reference.name;
            }
            else if (sale != null)
            {
                loaning_sale_label = sale.CategoryCopyView + " " + sale.copy.reference.name;
            }

            // As with the credit entry, brico takes precedence over media. With neither enabled
            // the method throws before any line is written.
            if (session.brico.enabled)
            {
                myCom.Parameters.Add(new MySqlParameter("@pLib", session.brico.name + " - " + loaning_type + " " + benef.ToString().ToUpper()));
                myCom.Parameters.Add(new MySqlParameter("@pSource", session.brico.name + " -  " + loaning_type));
                myCom.ExecuteNonQuery();
            }
            else if (session.media.enabled)
            {
                myCom.Parameters.Add(new MySqlParameter("@pLib", session.media.name + " - " + loaning_type + " " + benef.ToString().ToUpper()));
                myCom.Parameters.Add(new MySqlParameter("@pSource", session.media.name + " - " + loaning_type));
                myCom.ExecuteNonQuery();
            }
            else
            {
                throw new Exception("Error insert in acounting entry");
            }

            req = "INSERT INTO acc_entries ( code_comptable, libelle, debit, credit, source, DATE, code_journal, idsite, tiers, NUMBER, codethree, codethreetype, datecreate, dateupdate)";
            req += " VALUES ( @pCodeComptable, @pLib, @pDebit, @pCredit, @pSource, @pDate, @pCodeJournal, @idSite, @pLibPerson, @pNumber, @pCodeThree, @pCodeThreeType, @pDateCreate, @pDateUpdt)";
            myCom = sql_dbInstance.getSqlCmd(req);

            if (loaning != null)
            {
                // The debited account is the accounting code of the medium of the loaned copy's
                // reference.
                myCom.Parameters.Add(new MySqlParameter("@pCodeComptable", loaning.copy.reference.medium.accountingCode));
            }
            else if (sale != null)
            {
                myCom.Parameters.Add(new MySqlParameter("@pCodeComptable", sale.copy.reference.medium.accountingCode));
            }
            // The medium's account is debited by the absolute price, which balances the client
            // credit above.
            myCom.Parameters.Add(new MySqlParameter("@pDebit", Math.Abs(price)));
            myCom.Parameters.Add(new MySqlParameter("@pCredit", 0));
            myCom.Parameters.Add(new MySqlParameter("@pDate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pCodeJournal", "VE"));
            myCom.Parameters.Add(new MySqlParameter("@pLibPerson", benef.ToString().ToUpper()));
            // This line reuses the VE number, so the two VE lines form one balanced entry.
            myCom.Parameters.Add(new MySqlParameter("@pNumber", max_num));
            myCom.Parameters.Add(new MySqlParameter("@pCodeThree", benef.JalleviaId));
            myCom.Parameters.Add(new MySqlParameter("@pCodeThreeType", "person"));
            myCom.Parameters.Add(new MySqlParameter("@pDateCreate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pDateUpdt", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@idSite", session.site.Id.ToString()));

            if (session.brico.enabled)
            {
                // The medium line's label ends with the item's category and name, not the
                // beneficiairy.
                myCom.Parameters.Add(new MySqlParameter("@pLib", session.brico.name + " - " + loaning_type + " " + loaning_sale_label));
                myCom.Parameters.Add(new MySqlParameter("@pSource", session.brico.name + " - " + loaning_type));
                myCom.ExecuteNonQuery();
            }
            else if (session.media.enabled)
            {
                myCom.Parameters.Add(new MySqlParameter("@pLib", session.media.name + " - " + loaning_type + " " + loaning_sale_label));
                myCom.Parameters.Add(new MySqlParameter("@pSource", session.media.name + " - " + loaning_type));
                myCom.ExecuteNonQuery();
            }
            else
            {
                throw new Exception("Error insert in acounting entry");
            }


            req = "INSERT INTO acc_entries (idpayment, code_comptable, libelle, debit, credit, source, DATE, code_journal, idsite, tiers, NUMBER, codethree, codethreetype, datecreate, dateupdate)";
            req += " VALUES (@pIDPayment, @pCodeComptable, @pLib, @pDebit, @pCredit, @pSource, @pDate, @pCodeJournal, @idSite, @pLibPerson, @pNumber, @pCodeThree, @pCodeThreeType, @pDateCreate, @pDateUpdt)";

            /*Compte 511 - Porte-monnaie*/
            string codeComptePorteMonnaie = session.walletAccountingCode.value != null && session.walletAccountingCode.value != "" ? session.walletAccountingCode.value : "511000";

            // The wallet account falls back to "511000" when the session's wallet code is null or
            // empty.
            myCom = sql_dbInstance.getSqlCmd(req);

            myCom.Parameters.Add(new MySqlParameter("@pIDPayment", idPayment));
            myCom.Parameters.Add(new MySqlParameter("@pCodeComptable", codeComptePorteMonnaie));
            myCom.Parameters.Add(new MySqlParameter("@pDebit", 0));
            // For a refund the wallet account is credited, which returns the amount to the
            // beneficiairy's wallet.
            myCom.Parameters.Add(new MySqlParameter("@pCredit", Math.Abs(price)));
            myCom.Parameters.Add(new MySqlParameter("@pDate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pCodeJournal", "OD"));
            myCom.Parameters.Add(new MySqlParameter("@pLibPerson", benef.ToString().ToUpper()));
            // A second increment gives the OD pair its own number, one above the VE pair's.
            myCom.Parameters.Add(new MySqlParameter("@pNumber", ++max_num));
            myCom.Parameters.Add(new MySqlParameter("@pCodeThree", benef.JalleviaId));
            myCom.Parameters.Add(new MySqlParameter("@pCodeThreeType", "person"));
            myCom.Parameters.Add(new MySqlParameter("@pDateCreate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pDateUpdt", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@idSite", session.site.Id.ToString()));

            if (session.brico.enabled)
            {
                myCom.Parameters.Add(new MySqlParameter("@pLib", session.brico.name + " - " + loaning_type + " " + benef.ToString().ToUpper()));
                myCom.Parameters.Add(new MySqlParameter("@pSource", session.brico.name + " - " + loaning_type));
                myCom.ExecuteNonQuery();
            }
            else if (session.media.enabled)
            {
                myCom.Parameters.Add(new MySqlParameter("@pLib", session.media.name + " - " + loaning_type + " " + benef.ToString().ToUpper()));
                myCom.Parameters.Add(new MySqlParameter("@pSource", session.media.name + " - " + loaning_type));
                myCom.ExecuteNonQuery();
            }
            else
            {
                // When the throw happens, both VE lines have already been inserted.
                throw new Exception("Error insert in acounting entry");
            }


            req = "INSERT INTO acc_entries (idpayment, code_comptable, libelle, debit, credit, source, DATE, code_journal, idsite, tiers, NUMBER, codethree, codethreetype, datecreate, dateupdate)";
            req += " VALUES (@pIDPayment, @pCodeComptable, @pLib, @pDebit, @pCredit, @pSource, @pDate, @pCodeJournal, @idSite, @pLibPerson, @pNumber, @pCodeThree, @pCodeThreeType, @pDateCreate, @pDateUpdt)";
            myCom = sql_dbInstance.getSqlCmd(req);

            myCom.Parameters.Add(new MySqlParameter("@pIDPayment", idPayment));
            myCom.Parameters.Add(new MySqlParameter("@pCodeComptable", codeCompteClient));
            // The client account is debited on the OD journal, which balances the wallet credit
            // and is linked to the same payment id.
            myCom.Parameters.Add(new MySqlParameter("@pDebit", Math.Abs(price)));
            myCom.Parameters.Add(new MySqlParameter("@pCredit", 0));
            myCom.Parameters.Add(new MySqlParameter("@pDate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pCodeJournal", "OD"));
            myCom.Parameters.Add(new MySqlParameter("@pLibPerson", benef.ToString().ToUpper()));
            // It shares the OD number with the wallet credit above, closing the second pair.
            myCom.Parameters.Add(new MySqlParameter("@pNumber", max_num));
            myCom.Parameters.Add(new MySqlParameter("@pCodeThree", benef.JalleviaId));
            myCom.Parameters.Add(new MySqlParameter("@pCodeThreeType", "person"));
            myCom.Parameters.Add(new MySqlParameter("@pDateCreate", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@pDateUpdt", DateTime.Now));
            myCom.Parameters.Add(new MySqlParameter("@idSite", session.site.Id.ToString()));

            if (session.brico.enabled)
            {
                myCom.Parameters.Add(new MySqlParameter("@pLib", session.brico.name + " - " + loaning_type + " " + benef.ToString().ToUpper()));
                myCom.Parameters.Add(new MySqlParameter("@pSource", session.brico.name + " - " + loaning_type));
                myCom.ExecuteNonQuery();
            }
            else if (session.media.enabled)
            {
                myCom.Parameters.Add(new MySqlParameter("@pLib", session.media.name + " - " + loaning_type + " " + benef.ToString().ToUpper()));
                myCom.Parameters.Add(new MySqlParameter("@pSource", session.media.name + " - " + loaning_type));
                myCom.ExecuteNonQuery();
            }
            else
            {
                // When the throw happens, three of the four refund lines have already been
                // written.
                throw new Exception("Error insert in acounting entry");
            }
            return;
        }
    }
}
