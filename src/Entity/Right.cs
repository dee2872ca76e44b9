/*
 * Maps rows of the SQLite `rights` and `group_rights` tables to Right and RightGroup entities, and
 * builds lists of them filtered by a profile, a group or a raw SQL condition. Each loader reads
 * name, code, id, ws_id, an integer delete flag and a date_update text in "yyyy-MM-dd HH:mm:ss"
 * form. An empty date becomes 0001-01-01 01:01:01. A Right carries its group, resolved from
 * group_code with "OTHER" as the fallback code, while a RightGroup loaded through LoadFromReader
 * fills its children with the non-deleted rights that share its code. Both types compare and hash
 * by id, answer false to CanDelete, and stamp dateUpdate with the current time before delegating
 * Save to Entity.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Data;
using System.Data.SQLite;
using WpfControls.Editors;
using System.Globalization;

namespace Mediatheque.Entity
{
    /// <summary>
    /// A single permission row; its group is resolved eagerly, so every loaded Right costs one
    /// extra group lookup unless a group is passed in.
    /// </summary>
    public class Right : Entity {

        /// <summary>
        /// Returned by TableName and used for the loads by id or code, so the base Entity reads and
        /// writes this table.
        /// </summary>
        protected const string tableName = "`rights`";
        protected const string tableNameLink = "`profile_rights`";
        protected const string tableNameLinkGroup = "`group_rights`";
        public string name { get; set; }
        public string code { get; set; }
        public bool value { get; set; }
        public RightGroup group { get; set; }
        /// <summary>
        /// 0 marks a live row; GetAll keeps only rows where `rights`.`delete` = 0.
        /// </summary>
        public int delete { get; set; }

        public Right() {
        }

        /// <summary>
        /// A call such as new Right("5") binds here rather than to the overload with optional
        /// parameters, because C# prefers the candidate that needs no defaulted arguments.
        /// </summary>
        public Right(string idCode) {
            SQLiteDataReader reader = Entity.Load(idCode, tableName, "");

            RightGroup groupRead = null;

            //Populate object
            if (reader.Read()) {

                // A NULL or empty group_code both fall back to the "OTHER" group; the group is
                // loaded by code and its children list stays unset.
                if (!reader.IsDBNull(reader.GetOrdinal("group_code")) && reader["group_code"].ToString() != "") {
                    groupRead = new RightGroup(reader["group_code"].ToString(), true);
                } else {
                    groupRead = new RightGroup("OTHER", true);
                }

                // Sentinel kept when date_update is empty, e.g. for rows never saved through Save.
                DateTime datetime = new DateTime(1, 1, 1, 1, 1, 1);
                if ( reader["date_update"].ToString() != null && reader["date_update"].ToString() != "" ) {
                    // ParseExact accepts only this exact pattern; a stored value in any other
                    // shape throws FormatException out of the constructor.
                    datetime = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                                
                // int.Parse throws if delete is empty or not numeric, so that column must always
                // hold a number.
                init(reader["name"].ToString(), reader["code"].ToString(), null, groupRead, datetime, int.Parse(reader["delete"].ToString()), reader["id"].ToString(), reader["ws_id"] != null ? reader["ws_id"].ToString() : null);
            }
            // The reader is closed whether or not a row matched; with no match the object keeps
            // its default field values.
            reader.Close();
        }

        /// <summary>
        /// With isCode true the row is found through the Entity.Load call given "code" as its extra
        /// argument; otherwise the id form is used.
        /// </summary>
        public Right( string idCode, bool isCode = false, Profile profile = null) {
            SQLiteDataReader reader;

      
            if ( !isCode ) {
                reader = Entity.Load(idCode, tableName, "");
            } else {
                reader = Entity.Load(idCode, tableName, "", "code");
            }
                

            RightGroup groupRead = null;

            //Populate object
            if (reader.Read()) {

                if (!reader.IsDBNull(reader.GetOrdinal("group_code")) && reader["group_code"].ToString() != "") {
                    groupRead = new RightGroup(reader["group_code"].ToString(), true);
                } else {
                    groupRead = new RightGroup("OTHER", true);
                }

                DateTime datetime = new DateTime(1, 1, 1, 1, 1, 1);
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "") {
                    datetime = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }

                int deleteRead = int.Parse(reader["delete"].ToString());

                init(reader["name"].ToString(), reader["code"].ToString(), profile, groupRead, datetime, deleteRead, reader["id"].ToString(), reader["ws_id"] != null ? reader["ws_id"].ToString() : null);
            }
            reader.Close();
        }

        /// <summary>
        /// Shared by both constructors; id defaults to "-1" and wsId to null when not supplied.
        /// </summary>
        private void init(string name, string code, Profile profile, RightGroup group, DateTime lastUpdate, int delete, string id = "-1", string wsId = null) {
            this.delete = delete;
            this.dateUpdate = lastUpdate;
            this.name = name;
            this.code = code;
            this.id = id;
            this.wsId = wsId;
            this.group = group;
        }

        /// <summary>
        /// Column-name to value map used for persistence; group_code is taken from the attached
        /// group, so changing group changes the stored code.
        /// </summary>
        public override Dictionary<String, String> getObjectData( bool withWsFields = false) {
            Dictionary<String, String> datas = new Dictionary<String, String>(){  {"id",  this.Id}, 
                                                                                  {"name",  this.name}, 
                                                                                  {"code",  this.code},
                                                                                  {"group_code",  this.group != null ? this.group.code : null}, 
                                                                                  {"delete",  this.delete.ToString()}, 
                                                                                  {"date_update",  this.dateUpdateView}
            };

            // The extra keys carry the group's local id and web-service id, both null when no
            // group is attached.
            if (withWsFields) {
                datas.Add("group_right_id", this.group != null ? this.group.Id : null);
                datas.Add("group_right_ws_id", this.group != null ? this.group.WsId : null);
            }

            return datas;
        }

        /// <summary>
        /// Reads only the reader's current row and does not advance it, so the caller must already
        /// have called Read.
        /// </summary>
        public static Right LoadFromReader(SQLiteDataReader reader, RightGroup groupParam = null) {

            RightGroup groupRead = null;
            // Passing groupParam reuses one group instance for every row and skips the per-row
            // group lookup.
            if (groupParam == null) {
                // Unlike the constructors there is no IsDBNull check here, but a NULL converts to
                // an empty string, so it also lands on "OTHER".
                if (reader["group_code"].ToString() != "") {
                    groupRead = new RightGroup(reader["group_code"].ToString(), true);
                } else {
                    groupRead = new RightGroup("OTHER", true);
                }
            } else {
                groupRead = groupParam;
            }

            DateTime datetime = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "") {
                datetime = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            int deleteRead = int.Parse(reader["delete"].ToString());

            return new Right()
            {
                delete = deleteRead,
                dateUpdate = datetime,
                name = reader["name"].ToString(),
                code = reader["code"].ToString(),
                group = groupRead,
                id = reader["id"].ToString(),
                wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null
            };
        }

        public override string TableName {
            get { return tableName; }
        }

        /// <summary>
        /// Appends the live-row filter to any caller condition. For example GetAll("", profile)
        /// gives the condition " `rights`.`delete` = 0 ", which reaches the profile branch that
        /// joins `profile_rights`.
        /// </summary>
        public static List<Right> GetAll(string condition = "", Entity entity = null) {

            if (condition != "") {
                condition += " AND `rights`.`delete` = 0 ";
            } else {
                condition += " `rights`.`delete` = 0 ";
            }

            return GetAllSyncro(condition, entity);
        }

        /// <summary>
        /// Returns every matching row including logically deleted ones unless the condition
        /// excludes them; the condition is raw SQL text concatenated into the query, while the
        /// profile id and group code are bound as parameters.
        /// </summary>
        public static List<Right> GetAllSyncro(string condition = "", Entity entity = null) {

            List<Right> rights = new List<Right>();
            rights.Clear();

            Profile profile = entity as Profile;
            RightGroup rightGroup = entity as RightGroup;
            Right right = null;

            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM `rights`";

            // A Profile entity takes precedence: rights are joined to their non-deleted
            // `profile_rights` links for that profile.
            if (profile != null && condition != "") {
                cmd.CommandText += " JOIN `profile_rights` ON `rights`.`id` = `profile_rights`.`right_id` AND `profile_rights`.`delete` = 0";
                cmd.CommandText += " WHERE profile_id = @profileId AND " + condition;
                cmd.Parameters.Add(new SQLiteParameter("@profileId", profile.Id));
            } else if (profile != null) {
                cmd.CommandText += " JOIN `profile_rights` ON `rights`.`id` = `profile_rights`.`right_id` AND `profile_rights`.`delete` = 0";
                cmd.CommandText += " WHERE profile_id = @profileId";
                cmd.Parameters.Add(new SQLiteParameter("@profileId", profile.Id));
            } else if (rightGroup != null && condition != "") {
                cmd.CommandText += " WHERE group_code = @groupCode AND " + condition;
                cmd.Parameters.Add(new SQLiteParameter("@groupCode", rightGroup.code));
            } else if (rightGroup != null) {
                cmd.CommandText += " WHERE group_code = @groupCode ";
                cmd.Parameters.Add(new SQLiteParameter("@groupCode", rightGroup.code));
            } else if (condition != "") {
                cmd.CommandText += " WHERE " + condition;
            }
            
            // Only SQLiteException is caught; format errors from date or delete parsing propagate
            // to the caller.
            try {
                SQLiteDataReader reader = cmd.ExecuteReader();

                while (reader.Read()) {

                    if ( rightGroup != null ) {
                        right = Right.LoadFromReader(reader, rightGroup);
                    } else {
                        right = Right.LoadFromReader(reader);
                    }

                    rights.Add(right);
                }

                reader.Close();
            } catch (SQLiteException e) {
                MessageBox.Show(e.Message);
            }
            return rights;
        }

        /// <summary>
        /// dateUpdate is set to the current time just before saving, so the stored date_update always shows
        /// the last save.
        /// </summary>
        public bool Save(SQLiteTransaction tr = null) {
            this.dateUpdate = DateTime.Now;
            return base.Save(tr);
        }

        /// <summary>
        /// The `profile_rights` links are removed first so no profile keeps a reference to a right
        /// that no longer exists; this command runs outside any transaction.
        /// </summary>
        public bool Delete() {

            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "DELETE FROM `profile_rights`";
            cmd.CommandText += " WHERE right_id = @right_id";
            cmd.Parameters.Add(new SQLiteParameter("@right_id", this.id));
            cmd.ExecuteNonQuery();

            return base.Delete();
        }

        /// <summary>
        /// The links are removed physically even though the right itself only goes through
        /// base.LogicalDelete, so restoring the right does not restore its profile assignments.
        /// </summary>
        public bool LogicalDelete() {

            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "DELETE FROM `profile_rights`";
            cmd.CommandText += " WHERE right_id = @right_id";
            cmd.Parameters.Add(new SQLiteParameter("@right_id", this.id));
            cmd.ExecuteNonQuery();

            return base.LogicalDelete();
        }

        /// <summary>
        /// Always false for this type.
        /// </summary>
        public override bool CanDelete() {
            return false;
        }

        public override bool Equals(object obj) {
            if (obj == null) {
                return false;
            }
                

            if (object.ReferenceEquals(this, obj)) {
                return true;
            }
                

            // An exact type match is required, so an instance of a subclass never equals a Right.
            if (obj.GetType() != typeof(Right)) {
                return false;
            }
                

            return Equals((Right)obj);
        }

        public bool Equals(Right other) {
            if (other == null) {
                return false;
            }
                

            if (object.ReferenceEquals(this, other)) {
                return true;
            }
                

            // Identity is the id string alone; name, code and group are ignored.
            return other.id == id;
        }

        /// <summary>
        /// Hashes the same id that Equals compares, so Rights work as dictionary keys and in sets;
        /// an id must be assigned before hashing.
        /// </summary>
        public override int GetHashCode() {
            return this.id.GetHashCode();
        }

        /// <summary>
        /// Shows the right's name.
        /// </summary>
        public override string ToString() {
            return name;
        }
    }
    /**
     * Classe RightGroup
     * 
     */
    public class RightGroup : Entity {

        /// <summary>
        /// Returned by TableName, so the base Entity reads and writes the groups table.
        /// </summary>
        protected const string tableName = "`group_rights`";


        public string name { get; set; }
        public string code { get; set; }
        /// <summary>
        /// Filled only by LoadFromReader; groups built through the constructors leave it null.
        /// </summary>
        public List<Right> children { get; set; }
        public bool value { get; set; }
        public int delete { get; set; }
        
        public RightGroup() {
        }

        /// <summary>
        /// new RightGroup("5") binds to this overload and loads by id; Right instead uses the
        /// two-argument overload with isCode true.
        /// </summary>
        public RightGroup(string idCode) {

            SQLiteDataReader reader =  Entity.Load(idCode, tableName, "");

            //Populate object
            if (reader.Read()) {

                DateTime datetime = new DateTime(1,1,1,1,1,1);
                // Same sentinel and exact-pattern parsing as Right; a differently shaped date
                // throws FormatException.
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "" ) {
                    datetime = DateTime.ParseExact(reader["date_update"].ToString(),
                                                   "yyyy-MM-dd HH:mm:ss",
                                                    CultureInfo.InvariantCulture);
                }
                int deleteRead = int.Parse(reader["delete"].ToString());
                init(reader["name"].ToString(), reader["code"].ToString(), datetime, deleteRead, reader["id"].ToString(), reader["ws_id"] != null ? reader["ws_id"].ToString() : null);
            }

            reader.Close();
        }

        /// <summary>
        /// Both branches parse the row identically and differ only in which Entity.Load call finds
        /// it; a missing row leaves default values.
        /// </summary>
        public RightGroup(string idCode, bool isCode = false) {

            SQLiteDataReader reader;
            DateTime datetime;
            int deleteRead;

            if (!isCode) {
                reader = Entity.Load(idCode, tableName, "");

                //Populate object
                if (reader.Read()) {

                    datetime = new DateTime(1, 1, 1, 1, 1, 1);
                    if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "") {
                        datetime = DateTime.ParseExact(reader["date_update"].ToString(),
                                                       "yyyy-MM-dd HH:mm:ss",
                                                        CultureInfo.InvariantCulture);
                    }
                    deleteRead = int.Parse(reader["delete"].ToString());
                    init(reader["name"].ToString(), reader["code"].ToString(), datetime, deleteRead, reader["id"].ToString(), reader["ws_id"] != null ? reader["ws_id"].ToString() : null);
                }
                reader.Close();

            } else {

                reader = Entity.Load(idCode, tableName, "", "code");

                //Populate object
                if (reader.Read()) {

                    datetime = new DateTime(1, 1, 1, 1, 1, 1);
                    if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "") {
                        datetime = DateTime.ParseExact(reader["date_update"].ToString(),
                                                       "yyyy-MM-dd HH:mm:ss",
                                                        CultureInfo.InvariantCulture);
                    }
                    deleteRead = int.Parse(reader["delete"].ToString());
                    init(reader["name"].ToString(), reader["code"].ToString(), datetime, deleteRead, reader["id"].ToString(), reader["ws_id"] != null ? reader["ws_id"].ToString() : null);
                }

                reader.Close();
            }
        }

        /// <summary>
        /// value is reset to false on every load.
        /// </summary>
        private void init(string name, string code, DateTime lastUpdate, int delete, string id = "-1", string wsId = null) {

            this.delete = delete;
            this.dateUpdate = lastUpdate;
            this.value = false;
            this.name = name;
            this.code = code;
            this.id = id;
            this.wsId = wsId;
        }

        /// <summary>
        /// The date is written with the same pattern the loaders parse, so a saved group reads back
        /// without a FormatException.
        /// </summary>
        public override Dictionary<String, String> getObjectData( bool withWsFields = false) {
            Dictionary<String, String> datas = new Dictionary<String, String>(){  {"id",  this.Id}, 
                                                                                  {"name",  this.name}, 
                                                                                  {"code",  this.code}, 
                                                                                  {"delete",  this.delete.ToString()}, 
                                                                                  {"date_update",  this.dateUpdate.ToString("yyyy-MM-dd HH:mm:ss")}
            };
            // Adds the group's own web-service id, unlike Right, which adds its group's ids.
            if (withWsFields) {
                datas.Add("ws_id", this.WsId);
            }
            return datas;
        }

        /// <summary>
        /// Reads the current row and then runs a second query for the children, so each group costs
        /// one extra query.
        /// </summary>
        public static RightGroup LoadFromReader(SQLiteDataReader reader) {

            DateTime datetime = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "") {
                datetime = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            int deleteRead = int.Parse(reader["delete"].ToString());

            RightGroup rightGroup = new RightGroup()
            {
                delete = deleteRead,
                dateUpdate = datetime,
                name = reader["name"].ToString(),
                code = reader["code"].ToString(),
                id = reader["id"].ToString(),
                wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null
            };

            rightGroup.value = false;
            // Children are the non-deleted rights whose group_code equals this code, and each
            // child points back to this same instance.
            rightGroup.children = Right.GetAll("", rightGroup);

            return rightGroup;
        }

        /// <summary>
        /// The filter uses an unqualified `delete` column, which works because this query reads
        /// only `group_rights`.
        /// </summary>
        public static List<RightGroup> GetAll(string condition = "") {

            if (condition != "") {
                condition += " AND `delete` = 0 ";
            } else {
                condition += " `delete` = 0 ";
            }

            return GetAllSyncro(condition);
        }

        /// <summary>
        /// As with Right, the condition is raw SQL text and deleted rows are included unless the
        /// caller filters them.
        /// </summary>
        public static List<RightGroup> GetAllSyncro(string condition = "") {

            List<RightGroup> groups = new List<RightGroup>();
            groups.Clear();

            RightGroup group;

            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM `group_rights`";

            if (condition != "") {
                cmd.CommandText += " WHERE " + condition;
            }
            
            try {
                SQLiteDataReader reader = cmd.ExecuteReader();

                while (reader.Read()) {
                    // The children query runs while this outer reader is still open.
                    group = RightGroup.LoadFromReader(reader);

                    groups.Add(group);
                }

                reader.Close();
            } catch (SQLiteException e) {
                // The error is shown to the user and the groups read so far are still returned.
                MessageBox.Show(e.Message);
            }
            
            return groups;
        }

        /// <summary>
        /// The timestamp is set just before saving, so the stored date_update shows the last save.
        /// </summary>
        public bool Save(SQLiteTransaction tr = null) {
            this.dateUpdate = DateTime.Now;
            return base.Save(tr);
        }

        public override string TableName {
            get { return tableName; }
        }
        
        /// <summary>
        /// Always false for this type.
        /// </summary>
        public override bool CanDelete() {
            return false;
        }

        public override bool Equals(object obj) {
            if (obj == null) {
                return false;
            }
                

            if (object.ReferenceEquals(this, obj)) {
                return true;
            }
                

            // Requires the exact RightGroup type, matching the rule in Right.Equals.
            if (obj.GetType() != typeof(RightGroup)) {
                return false;
            }
                

            return Equals((RightGroup)obj);
        }

        public bool Equals(RightGroup other) {
            if (other == null) {
                return false;
            }
                

            if (object.ReferenceEquals(this, other)) {
                return true;
            }
                

            // Groups are equal when their id strings match, whatever their code or children.
            return other.id == id;
        }

        /// <summary>
        /// Hashes the same id that Equals compares, so it must be assigned before use as a key.
        /// </summary>
        public override int GetHashCode() {
            return this.id.GetHashCode();
        }

        public override string ToString() {
            return name;
        }
    }
}
