/*
 * Maps rows of the modes table to Mode objects, found either by code or by id. The one-argument
 * constructor, and the two-argument one with isId false, look the row up by code through the
 * private Load. With isId true the row is found through Entity.Load on the id column. A static
 * list caches every row, deleted or not, on the first call to get; replace refreshes one entry and
 * reset drops the whole cache.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Forms;

namespace Mediatheque.Entity
{
    public class Mode : Entity
    {
        protected const string tableName = "`modes`";
        protected static List<Mode> all;

        #region Public Properties
        public string name { get; set; }
        public string code { get; set; }
        public string paymentCode { get; set; }
        public bool enabled { get; set; }
        #endregion

        #region Constructors
        static Mode()
        {
        }

        public Mode()
        {
        }

        /// <summary>
        /// A call with one string argument binds to this overload, not the one with the optional
        /// flag, because C# prefers the candidate that omits no optional parameter; both search by
        /// code.
        /// </summary>
        public Mode(string idCode)
        {
            SQLiteDataReader result = Load(idCode);
            // If no row matches, every field stays at its default.
            if (result.Read())
            {
                this.name = result["name"].ToString();
                this.code = result["code"].ToString();
                this.paymentCode = result["payment_code"].ToString();
                this.enabled = result["enabled"].ToString() == "1";
                this.id = result["id"].ToString();
                this.wsId = result["ws_id"] != null ? result["ws_id"].ToString() : null;
            }
            result.Close();
        }

        public Mode(string idCode, bool isId = false)
        {
            SQLiteDataReader result;
            if (!isId)
            {
                result = this.Load(idCode);
            }
            else
            {
                // Looks the row up by its id column instead of its code.
                result = Entity.Load(idCode, tableName, "", "id");
            }

            if (result.Read())
            {
                this.name = result["name"].ToString();
                this.code = result["code"].ToString();
                this.paymentCode = result["payment_code"].ToString();
                this.enabled = result["enabled"].ToString() == "1";
                this.id = result["id"].ToString();
                this.wsId = result["ws_id"] != null ? result["ws_id"].ToString() : null;
            }
            result.Close();
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Only name, code, enabled and payment_code are written; id and ws_id are left out
        /// whatever withWsFields says.
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            string intEnabled = this.enabled ? "1" : "0";
            return new Dictionary<string, string>()
                {
                    { "name", name },
                    { "code", code },
                    { "enabled", intEnabled },
                    { "payment_code", paymentCode }
                };
        }
        public override string TableName { get { return tableName; } }

        /// <summary>
        /// Parameterised lookup by code; the caller reads and then closes the returned reader.
        /// </summary>
        private SQLiteDataReader Load(string code)
        {
            SQLiteCommand cmd = Entity.dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM `modes` WHERE code = @code";
            cmd.Parameters.Add(new SQLiteParameter("@code", code));
            return cmd.ExecuteReader();
        }

        public override bool CanDelete()
        {
            // Modes are never deletable through the generic delete path.
            return false;
        }

        /// <summary>
        /// Reads code and payment_code as the constructors do.
        /// </summary>
        public static Mode LoadFromReader(SQLiteDataReader reader)
        {
            return new Mode()
            {
                id = reader["id"].ToString(),
                name = reader["name"].ToString(),
                code = reader["code"].ToString(),
                paymentCode = reader["payment_code"].ToString(),
                enabled = reader["enabled"].ToString() == "1",
                wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null
            };
        }

        /// <summary>
        /// Récupère la liste des élements
        /// </summary>
        /// <returns>Renvoi la liste des éléments</returns>
        public static List<Mode> GetAll()
        {
            // No filter is applied, so every row of modes is returned. On an SQLiteException the
            // message is shown and the rows read so far are returned.
            List<Mode> objList = new List<Mode>();

            Mode obj;
            SQLiteCommand cmd = Entity.dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM `modes`";

            try
            {
                SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    obj = Mode.LoadFromReader(reader);
                    objList.Add(obj);
                }

                reader.Close();
            }
            catch (SQLiteException ex)
            {
                MessageBox.Show(ex.Message);
            }

            return objList;
        }
        #endregion

        #region Static
        public static Mode get(string id)
        {
            // Loaded once. Unlike Medium.get, an id missing from the cache does not trigger a
            // reload, so a mode added later stays unseen until reset.
            if (all == null)
            {
                all = Mode.GetAll();
            }

            // null when no cached mode has this id.
            return all.Where(m => m.id == id).ElementAtOrDefault(0);
        }

        public static void replace(string id)
        {
            if (all == null)
            {
                return;
            }

            Mode obj = all.Where(m => m.id == id).ElementAtOrDefault(0);
            if (obj != null)
            {
                // The old instance is removed by reference before reloading by id; the new one
                // goes to the end of the list.
                all.Remove(obj);
                // If the row has gone, the reloaded Mode keeps default fields and is still added.
                obj = new Mode(id, true);
                all.Add(obj);
            }
        }

        public static void reset()
        {
            Mode.all = null;
        }
        #endregion
    }
}
