/*
 * Base class for the SQLite-backed entities. It holds the id, the service id and timestamps, and
 * turns a subclass's getObjectData map into INSERT, UPDATE and DELETE statements on the table
 * named by TableName. An id of "-1" marks an object not yet stored, and Save sends such objects to
 * Create, which first gives them a new GUID. All statements go through one shared connection
 * obtained once when the class loads, and the static Load helpers return open readers that the
 * caller must read and close.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Mediatheque.Entity
{
    /// <summary>
    /// Objet Entity générique
    /// Gère les fonctions Save, delete, create, load
    /// </summary>
    public class Entity
    {
        /// <summary>
        /// This constant is not polymorphic; Save and the other statements use the TableName
        /// property, which subclasses override.
        /// </summary>
        protected const string tableName = "";

        /* Identifiant */
        protected string id = "-1";
        /// <summary>
        /// Service-side id; the WsId property turns an empty value into null.
        /// </summary>
        protected string wsId;
        /// <summary>
        /// Written back as text through dateUpdateView in yyyy-MM-dd HH:mm:ss form.
        /// </summary>
        protected DateTime dateUpdate;
        protected DateTime createdAt;
        protected DateTime modifiedAt;
        /// <summary>
        /// createdByWsId and updatedByWsId read the service id of these two references.
        /// </summary>
        protected Beneficiairy createdBy;
        protected Beneficiairy updatedBy;

        /* Base de donnée SQLite */
        protected static Mediatheque.Entity.ConnectionSQL.ConnectionSQLite dbInstance = Mediatheque.Entity.ConnectionSQL.ConnectionSQLite.getDbInstance();

        /// <summary>
        /// Subclasses map column name to text value. Save and Create use every key both as a column
        /// name and as a parameter name, so keys must be valid for both.
        /// </summary>
        public virtual Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            return null;
        }


        /// <summary>
        /// Méthode qui permet de save (Upade ou Create)
        /// </summary>
        public bool Save(SQLiteTransaction tr = null)
        {
            // An unsaved object is inserted instead, and Create assigns its id.
            if (this.id == "-1")
            {
                return this.Create(tr);
            }
            else
            {
                Dictionary<string, string> param = getObjectData();
                var cmd = dbInstance.getSqlLiteCmd();
                if (tr != null)
                {
                    // Attaching the caller's transaction lets several saves commit or roll back
                    // together.
                    cmd.Transaction = tr;
                }
                cmd.CommandText = "UPDATE " + this.TableName + " set ";
                foreach (var key in param.Keys)
                {
                    // For example, keys a and b build "UPDATE t set `a` = @a,`b` = @b,", and the
                    // next step drops the trailing comma.
                    cmd.CommandText += "`" + key + "` = @" + key + ",";
                    cmd.Parameters.Add(new SQLiteParameter("@" + key, param[key]));
                }
                cmd.CommandText = cmd.CommandText.Substring(0, cmd.CommandText.Length - 1);
                cmd.CommandText += " WHERE id = @id";
                cmd.Parameters.Add(new SQLiteParameter("@id", this.id));
                // Returns true only when exactly one row changed, so an id that is not in the
                // table gives false.
                return cmd.ExecuteNonQuery() == 1;
            }
        }

        /// <summary>
        /// Create le document dans la base de donnée
        /// </summary>
        protected bool Create(SQLiteTransaction tr = null)
        {
            // An object that already has an id is not inserted, and the call returns false.
            if (this.id == "-1")
            {
                // Must run before getObjectData so that the new GUID is part of the values.
                BeforeCreate();
                Dictionary<string, string> param = getObjectData();
                var cmd = dbInstance.getSqlLiteCmd();
                if (tr != null)
                {
                    cmd.Transaction = tr;
                }
                // The column list and the VALUES list are built in the same key order, so each
                // @key lines up with its column.
                cmd.CommandText = "INSERT INTO " + this.TableName + " (`id`, `" + string.Join("`,`", param.Keys) + "`) VALUES (@id,";
                foreach (var key in param.Keys)
                {
                    cmd.CommandText += "@" + key + ",";
                    cmd.Parameters.Add(new SQLiteParameter("@" + key, param[key]));
                }
                cmd.Parameters.Add(new SQLiteParameter("@id", this.id));
                cmd.CommandText = cmd.CommandText.Substring(0, cmd.CommandText.Length - 1);
                cmd.CommandText += ")";
                return cmd.ExecuteNonQuery() == 1;
            }
            return false;
        }

        public void BeforeCreate()
        {
            // Replaces "-1" with a fresh GUID string, which also makes later Save calls update
            // instead of insert.
            this.id = Guid.NewGuid().ToString();
        }

        public bool Delete()
        {
            if (id != "-1")
            {
                var cmd = dbInstance.getSqlLiteCmd();
                // Physical delete that returns true only when exactly one row was removed; an
                // unsaved object returns false without running a query.
                cmd.CommandText = "DELETE FROM " + this.TableName + " WHERE id = @id";
                cmd.Parameters.Add(new SQLiteParameter("@id", id));
                return cmd.ExecuteNonQuery() == 1;
            }
            else
            {
                return false;
            }
        }

        public bool LogicalDelete()
        {
            if (id != "-1")
            {
                var cmd = dbInstance.getSqlLiteCmd();
                // Soft delete that sets the flag and stamps date_update with the local time, in
                // the same format dateUpdateView uses.
                cmd.CommandText = "UPDATE " + this.TableName + " SET `delete` = 1, `date_update` = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' ";
                cmd.CommandText += " WHERE id = @id";
                cmd.Parameters.Add(new SQLiteParameter("@id", id));
                return cmd.ExecuteNonQuery() == 1;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Subclasses return false to forbid deletion; CanDeleteView combines this with the
        /// session's permission.
        /// </summary>
        public virtual bool CanDelete()
        {
            return true;
        }

        /// <summary>
        /// Charge un objet avec un identifiant unique (ID)
        /// </summary>
        protected static SQLiteDataReader Load(long id, string tableName, string condition = "", string nameId = "id")
        {
            var cmd = dbInstance.getSqlLiteCmd();
            // The condition is appended after the id test, so it must begin with its own keyword
            // such as AND.
            cmd.CommandText = "SELECT * FROM " + tableName + " WHERE " + nameId + " = @id " + condition;
            cmd.Parameters.Add(new SQLiteParameter("@id", id));
            return cmd.ExecuteReader();
        }


        protected static SQLiteDataReader Load(string code, string tableName, string condition = "", string nameId = "id")
        {
            var cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM " + tableName + " WHERE " + nameId + " = @code " + condition;
            cmd.Parameters.Add(new SQLiteParameter("@code", code));
            return cmd.ExecuteReader();
        }

        /* Récupérer tous les éléments de la table */
        public static SQLiteDataReader GetAllSyncro(string tableName, string condition = "", string tableJoin = "")
        {
            var cmd = dbInstance.getSqlLiteCmd();
            // The name is wrapped in backticks here, so it is passed bare; a non-empty condition
            // gets WHERE in front of it.
            cmd.CommandText = "SELECT * FROM `" + tableName + "` " + tableJoin;
            if (condition != "")
            {
                cmd.CommandText += " WHERE " + condition;
            }
            return cmd.ExecuteReader();
        }


        /// <summary>
        /// Méthode qui initialise un objet Entity avec un identifiant
        /// </summary>
        /// <param name="id"></param>
        public virtual void init(long id = -1)
        {
        }

        /* Charge un objet Entity à partir du résultat d'un SELECT SQL */
        public static Entity LoadFromReader(SQLiteDataReader reader)
        {
            return new Entity();
        }

        /* Get All */
        public static List<Entity> GetAll()
        {
            return null;
        }

        /// <summary>
        /// ID de l'entity
        /// </summary>
        public string Id { get => id; set => id = value; }

        /// <summary>
        /// Entity itself leaves this null, so any SQL built through the base class needs a subclass
        /// to override it.
        /// </summary>
        public virtual string TableName
        {
            get;
        }

        public String dateUpdateView
        {
            get
            {
                // An unset dateUpdate prints as 0001-01-01 00:00:00.
                return dateUpdate.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        public String createdAtView
        {
            get
            {
                return createdAt.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        public String updatedAtView
        {
            get
            {
                return modifiedAt.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        public string createdByWsId
        {
            get
            {
                if (createdBy == null)
                {
                    return null;
                }
                else
                {
                    return createdBy.WsId;
                }
            }
        }

        public string updatedByWsId
        {
            get
            {
                if (updatedBy == null)
                {
                    return null;
                }
                else
                {
                    return updatedBy.WsId;
                }
            }
        }

        public string WsId
        {
            get
            {
                // Empty and null are both reported as null, so callers only need to test for null.
                if (String.IsNullOrEmpty(wsId))
                {
                    return null;
                }
                else
                {
                    return wsId;
                }
            }
            set
            {
                wsId = value;
            }
        }

        public bool CanDeleteView
        {
            get
            {
                // Requires both that the type allows deletion and that the current session holds
                // the COPY_DELETE right.
                return this.CanDelete() && CurrentSession.getInstance().isAuthorized("COPY_DELETE");
            }
            private set
            {
            }
        }

        /* Tools Methods */
        public static Int32 ConvertDateToTimestamp(DateTime dateToConvert)
        {
            // Gives the seconds elapsed from the given date to the current UTC time, not seconds
            // since the Unix epoch; for example, a UTC date one hour ago gives 3600. An Int32
            // holds about 68 years of seconds.
            return (Int32)(DateTime.UtcNow.Subtract(dateToConvert)).TotalSeconds;
        }
    }
}
