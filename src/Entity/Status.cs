using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Forms;

namespace Mediatheque.Entity
{
    /// <summary>
    /// Permet de gerer les status de l'objet
    /// </summary>

    public class Status : Entity
    {
        /// <summary>
        /// Nom de la table
        /// </summary>
        protected const string tableName = "`statuses`";

        /// <summary>
        /// Liste de tous les status déjà chargés
        /// </summary>

        protected static List<Status> all;

        /// <summary>
        /// Identifiant de l'état disponible
        /// </summary>

        public static string available = "1";

        /// <summary>
        /// Nom du status
        /// </summary>

        public string name
        {
            get;
            set;
        }

        /// <summary>
        /// Le constructeur par defaut
        /// </summary>

        public Status()
        {

        }

        /// <summary>
        /// Permet de charger l'object grâce à son id
        /// </summary>

        private Status(string id)
        {
            SQLiteDataReader reader = Load(id, tableName);
            if (reader.Read())
            {
                this.name = reader["name"].ToString();
                // The indexer returns DBNull rather than null for an SQL NULL, so the check is
                // always true and a NULL ws_id becomes an empty string.
                this.wsId = (reader["ws_id"] != null) ? reader["ws_id"].ToString() : null;
                this.id = reader["id"].ToString();
            }
            reader.Close();
        }

        /// <summary>
        /// Permet de renvoyer les données sous forme de dictionnaire pour
        /// pouvoir les utiliser dans les requêtes 
        /// </summary>

        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            Dictionary<string, string> val = new Dictionary<string, string>();
            val.Add("name", this.name);
            return val;
        }

        /// <summary>
        /// Renvoi le nom de la table pour cet object
        /// </summary>

        public override string TableName
        {
            get { return tableName; }
        }

        /// <summary>
        /// Permet de verifier si un status peut etre supprimé,
        /// Par exemple si un status est attribué à un des exemplaires
        /// alors on ne peux pas le supprimé
        /// </summary>

        public override bool CanDelete()
        {
            // A status is deletable only if no copy row refers to it; deleted copies are included
            // in the check because the query does not filter on them.
            bool canDelete = true;
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT status_id FROM `copies`";
            SQLiteDataReader reader = cmd.ExecuteReader();
            // The non short-circuit & still calls Read once more after a match is found, but the
            // loop ends on that pass.
            while (reader.Read() & canDelete)
            {
                // The ids are compared as text, so the value stored in status_id must match the id
                // string exactly.
                if (this.id == reader["status_id"].ToString()) { canDelete = false; }
            }
            reader.Close();
            return canDelete;
        }

        /// <summary>
        /// Permet de comparer deux status
        /// </summary>

        public override bool Equals(Object obj)
        {
            // Si l'objet est nul -> ne peux etre égale
            if (obj == null) { return false; }

            // Si l'objet comparé est celui en cours -> il est forcement 
            // egal à ce même objet
            if (this == obj) { return true; }

            // Est ce que l'objet comparé est un status ?
            if (obj.GetType() != typeof(Status)) { return false; }

            return this.Equals((Status)obj);
        }

        /// <summary>
        /// Permet de comparer deux status
        /// </summary>

        public bool Equals(Status other)
        {
            // Si l'objet est nul -> ne peux etre égale
            if (other == null) { return false; }

            // Si l'objet comparé est celui en cours -> il est forcement 
            // egal à ce même objet
            if (this == other) { return true; }

            // Est ce que l'identifiant est le même ?
            // c'est ce qui permet de dire si les statuss sont égaux
            return this.id == other.id;
        }

        /// <summary>
        /// Obtenir le hashcode de l'obejt
        /// </summary>

        public override int GetHashCode()
        {
            // The hash is taken from the id, as equality is, so a null id throws here.
            return this.id.GetHashCode();
        }

        /// <summary>
        /// Charger les données d'un reader
        /// </summary>

        public static Status LoadFromReader(SQLiteDataReader reader)
        {
            Status status = new Status();

            status.id = reader["id"].ToString();
            status.name = reader["name"].ToString();
            status.wsId = (reader["ws_id"] != null) ? reader["ws_id"].ToString() : null;

            return status;
        }

        /// <summary>
        /// Permet de charger la liste de tous les status
        /// </summary>

        public static List<Status> GetAll()
        {
            List<Status> list = new List<Status>();
            Status status;
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM `statuses`";
            try
            {
                SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    status = Status.LoadFromReader(reader);
                    list.Add(status);
                }
                reader.Close();
            }
            catch (SQLiteException ex)
            {
                MessageBox.Show(ex.Message);
            }
            return list;
        }

        /// <summary>
        /// Permet de recuperer un status en particulier à partir de son ID
        /// </summary>

        public static Status get(string id)
        {
            if (all == null)
            {
                // The list is loaded from the database on first use and then served from memory
                // until reset is called.
                all = GetAll();
            }

            // An unknown id gives null.
            return all.Where(m => m.id == id).ElementAtOrDefault(0);
        }

        /// <summary>
        /// Permet de mettre à jour un status dans la liste des status
        /// </summary>

        public static void replace(string id)
        {
            // This fails if get or GetAll has not filled the cache yet; an id that is not cached
            // is ignored, and is not added.
            Status oldStatus = all.Where(b => b.id == id).ElementAtOrDefault(0);
            if (oldStatus != null)
            {
                // The status is reloaded from the database and replaces the old instance, so
                // anyone still holding the old object keeps its old values.
                Status newStatus = new Status(id);
                all.Remove(oldStatus);
                all.Add(newStatus);
            }
        }

        /// <summary>
        /// Permet de supprimer en mémoire le status 
        /// pour forcer à charger de nouveau dans la méthode get
        /// </summary>

        public static void reset()
        {
            all = null;
        }
    }
}
