/*
 * Loads one price row for a reference from a local SQLite table by its id and turns it back into a
 * flat string dictionary. The constructor reads the row, normalizes the date, amount and flag, and
 * hands them to init, which assigns both inherited and own fields. getObjectData then reads those
 * same fields and can add the web-service ids of related entities.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Globalization;

namespace Mediatheque.Entity
{
    public class ReferencePrice : Entity
    {
        protected const string tableName = "`references_prices`";
        public Reference reference { get; set; }
        public String durationType { get; set; }
        public Double amount { get; set; }
        public Beneficiairy createdBy { get; set; }
        public Beneficiairy updatedBy { get; set; }
        public int delete { get; set; }
        public ReferencePrice(string id)
        {
            // Only the first matching row is read; if none matches, every property keeps its
            // default value and the reader is still closed below.
            SQLiteDataReader rs = Entity.Load(id, tableName, "", "id");
            if (rs.Read())
            {
                // This fixed value is kept when date_update is empty; a non-empty value must match
                // the pattern exactly or ParseExact throws.
                DateTime dt = new DateTime(1, 1, 1, 1, 1, 1);
                if (rs["date_update"].ToString() != null && rs["date_update"].ToString() != "")
                {
                    dt = DateTime.ParseExact(rs["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture); ;
                }
                Double amount;
                // Unparsable amounts become zero instead of failing, whereas delete below uses
                // int.Parse and throws on non-integer text.
                if(!Double.TryParse(rs["amount"].ToString(), out amount))
                {
                    amount = 0;
                }
                init(rs["duration_type"].ToString(), amount, new Reference(rs["reference_id"].ToString()), dt
                    , int.Parse(rs["delete"].ToString()),rs["id"].ToString(), rs["ws_id"] != null ? rs["ws_id"].ToString() : null);
            }
            rs.Close();
        }

        private void init(string durationType, Double amount, Reference reference, DateTime lastUpdate, int delete, string id = "-1", string wsId = null)
        {      
            this.delete = delete;
            this.dateUpdate = lastUpdate;
            this.amount = amount;           
            this.reference = reference;
            this.durationType = durationType;           
            this.wsId = wsId;
            this.id = id;
        }
        public override Dictionary<string, string> getObjectData(bool withWsFields = false)
        {
            Dictionary<string, string> data = new Dictionary<string, string> { 
                { "id", Id }, 
                { "duration_type", durationType },
                { "amount", amount.ToString(CultureInfo.CreateSpecificCulture("en-GB")) },
                { "reference_id", reference != null ? reference.Id : null },
                { "delete", delete.ToString() },
                { "date_update", dateUpdateView },
                { "created_at", createdAtView },
                { "updated_at", updatedAtView }
            };
            // Null related entities still add their keys, with null values.
            if (withWsFields)
            {
                data.Add("ws_id", WsId);
                data.Add("reference_ws_id", reference != null ?  reference.WsId : null);
                data.Add("created_by_ws_id", createdBy != null ? createdBy.WsId : null);
                data.Add("updated_by_ws_id", updatedBy != null ? updatedBy.WsId : null);
            }
            return data;
        }
    }

}
