using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Windows;

namespace Mediatheque.Entity
{
    /// <summary>
    /// Application user account in `users`, linked to a profile and a beneficiary; equality and
    /// hashing go by id only.
    /// </summary>
    class User : Entity
    {
        /// <summary>
        /// The table name
        /// </summary>
        protected const string tableName = "`users`";

        /// <summary>
        /// Gets or sets the jallevia identifier.
        /// </summary>
        /// <value>
        /// The jallevia identifier.
        /// </value>
        public long jalleviaId { get; set; }
        /// <summary>
        /// Gets or sets the login.
        /// </summary>
        /// <value>
        /// The login.
        /// </value>
        public string login { get; set; }
        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        public string password { get; set; }
        /// <summary>
        /// Gets or sets the profile.
        /// </summary>
        /// <value>
        /// The profile.
        /// </value>
        public Profile profile { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="User"/> is enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if enabled; otherwise, <c>false</c>.
        /// </value>
        public bool enabled { get; set; }
        /// <summary>
        /// Gets or sets the beneficiary.
        /// </summary>
        /// <value>
        /// The beneficiary.
        /// </value>
        public Beneficiairy beneficiary { get; set; }
        public int delete { get; set; }

        /// <summary>
        /// Empty value constructor
        /// </summary>
        public User() { }

        /// <summary>
        /// value id constructor
        /// </summary>
        /// <param name="id">The identifier.</param>
        public User(string id)
        {
            var reader = Load(id, tableName, "", "id");
            if (reader.Read())
            {
                DateTime date = new DateTime(1, 1, 1, 1, 1, 1);
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                    date = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                // Direct cast: jallevia_id must come back from SQLite as a 64-bit integer, or this
                // throws; LoadFromReader parses the text instead.
                init((long)reader["jallevia_id"],
                    reader["login"].ToString(),
                    reader["password"].ToString(),
                    Profile.get(reader["profile_id"].ToString()),
                    reader["enabled"].ToString() == "1",
                    reader["beneficiary_id"].ToString(),
                    int.Parse(reader["delete"].ToString()),
                    date,
                    reader["id"].ToString(),
                    reader["ws_id"] != null ? reader["ws_id"].ToString() : null);
            }
            reader.Close();
        }

        /// <summary>
        /// Initializes the specified values.
        /// </summary>
        /// <param name="jalleviaId">The jallevia identifier.</param>
        /// <param name="login">The login.</param>
        /// <param name="password">The password.</param>
        /// <param name="lastUpdate">The last update.</param>
        private void init(long jalleviaId,
            string login,
            string password,
            Profile profile,
            bool enabled,
            string beneficiary,
            int delete, DateTime lastUpdate,
            string id = "-1", string wsId = null)
        {
            this.jalleviaId = jalleviaId;
            this.login = login;
            this.password = password;
            this.profile = profile;
            this.enabled = enabled;
            this.login = login;
            this.delete = delete;
            this.dateUpdate = lastUpdate;
            // The beneficiary arrives here as an id string and is looked up here.
            this.beneficiary = Beneficiairy.get(beneficiary);
            this.id = id;
            this.wsId = wsId;
        }
        /// <summary>
        /// Gets the object data.
        /// </summary>
        /// <returns></returns>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            Dictionary<string, string> re = new Dictionary<string, string>();
            re.Add("id", Id);
            re.Add("jallevia_id", jalleviaId.ToString());
            re.Add("login", login);
            re.Add("password", password);
            // Without a profile, "0" is written as profile_id.
            re.Add("profile_id", profile != null ? profile.Id.ToString() : "0");
            re.Add("enabled", enabled ? "1" : "0");
            re.Add("delete", delete.ToString());
            re.Add("date_update", dateUpdateView);
            // Without a beneficiary, beneficiary_id is written as null.
            re.Add("beneficiary_id", beneficiary != null ? beneficiary.Id : null);
            if (withWsFields)
            {
                re.Add("profile_ws_id", profile != null ? profile.WsId : null);
                re.Add("beneficiary_ws_id", beneficiary != null ? beneficiary.WsId : null);
                re.Add("ws_id", WsId);
            }
            return re;
        }

        /// <summary>
        /// Loads the profile and beneficiary for every row, each through its own get call.
        /// </summary>
        public static User LoadFromReader(SQLiteDataReader reader)
        {
            Profile profile = Profile.get(reader["profile_id"].ToString());
            DateTime date = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                date = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return new User()
            {
                jalleviaId = long.Parse(reader["jallevia_id"].ToString()),
                login = reader["login"].ToString(),
                password = reader["password"].ToString(),
                profile = profile,
                enabled = reader["enabled"].ToString() == "1",
                beneficiary = Beneficiairy.get(reader["beneficiary_id"].ToString()),
                delete = int.Parse(reader["delete"].ToString()),
                dateUpdate = date,
                id = reader["id"].ToString(),
                wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null
            };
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
        /// Returns all users, deleted ones included; on a query error it shows the message and
        /// returns what was read.
        /// </summary>
        public static List<User> GetAll()
        {
            List<User> re = new List<User>();
            User temp;
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();

            cmd.CommandText = "SELECT * FROM `users`";
            try
            {
                SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    temp = LoadFromReader(reader);
                    re.Add(temp);
                }
                reader.Close();
            }
            catch (SQLiteException e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
            }
            return re;
        }

        /// <summary>
        /// The enabled, undeleted user with a profile whose login and password are these, or null.
        /// </summary>
        public static User SignIn(string login, string password)
        {
            return GetAll().Find(u => u.login == login && u.password == password && u.enabled && u.delete == 0 && u.profile != null);
        }

        /// <summary>
        /// Users are never deletable through the generic delete path.
        /// </summary>
        public override bool CanDelete()
        {
            return false;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof(User)) return false;
            return Equals((User)obj);
        }

        public bool Equals(User other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            return
                other.id == this.id; ;
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }
    }
}
