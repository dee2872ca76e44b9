using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Extensions;
using System.Data.SQLite;
using Mediatheque.Entity;
using System.Data.Common;
using Newtonsoft.Json;

namespace Mediatheque.Tools
{
    partial class SiteSynchronizer
    {
        /// <summary>
        /// Pulls rows changed on the site since the stored last sync date, applies them locally,
        /// pushes local changes, stores returned site ids, then exchanges cover images; runs once
        /// per group in controller.Value.
        /// </summary>
        public void syncData(KeyValuePair<string, List<Dictionary<Type, Dictionary<string, string[]>>>> controller, MySqlTransaction trMySql = null, SQLiteTransaction trSQLite = null)
        {
           
            //récuperation de la date de dernière synchronisation
            var last_update_site = new Entity.Parameter("last_date_update", true);
            // The stored value must be parseable by DateTime.Parse under the current culture;
            // otherwise the whole sync throws before any request is made.
            DateTime last_update = DateTime.Parse(last_update_site.value);

           
            // The date goes into the URL as "yyyy-MM-dd HH:mm:ss", e.g. 2024-03-05 14:07:09, so
            // the site compares it in that format.
            var request = buildRequest(string.Format(getWSUrl(), controller.Key, last_update.ToString("yyyy-MM-dd HH:mm:ss")), Method.GET);
                        
            var response = client.Execute(request);
            //si on y a pas d'erreur de connexion au site
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                dynamic importedData = SimpleJson.DeserializeObject(response.Content);

                foreach (Dictionary<Type, Dictionary<string, string[]>> dbToListTable in controller.Value)
                {
                    // Each group sends only its own rows and images.
                    Dictionary<string, List<dynamic>> datas = new Dictionary<string, List<dynamic>>();

                    Dictionary<dynamic, byte[]> files = new Dictionary<dynamic, byte[]>();

                    foreach(KeyValuePair<Type, Dictionary<string, string[]>> entityAndTables in dbToListTable)
                    {
                        try
                        {
                            Type entity = entityAndTables.Key;
                           
                            MethodInfo getObjectDataMethod = entity.GetMethod("getObjectData");                           
                            
                            
                            foreach (KeyValuePair<string, string[]> tableAndSyncFields in entityAndTables.Value)
                            {
                                string tableName = tableAndSyncFields.Key;
                                // Some local table names differ from the web service names;
                                // unmapped tables keep their local name.
                                string tableNameWS = (sqliteTablesToWs.ContainsKey(tableName) ? sqliteTablesToWs[tableName] : tableName);
                                var importedTable = importedData[tableNameWS];
                                // on check qu'on a des changements venant du site
                                if (importedTable != null)
                                {
                                    Dictionary<string, Dictionary<string, DateTime>> importedIds = new Dictionary<string, Dictionary<string, DateTime>>();
                                    dynamic importedRows = JsonConvert.DeserializeObject(importedTable.ToString());
                                    foreach (var importedRow in importedRows)
                                    {
                                        Guid id = importedRow.id;
                                        // Site dates arrive as "dd/MM/yyyy HH:mm:ss" in the
                                        // invariant culture, e.g. "05/03/2024 14:07:09"; any other
                                        // format throws and the table is skipped. A duplicate id
                                        // in the payload also throws here.
                                        importedIds.Add(id.ToString(), new Dictionary<string, DateTime>() { { "", DateTime.ParseExact(importedRow["date_update"].ToString(), "dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) } });
                                    }
                                    if (importedIds.Count > 0)
                                    {
                                        // For each site id, this gives the local keys to write
                                        // with their final modification date; every imported id
                                        // must be present in the result, or the lookup below
                                        // throws.
                                        Dictionary<string, Dictionary<string, DateTime>> datesModifFinales = ExistsInLocal(tableName, last_update, importedIds);

                                        //On parcours ce que nous disent le site
                                        foreach (var export in importedRows)
                                        {                                                
                                            //On check si il y a des champs consernés par la syncho pour cette table
                                            foreach (KeyValuePair<string, DateTime> champ in datesModifFinales[export["id"].ToString()])
                                            {
                                                // The dictionary key is written into external_id
                                                // before each local write, so one site row may be
                                                // applied several times under different keys.
                                                export["external_id"] = champ.Key;
                                                SendToLocal(export, tableAndSyncFields.Value, tableName, champ.Value);
                                            }                                                
                                        }
                                    }                                        

                                    // Local rows to send are those modified since the last sync or
                                    // never sent (no ws_id), minus the rows just received from the
                                    // site (the keys of importedIds are site ids, held locally in ws_id), so
                                    // a row is not sent straight back.
                                    var reader = Mediatheque.Entity.Entity.GetAllSyncro(tableName, "(`date_update` >= '" + last_update.ToString("yyyy-MM-dd HH:mm:ss") + "' OR `ws_id` IS NULL) "
                                        + (importedIds.Keys.Count > 0 ? " AND IFNULL(`ws_id`, '') NOT IN('" + string.Join("', '", importedIds.Keys) + "')" : "")
                                        );

                                    var constructor = entity.GetConstructor(new Type[] { typeof(string) });
                                    
                                    List<dynamic> exports = new List<dynamic>();

                                    while (reader.Read())
                                    {
                                        // Entities must have a constructor taking the id as a
                                        // string and a public getObjectData(bool) method;
                                        // otherwise this throws and the table is skipped.
                                        dynamic export = constructor.Invoke(new object[] { reader["id"] });
                                        exports.Add(getObjectDataMethod.Invoke(export, new object[] { true }));

                                        if (entity == typeof(Reference))
                                        {
                                            MethodInfo imageBytesMethod = entity.GetMethod("GetImageBytes");
                                            byte[] imageBytes = imageBytesMethod.Invoke(export, new object[] { });
                                            if (imageBytes != null)
                                            {
                                                // Only Reference rows carry a cover image; rows
                                                // without one are not uploaded.
                                                files.Add(export, imageBytes);
                                            }
                                        }

                                    }
                                    reader.Close();
                                    // A table name may appear only once across a group, since Add
                                    // throws on a duplicate key.
                                    datas.Add(tableNameWS, exports);
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            // A failing entity is only reported; the other entities are still
                            // collected and sent.
                            MessageBox.Show(ex.Message);
                        }
                    }
                    
                    // Sent once per group after all its entities.
                    var resp = SendToMultiSite(controller.Key, datas);
                    // A failed send stops the pass, so the caller keeps its last sync date and the
                    // rows are sent again next time.
                    if (resp == null)
                    {
                        throw new Exception("L'envoi des données au site a échoué.");
                    }

                    //on check si l'envoi s'est bien passé
                    if (resp.Content != "[]")
                    {
                        //On met à jour les id provenant du site
                        JObject json = JObject.Parse(resp.Content);
                        foreach (KeyValuePair<Type, Dictionary<string, string[]>> entityAndTables in dbToListTable)
                        {
                            foreach (KeyValuePair<string, string[]> tableAndSyncFields in entityAndTables.Value)
                            {
                                string tableName = tableAndSyncFields.Key;
                                string tableNameWS = (sqliteTablesToWs.ContainsKey(tableName) ? sqliteTablesToWs[tableName] : tableName);
                                if (json[tableNameWS] != null)
                                {
                                    foreach (var champ in json[tableNameWS])
                                    {
                                        // The minimal date with no sync fields makes the site's
                                        // response record only its new ids locally.
                                        SendToLocal(champ, new string[] { }, tableAndSyncFields.Key, DateTime.MinValue);

                                        foreach (KeyValuePair<dynamic, byte[]> file in files)
                                        {
                                            if (file.Key.Id == champ["external_id"].ToString())
                                            {
                                                // Sets the site id on the pending image entity so
                                                // the upload below is attached to the site row.
                                                file.Key.WsId = champ["id"].ToString();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Images are uploaded only after the ids have been set.
                    if (files.Count > 0)
                    {
                        SendFilesToMultiSite(controller.Key, files);
                    }
                    //Télécharge les images contenu dans le dossier references pour les mettre dans notre table en local
                    if (datas.ContainsKey("references"))
                    {
                        foreach (var export in datas["references"])
                        {
                            // Downloads each exported reference's image into the local table.
                            SendFileToLocal(export);
                        }
                    }                    
                }
            }
            else
            {
                // A site that can't be reached stops the pass, so the caller keeps its last sync
                // date and asks again for the same changes next time.
                throw new Exception("Le site ne répond pas (" + response.StatusCode + ").");
            }
        }
    }
}
