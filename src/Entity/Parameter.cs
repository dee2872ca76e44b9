using System.Collections.Generic;
using System.Data.SQLite;

namespace Mediatheque.Entity
{
    /// <summary>
    /// Key and value setting in `parameters`; it carries no update date, deletion flag or sync id.
    /// </summary>
    public class Parameter : Entity
    {
        /// <summary>
        /// The table name
        /// </summary>
        protected const string tableName = "`parameters`";

        /// <summary>
        /// Gets or sets the code.
        /// </summary>
        /// <value>
        /// The code.
        /// </value>
        public string code { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public string value { get; set; }

        /// <summary>
        /// Initializes the <see cref="Parameter"/> class.
        /// </summary>
        static Parameter()
        {
        }

        /// <summary>
        /// Empty value constructor
        /// </summary>
        public Parameter() { }

        /// <summary>
        /// value id constructor
        /// </summary>
        /// <param name="idCode">The identifier or code.</param>
        public Parameter(string idCode, bool isCode = false)
        {
            // isCode false means the argument is the row id; true means it is the setting code.
            if (!isCode)
            {
                var reader = Load(idCode, tableName, "", "id");
                if (reader.Read())
                {
                    this.code = reader["code"].ToString();
                    this.value = reader["value"].ToString();
                    this.id = reader["id"].ToString();
                }
                reader.Close();
            }
            else
            {
                var reader = this.Load(idCode);
                if (reader.Read())
                {
                    this.code = reader["code"].ToString();
                    this.value = reader["value"].ToString();
                    this.id = reader["id"].ToString();
                }
                reader.Close();
            }
        }

        /// <summary>
        /// Gets the object data.
        /// </summary>
        /// <returns></returns>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            // Only value and code are written; the id and sync fields are left out, whatever
            // withWsFields says.
            Dictionary<string, string> re = new Dictionary<string, string>();
            re.Add("value", value);
            re.Add("code", code);
            return re;
        }

        /// <summary>
        /// Gets the name of the table.
        /// </summary>
        /// <value>
        /// The name of the table.
        /// </value>
        public override string TableName
        {
            get
            {
                return tableName;
            }
        }
        /// <summary>
        /// Loads the specified code.
        /// </summary>
        /// <param name="code">The code.</param>
        /// <returns></returns>
        private SQLiteDataReader Load(string code)
        {
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM `parameters` WHERE code = @code";
            cmd.Parameters.Add(new SQLiteParameter("@code", code));
            return cmd.ExecuteReader();
        }

        /// <summary>
        /// Determines whether this instance can delete.
        /// </summary>
        /// <returns></returns>
        public override bool CanDelete()
        {
            return false;
        }
    }
}
