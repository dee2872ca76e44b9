using Mediatheque.Entity;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Mediatheque.Entity
{
    /// <summary>
    /// Reference's rating,
    /// </summary>
    public class Rating : Entity
    {

        static Rating()
        {
        }

        protected const string tableName = "`ratings`";

        public int              value       { get; set; }
        public Reference        reference   { get; set; }
        public Beneficiairy     beneficiary { get; set; }

        ///the list containing all the ratings saved in the database
        public static List<Rating> all { get; set; }

        /// <summary>
        /// empty constructor, used when the program creates a new rating and not loads it from database
        /// </summary>
        public Rating() { }

        /// <summary>
        /// Constructor used when a rating is to be loaded from the database
        /// </summary>
        /// <param name="id">id of the rating</param>
        public Rating(string id)
        {
            SQLiteDataReader reader  = Entity.Load(id, tableName, "", "id");
            if (reader.Read())
            {
                Reference reference         = new Reference();
                Beneficiairy beneficiairy   = new Beneficiairy();

                // A "-1" foreign key keeps the blank Reference built above instead of looking one
                // up, so the rating always holds a non-null reference.
                if (reader["reference_id"].ToString() != "-1")
                    reference = Reference.get(reader["reference_id"].ToString());

                if (reader["beneficiary_id"].ToString() != "-1")
                    beneficiairy = Beneficiairy.get(reader["beneficiary_id"].ToString());

                // Fallback timestamp 0001-01-01 01:01:01 when date_update is empty, so a missing
                // date still yields a valid DateTime that sorts before any real one.
                DateTime lastUpdate = new DateTime(1, 1, 1, 1, 1, 1);

                if (!string.IsNullOrEmpty(reader["date_update"].ToString()))
                {
                    // The format must match the one written by getObjectData; a stored value in
                    // any other layout throws FormatException here.
                    lastUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }

                // ws_id is kept as null only when the column value itself is null; a database NULL
                // comes back as DBNull and turns into an empty string.
                init(int.Parse(reader["value"].ToString()), reference, beneficiairy, lastUpdate, reader["id"].ToString(), reader["ws_id"] != null ? reader["ws_id"].ToString() : null);
            }
            // The reader is closed even when no row matched, in which case the rating keeps its
            // default field values.
            reader.Close();
        }

        /// <summary>
        /// Private method used to init a rating
        /// </summary>
        /// <param name="value">rating value</param>
        /// <param name="reference">associated reference</param>
        /// <param name="beneficiary">associated beneficiairy</param>
        /// <param name="lastUpdate">time of last update</param>
        /// <param name="id">id</param>
        /// <param name="wsId">foreign id</param>
        private void init(int value, Reference reference, Beneficiairy beneficiary, DateTime lastUpdate, string id, string wsId)
        {
            this.value          = value;
            this.reference      = reference;
            this.beneficiary    = beneficiary;
            
            this.dateUpdate         = lastUpdate;
            this.id         = id;
            this.wsId       = wsId;
        }

        /// <summary>
        /// Override of the base method
        /// </summary>
        public override string TableName
        {
            get
            {
                return tableName;
            }
        }

        /// <summary>
        /// Override of the base method
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            Dictionary<string, string> data = new Dictionary<string, string> {
                { "id",                 this.Id                 },
                { "value",              this.value.ToString()   },
                { "reference_id",       this.reference.Id       },
                { "beneficiary_id",     this.beneficiary.Id     },
                { "date_update",        this.dateUpdate.ToString("yyyy-MM-dd HH:mm:ss") }
            };

            // The ws fields carry the website ids of the rating and its linked items, so this
            // branch needs reference and beneficiary set; a null one throws here.
            if (withWsFields)
            {
                data.Add("reference_ws_id", this.reference.WsId);
                data.Add("beneficiary_ws_id", this.beneficiary.WsId);

                data.Add("ws_id", WsId);
            }

            return data;
        }

        /// <summary>
        /// Load a rating from a SqLiteQuery response
        /// </summary>
        /// <param name="reader">the SqLite response</param>
        /// <returns>the Rating object</returns>
        public static Rating LoadFromReader(SQLiteDataReader reader)
        {
            Reference reference         = new Reference();
            Beneficiairy beneficiairy   = new Beneficiairy();

            // Same "-1" convention as the loading constructor: an unset link keeps a blank object
            // rather than null.
            if (reader["reference_id"].ToString() != "-1")
                reference = Reference.get(reader["reference_id"].ToString());

            if (reader["beneficiary_id"].ToString() != "-1")
                beneficiairy = Beneficiairy.get(reader["beneficiary_id"].ToString());

            DateTime lastUpdate = new DateTime(1,1,1,1,1,1);

            if (!string.IsNullOrEmpty(reader["date_update"].ToString()))
            {
                lastUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }

            // Builds the object directly instead of through init, so the two loading paths must be
            // kept in step when columns change.
            return new Rating
            {
                value           = int.Parse(reader["value"].ToString()),
                beneficiary     = beneficiairy,
                reference       = reference,
                dateUpdate              = lastUpdate,
                id              = reader["id"].ToString(),
                wsId            = reader["ws_id"]       != null ? reader["ws_id"].ToString()       : null
            };
        }

        /// <summary>
        /// get all ratings from database
        /// </summary>
        /// <returns></returns>
        public static List<Rating> GetAll()
        {
            List<Rating> ratings = new List<Rating>();
            // Any SQLite error is shown to the user and the rows read so far are returned, so
            // callers may get a partial or empty list.
            ratings.Clear();
            SQLiteCommand cmd = dbInstance.getSqlLiteCmd();
            cmd.CommandText = "SELECT * FROM `ratings`";
            try
            {
                SQLiteDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    ratings.Add(LoadFromReader(reader));
                }
                reader.Close();
            }
            catch (SQLiteException ex)
            {
                MessageBox.Show(ex.Message);
            }
            return ratings;
        }

        /// <summary>
        /// get a rating by its id
        /// </summary>
        /// <param name="id">the id</param>
        /// <returns></returns>
        public static Rating get(string id)
        {
            // The cache is filled once on first lookup and never refreshed here, so ratings
            // created later are not found until all is reset.
            if (all == null)
                all = GetAll();
            // Returns null when no rating has this id.
            return all.Where(m => m.id == id).ElementAtOrDefault(0);
        }

        /// <summary>
        /// Override of the base method, verify if the rating can be deleted
        /// </summary>
        public override bool CanDelete()
        {
            // Ratings can never be deleted, matching Delete below, which always throws.
            return false;
        }

        /// <summary>
        /// Save the rating to the local database
        /// </summary>
        /// <param name="tr"></param>
        /// <returns></returns>
        public bool Save(SQLiteTransaction tr = null)
        {
            // Stamps the local modification time before the create check, so the stored
            // date_update is the moment of saving rather than of construction.
            dateUpdate = DateTime.Now;

            // Only a rating whose id is still "-1" is created; any other rating returns false
            // without touching the database, so a saved rating is never updated. The timestamp
            // above is still refreshed either way.
            return this.id == "-1" && Create(tr);
        }

        /// <summary>
        /// disabled
        /// </summary>
        public bool Delete()
        {
            throw new InvalidOperationException("Delete a rating is not possible.");
           
        }
    }
}
