/*
 * Pulls a reference's image from the web service into the local SQLite `references` table, and
 * looks up which remote ws_id values already have local rows. SendFileToLocal downloads one item's
 * image bytes and stores them through a parameterized UPDATE keyed on ws_id. ExistsInLocal fills
 * the caller's dictionary with each matching local row's id and parsed update time. Both build
 * their commands from the shared local connection helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SQLite;
using Mediatheque.Entity.ConnectionSQL;
using RestSharp;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using Mediatheque.Tools;

namespace Mediatheque.Tools
{
    partial class SiteSynchronizer
    {
        /// <summary>
        /// Does nothing when ws_id is null or empty, and buffers the whole response body in memory
        /// before the update runs.
        /// </summary>
        protected void SendFileToLocal(dynamic item)
        {
            if (item["ws_id"] != null && item["ws_id"] != "")
            {
                string webserviceURL = "https://media-server.example" + String.Format(getWSPostUrl(), "external/references/" + item["ws_id"] + "/image");

                SQLiteCommand cmdImageUpdate = local.getSqlLiteCmd();

                string wsId = item["ws_id"].ToString();
                cmdImageUpdate.CommandText = "UPDATE `references` SET `image` = @image WHERE `ws_id` = @ws_id;";
                cmdImageUpdate.Parameters.Add(new SQLiteParameter("@ws_id", wsId));

                MemoryStream ms = new MemoryStream();
                try
                {
                    // Any exception from the request or the read is shown to the user, including a
                    // non-success HTTP status, which WebRequest raises as a WebException.
                    WebRequest.Create(webserviceURL).GetResponse().GetResponseStream().CopyTo(ms);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    ms.WriteTo(new MemoryStream());
                    // A failed download leaves the stored image as it is.
                    return;
                }


                // A payload of 4 bytes or fewer sets the image column to NULL.
                if (ms != null && ms.Length > 4)
                {
                    cmdImageUpdate.Parameters.Add(new SQLiteParameter("@image", ms.ToArray()));
                }
                else
                {
                    cmdImageUpdate.Parameters.Add(new SQLiteParameter("@image", null));
                }

                cmdImageUpdate.ExecuteNonQuery();
            }

        }

        /// <summary>
        /// Returns the same dictionary it was given. Entries are overwritten for ws_ids found
        /// locally, and keys without a local row keep their prior value.
        /// </summary>
        protected static Dictionary<string, Dictionary<string, DateTime>> ExistsInLocal(string tableName, DateTime dateUpdate, Dictionary<string, Dictionary<string, DateTime>> idsExists, Dictionary<string, List<string>> notId = null)
        {
            SQLiteCommand cmdSearchWSIDExists = local.getSqlLiteCmd();

            // Single quotes in each key are doubled so they stay inside the quoted SQL literals,
            // so O'Neil becomes 'O''Neil'.
            cmdSearchWSIDExists.CommandText = "SELECT * FROM `" + tableName + "` WHERE `ws_id` IN('" + String.Join("', '", idsExists.Keys.Select(k => k.Replace("'", "''"))) + "')";

            if (notId != null && notId.Count > 0)
            {
                foreach (var key in notId.Keys)
                {
                    // Each notId column adds its own AND ... NOT IN clause, and null values are
                    // compared as empty strings.
                    cmdSearchWSIDExists.CommandText += " AND " + key + " NOT IN ('" + String.Join("','", notId[key].Select(v => (v ?? "").Replace("'", "''"))) + "') ";
                }
            }

            cmdSearchWSIDExists.CommandText += " ORDER BY `date_update`";

            SQLiteDataReader readsWsId = cmdSearchWSIDExists.ExecuteReader();

            while (readsWsId.Read())
            {
                // The inner dictionary is recreated for every row, so a ws_id matching several
                // rows keeps only the last one read, which the ORDER BY makes the row with the
                // greatest date_update.
                idsExists[readsWsId["ws_id"].ToString()] = new Dictionary<string, DateTime>();
                // An empty date_update maps to 0001-01-01 01:01:01, and any other text not in
                // yyyy-MM-dd HH:mm:ss form makes ParseExact throw.
                idsExists[readsWsId["ws_id"].ToString()].Add(readsWsId["id"].ToString(), readsWsId["date_update"].ToString() != null && readsWsId["date_update"].ToString() != "" ? DateTime.ParseExact(readsWsId["date_update"].ToString(), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) : new DateTime(1, 1, 1, 1, 1, 1));
            }

            return idsExists;
        }
    }
}
