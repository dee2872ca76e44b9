/*
 * Maps rows of the `operations` table, each tying a loaning or a reservation to a duration and an
 * amount. Both the id constructor and LoadFromReader pick the linked object by operation_type and
 * fetch it with Loaning.get or Reservation.get using out_id, then fill the remaining columns.
 * getObjectData writes the link back as out_id, and also as out_ws_id when web service fields are
 * requested. GetAll adds a `delete` = 0 filter before calling GetAllSyncro, and LogicalDelete sets
 * that flag, so logically deleted operations drop out of GetAll but not GetAllSyncro.
 * CreateFromExistingReservationItem turns the object into a loaning operation and saves it.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Windows;

namespace Mediatheque.Entity
{
    public class Operation : Entity
    {
        protected const string tableName = "`operations`";

        /// <summary>
        /// Stored in operation_type; the readers switch on these exact strings, so any other value
        /// leaves the linked operation null.
        /// </summary>
        public const string reservationOperationType = "reservation";
        public const string loaningOperationType = "loaning";

        /// <summary>
        /// Values for durationType, written to duration_type as plain text.
        /// </summary>
        public const string dayDurationType = "day";
        public const string weekDurationType = "week";
        public const string weekendDurationType = "weekend";

        public Entity operation { get; set; }    // Peut-être un prêt ou une réservation
        public string operationType { get; set; }   // type d'opération : prêt ou réservation
        public string durationType { get; set; }
        public int durationNumber { get; set; }   // en j, sem ou week-end
        public double durationAmount { get; set; }   // Montant de la location de la ressource
        public bool delete { get; set; }


        public Operation()
            : base()
        {
        }

        /// <summary>
        /// Chargement depuis la base de données d'une opération à partir de son ID
        /// </summary>
        /// <param name="id">ID de l'opération</param>
        public Operation(string id)
            : base()
        {
            // The locals start at null and a fixed DateTime, so a missing link or an empty date
            // still gives init a value to store.
            SQLiteDataReader reader = Load(id, tableName);
            Entity operation = null;
            DateTime dateUpdate = new DateTime(1, 1, 1, 1, 1, 1);
            if (reader.Read())
            {
                // The link is resolved only when out_id is non-empty and the type matches one of
                // the two constants; otherwise operation stays null.
                if (reader["out_id"].ToString() != null && reader["out_id"].ToString() != "")
                {
                    switch (reader["operation_type"].ToString())
                    {
                        case loaningOperationType:
                            operation = Loaning.get(reader["out_id"].ToString());
                            break;
                        case reservationOperationType:
                            operation = Reservation.get(reader["out_id"].ToString());
                            break;
                    }
                }
                if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
                {
                    dateUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                // The id is taken from the row here. duration_number must parse as an int and
                // duration_amount as a double under the current culture, or Parse throws.
                init(
                    operation,
                    reader["operation_type"].ToString(),
                    reader["duration_type"].ToString(),
                    int.Parse(reader["duration_number"].ToString()),
                    double.Parse(reader["duration_amount"].ToString()),
                    reader["delete"].ToString() == "1",
                    dateUpdate,    // Date de mise à jour de ce record
                    reader["id"].ToString(),
                    reader["ws_id"] != null ? reader["ws_id"].ToString() : null
                );
            }
            reader.Close();
        }



        /// <summary>
        /// Initialisation par valeurs
        /// </summary>
        /// <param name="operation">Prêt ou réservation concerné</param>
        /// <param name="lastUpdate">Date de mise à jour du record concernant l'opération</param>
        /// <param name="id">ID de l'élément</param>
        private void init(Entity operation, string operationType, string durationType, int durationNumber, double durationAmount, bool delete, DateTime lastUpdate, string id = "-1", string wsId = null)
        {
            // Sets every field in one call; id defaults to "-1", the value LogicalDelete treats as
            // an operation with no stored row.
            this.operation = operation;
            this.operationType = operationType;
            this.durationType = durationType;
            this.durationNumber = durationNumber;
            this.durationAmount = durationAmount;
            this.delete = delete;
            this.dateUpdate = lastUpdate;
            this.id = id;
            this.wsId = wsId;
        }

        /// <summary>
        /// Reads operation.Id with no null check, so operation must be set. durationAmount is
        /// written with the current culture, the same culture double.Parse uses when reading it
        /// back.
        /// </summary>
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            Dictionary<string, string> rdata = new Dictionary<string, string> {
                {"id", Id },
                { "out_id", operation.Id},
                { "operation_type", operationType.ToString() },
                { "duration_type", durationType.ToString() },
                { "duration_number", durationNumber.ToString() },
                { "duration_amount", durationAmount.ToString() },
                { "delete", delete ? "1" : "0" },
                { "date_update", dateUpdateView }
            };
            if (withWsFields)
            {
                // out_ws_id carries the linked object's WsId next to the operation's own ws_id.
                rdata.Add("ws_id", wsId);
                rdata.Add("out_ws_id", operation.WsId);
            }
            return rdata;
        }


        /// <summary>
        /// Unlike the id constructor, this does not check out_id for emptiness and passes it as-is
        /// to Loaning.get or Reservation.get.
        /// </summary>
        public static Operation LoadFromReader(SQLiteDataReader reader)
        {
            Entity operation = null;
            DateTime dateUpdate = new DateTime(1, 1, 1, 1, 1, 1);
            switch (reader["operation_type"].ToString())
            {
                case loaningOperationType:
                    operation = Loaning.get(reader["out_id"].ToString());
                    break;
                case reservationOperationType:
                    operation = Reservation.get(reader["out_id"].ToString());
                    break;
            }
            if (reader["date_update"].ToString() != null && reader["date_update"].ToString() != "")
            {
                dateUpdate = DateTime.ParseExact(reader["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            return new Operation
            {
                operation = operation,
                operationType = reader["operation_type"].ToString(),
                durationType = reader["duration_type"].ToString(),
                durationNumber = int.Parse(reader["duration_number"].ToString()),
                durationAmount = double.Parse(reader["duration_amount"].ToString()),
                delete = reader["delete"].ToString() == "1",
                dateUpdate = dateUpdate,
                id = reader["id"].ToString(),
                wsId = reader["ws_id"] != null ? reader["ws_id"].ToString() : null,
            };
        }

        public override string TableName
        {
            get { return tableName; }
        }

        /// <summary>
        /// Appends the soft-delete filter: "`out_id` = '5'" becomes "`out_id` = '5' AND `delete` =
        /// 0 ", and an empty condition becomes just " `delete` = 0 ".
        /// </summary>
        public static List<Operation> GetAll(string condition = "")
        {
            if (condition != "")
            {
                condition += " AND `delete` = 0 ";
            }
            else
            {
                condition += " `delete` = 0 ";
            }
            return GetAllSyncro(condition);
        }

        public static List<Operation> GetAllSyncro(string condition = "")
        {
            List<Operation> rlist = new List<Operation>();
            rlist.Clear();

            Operation operation;
            SQLiteCommand SQLCmd = dbInstance.getSqlLiteCmd();

            // The condition goes in raw after WHERE; a SQLite error is shown in a message box and
            // the rows read so far are returned.
            SQLCmd.CommandText = "SELECT * FROM `operations`";
            if (condition != "")
            {
                SQLCmd.CommandText += " WHERE " + condition;
            }
            SQLCmd.ExecuteNonQuery();
            try
            {
                SQLiteDataReader sqlite_datareader = SQLCmd.ExecuteReader();
                while (sqlite_datareader.Read())
                {
                    operation = LoadFromReader(sqlite_datareader);
                    rlist.Add(operation);
                }
                sqlite_datareader.Close();
            }
            catch (SQLiteException ex)
            {
                MessageBox.Show(ex.Message);
            }
            return rlist;
        }



        /// <summary>
        /// Rendre inutilisable un élément en metatageant la suppression
        /// Meta data de suppression :
        ///     - `delete` = 1
        ///     - `deleted_by` = ID utilisateur connecté
        ///     - `date_update` = datetime now()
        /// </summary>
        /// <returns>Retourne "true" dans le cas d'une réussite de la suppression</returns>
        public bool LogicalDelete()
        {
            // An id of "-1" marks an operation that was never stored, so there is no row to update
            // and false is returned.
            if (id != "-1")
            {
                SQLiteCommand SQLCmd = dbInstance.getSqlLiteCmd();
                // Sets the `delete` flag that GetAll filters on, with deleted_by and date_update.
                SQLCmd.CommandText = "UPDATE " + TableName + " SET `delete` = 1, `deleted_by` = @deletedBy, `date_update` = '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' ";
                SQLCmd.CommandText += " WHERE id = @id";
                // deleted_by comes from the connected user's beneficiary, so a session with a
                // logged-in user is required here.
                SQLCmd.Parameters.Add(new SQLiteParameter("@deletedBy", CurrentSession.getInstance().userConnected.beneficiary.Id));
                SQLCmd.Parameters.Add(new SQLiteParameter("@id", id));
                // True only when exactly one row changed; an id matching no row gives false.
                return (SQLCmd.ExecuteNonQuery() == 1);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps the current duration fields, points operation at the given loaning, sets the type
        /// to loaning and resets the id to "-1" before calling the inherited Save, which leaves
        /// dateUpdate as it is.
        /// </summary>
        public void CreateFromExistingReservationItem(Loaning loaning)
        {
            Id = "-1";
            operation = loaning;
            operationType = loaningOperationType;
            Save();
        }
    }
}
