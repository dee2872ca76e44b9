using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Mediatheque.Entity;
using System.Data.SQLite;

namespace Mediatheque.Tools
{
    partial class SiteSynchronizer
    {
        // Gère le retour d'un objet vers la base SQLite locale

        /// <summary>
        /// "_id" columns stored as received rather than resolved by ws_id. statuses, duration_types
        /// and tags are seeded alike on every post and never synchronised, so their links keep
        /// their row id.
        /// </summary>
        private static readonly string[] idsKeptAsReceived = { "jallevia_id", "wallet_id", "status_id", "duration_type_id", "penalty_duration_type_id", "tag_id" };

        /// <summary>
        /// Créer ou met à jour l'objet en local SQLite.
        /// </summary>
        protected static void SendToLocal(dynamic item, string[] columnsLocal, string tableName, DateTime localDateUpdate)
        {
            // Prépare la connexion à la base de donnée locale SQLite.
            SQLiteCommand command = local.getSqlLiteCmd();

            // On vérifie si c'est un objet déjà créé avec un upadate ou un nouveau objet à insérer.
            if (item["external_id"] != null && item["external_id"] != "")
            {
                // On ne met à jour que si la version distante est plus récente.
                if (DateTime.ParseExact(item["date_update"].ToString(), "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture) > localDateUpdate)
                {
                    // Préparation de commande, Update la table où l'on est avec les valeurs columnsLocal en fonction de leur préfixe.
                    command.CommandText = "UPDATE `" + tableName + "` SET {0} WHERE {1}";

                    // On prépare la première requête où l'on va stocker les valeurs.
                    string set = "";
                    // Each parameter is named after its column, so every name in columnsLocal must
                    // be a key of item and must not be id, ws_id or date_update.
                    foreach (string column in columnsLocal)
                    {
                        // On prépare la suite de la commande.
                        set += "`" + column + "` = @" + column + ",";

                        // On prépare le controle de type pour les colonnes.
                        if (column.Contains("_date") || column == "updated_at" || column == "created_at" || column == "dateTime" || column == "date")
                        {
                            // The "_date" columns keep only the date part, as the entities save them.
                            // For example, "12/03/2020 14:05:00" becomes "2020-03-12". Other date
                            // columns keep the time.
                            if (column.Contains("_date"))
                            {
                                // Stores the date part only, in "yyyy-MM-dd" form.
                                command.Parameters.Add(new SQLiteParameter("@" + column, DateTime.Parse(item[column].ToString()).ToString("yyyy-MM-dd")));
                            }
                            else
                                command.Parameters.Add(new SQLiteParameter("@" + column, DateTime.Parse(item[column].ToString()).ToString("yyyy-MM-dd HH:mm:ss")));
                        }
                        else if (column.Contains("enable") || column == "delete" || column == "is_active" || column == "registered")
                        {
                            // Only the strings "true" and "True" map to "1". Anything else,
                            // including null, is stored as "0".
                            command.Parameters.Add(new SQLiteParameter("@" + column, (item[column] == "true" || item[column] == "True" ? "1" : "0")));
                        }
                        else if (column == "updated_by" || column == "created_by")
                        {
                            // Starts as null, so the column is stored as NULL unless a matching
                            // local row is found.
                            string id = null;

                            // A null or empty creator or updater leaves the column NULL without a
                            // lookup.
                            if (item[column] != null && !string.IsNullOrEmpty(item[column].ToString()))
                            {
                                // Authors of changes are resolved against the beneficiairies table
                                // by ws_id, not by the "+s" naming rule used for other "_id"
                                // columns.
                                SQLiteDataReader reader = Entity.Entity.GetAllSyncro("beneficiairies", "`ws_id` = '" + item[column].ToString().Replace("'", "''") + "'");
                                while (reader.Read())
                                {
                                    id = reader["id"].ToString();
                                }
                            }

                            command.Parameters.Add(new SQLiteParameter("@" + column, id));
                        }
                        else if (column.Contains("_id") && !idsKeptAsReceived.Contains(column))
                        {
                            // Derives the referenced table from the column name. For example,
                            // "author_id" becomes "author", then "authors" unless tablesName maps
                            // "author" to an irregular plural.
                            string table = column.Replace("_id", "");
                            // A "group_id" column refers to the table's own singular name minus
                            // its last character. In table "books" it resolves to "book", then to
                            // its mapped or "+s" table.
                            if (table == "group")
                                table = tableName.Remove(tableName.Length - 1);
                            // out_id names a loaning or a reservation, as operation_type says,
                            // and entity_group_id the group of loanings or sales, as entity says.
                            if (table == "out")
                                table = item["operation_type"].ToString();
                            if (table == "entity_group")
                                table = item["entity"].ToString();

                            // The tablesName lookup takes priority over the default plural built
                            // by adding "s".
                            string referencedTable = (tablesName.ContainsKey(table) ? tablesName[table] : table + "s");

                            // On récupère l'id local
                            SQLiteDataReader reader = Entity.Entity.GetAllSyncro(referencedTable, "`ws_id` = '" + item[column].ToString().Replace("'", "''") + "'");
                            // When no local row has that ws_id, id stays null and the column is
                            // stored as NULL. When several rows match, the last one read wins.
                            string id = null;
                            // The same lookup rule applies as above: with no match the id stays
                            // null, and with several matches the last one read is kept.
                            while (reader.Read())
                            {
                                id = reader["id"].ToString();
                            }

                            command.Parameters.Add(new SQLiteParameter("@" + column, id));
                        }
                        else
                            command.Parameters.Add(new SQLiteParameter("@" + column, item[column]));
                    }
                    // date_update and ws_id are always set after the listed columns. Because of
                    // this, columnsLocal may be empty and the UPDATE is still valid.
                    set += "`date_update` = @date_update,";
                    // The stored date_update is rewritten in SQLite's sortable "yyyy-MM-dd
                    // HH:mm:ss" form. This value is what is passed back as localDateUpdate for the
                    // "remote is newer" check.
                    command.Parameters.Add(new SQLiteParameter("@date_update", DateTime.Parse(item["date_update"].ToString()).ToString("yyyy-MM-dd HH:mm:ss")));
                    set += "`ws_id` = @ws_id";
                    command.Parameters.Add(new SQLiteParameter("@ws_id", item["id"]));

                    string where = "`id` = @id";
                    // external_id holds the local row id that the site sent back. The remote "id"
                    // is written to ws_id, so the two ids are never interchanged.
                    command.Parameters.Add(new SQLiteParameter("@id", item["external_id"] ));

                    // {0} receives the SET list and {1} the WHERE clause. The SET list has no
                    // trailing comma because ws_id is always appended last without one.
                    command.CommandText = string.Format(command.CommandText, set, where);

                    // On ajout les valeurs en tant que paramètres sinon l'on vas avoir des soucis avec certaines valeurs comme les dates.

                    command.ExecuteNonQuery();
                }
            }
            else
            {
                // On ajoute l'objet avec l'id ws
                command.CommandText = "INSERT INTO `" + tableName + "` (" + (columnsLocal.Count() > 0 ? "`" + string.Join("`,`", columnsLocal) + "`, " : "") + "`id`, `ws_id`, `date_update`) VALUES (";

                // On prépare la première requête où l'on va stocker les valeurs.
                foreach (string column in columnsLocal)
                {
                    // On prépare la suite de la commande.
                    command.CommandText += "@" + column + ",";

                    // On prépare le contrôle de type pour les colonnes.
                    if (column.Contains("_date") || column == "updated_at" || column == "created_at" || column == "dateTime" || column == "date")
                    {
                        // The "_date" columns keep only the date part, matching the UPDATE branch.
                        if (column.Contains("_date"))
                        {
                            command.Parameters.Add(new SQLiteParameter("@" + column, DateTime.Parse(item[column].ToString()).ToString("yyyy-MM-dd")));
                        }
                        else
                            command.Parameters.Add(new SQLiteParameter("@" + column, DateTime.Parse(item[column].ToString()).ToString("yyyy-MM-dd HH:mm:ss")));

                    }
                    else if (column.Contains("enable") || column == "delete" || column == "is_active" || column == "registered")
                    {
                        // Only "true" and "True" map to "1". Anything else becomes "0".
                        command.Parameters.Add(new SQLiteParameter("@" + column, (item[column] == "true" || item[column] == "True" ? "1" : "0")));
                    }
                    else if (column == "updated_by" || column == "created_by")
                    {
                        string id = null;

                        if (item[column] != null && !string.IsNullOrEmpty(item[column].ToString()))
                        {
                            // Creators and updaters are resolved in beneficiairies by ws_id.
                            SQLiteDataReader reader = Entity.Entity.GetAllSyncro("beneficiairies", "`ws_id` = '" + item[column].ToString().Replace("'", "''") + "'");
                            while (reader.Read())
                            {
                                id = reader["id"].ToString();
                            }
                        }

                        command.Parameters.Add(new SQLiteParameter("@" + column, id));
                    }
                    else if (column.Contains("_id") && !idsKeptAsReceived.Contains(column))
                    {
                        // The table name comes from the column name, with the same rules as the
                        // UPDATE branch, including the special cases for group_id, out_id and
                        // entity_group_id.
                        string table = column.Replace("_id", "");
                        if (table == "group")
                            table = tableName.Remove(tableName.Length - 1);
                        if (table == "out")
                            table = item["operation_type"].ToString();
                        if (table == "entity_group")
                            table = item["entity"].ToString();

                        string referencedTable = (tablesName.ContainsKey(table) ? tablesName[table] : table + "s");

                        // On récupère l'id local
                        SQLiteDataReader reader = Entity.Entity.GetAllSyncro(referencedTable, "`ws_id` = '" + item[column].ToString().Replace("'", "''") + "'");
                        // With no match the column stays NULL. With several matches the last row
                        // read wins.
                        string id = null;
                        while (reader.Read())
                        {
                            id = reader["id"].ToString();
                        }

                        command.Parameters.Add(new SQLiteParameter("@" + column, id));
                    }

                    else
                        command.Parameters.Add(new SQLiteParameter("@" + column, item[column]));

                }

                // The fixed columns id, ws_id and date_update follow the listed columns in this
                // order, matching the INSERT column list.
                command.CommandText += "@id,";
                command.CommandText += "@ws_id,";
                command.CommandText += "@date_update,";

                // The local primary key is a new GUID string, and the remote "id" goes into ws_id.
                // Later syncs find this row through ws_id.
                command.Parameters.Add(new SQLiteParameter("@id", Guid.NewGuid().ToString()));
                command.Parameters.Add(new SQLiteParameter("@ws_id", item["id"] ));
                command.Parameters.Add(new SQLiteParameter("@date_update", DateTime.Parse(item["date_update"].ToString()).ToString("yyyy-MM-dd HH:mm:ss")));
                // Drops the trailing comma left after "@date_update," so the VALUES list closes
                // cleanly. For example, "...@ws_id,@date_update," becomes "...@ws_id,@date_update"
                // before ");" is added.
                command.CommandText = command.CommandText.Substring(0, command.CommandText.Length - 1);
                command.CommandText += ");";

                // On ajout les valeurs en tant que paramètres sinon l'on vas avoir des soucis avec certaines valeurs comme les dates.

                command.ExecuteNonQuery();
            }
                
        }
    }
}
