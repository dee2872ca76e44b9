/*
 * Posts records as JSON, and images as file uploads, to a remote web service, one controller path
 * per call. Every request path carries the environment id from the static session, so the session
 * must be set before any request is built. Failures are shown in a message box, not rethrown. The
 * JSON sender returns the response only on HTTP 200 and returns null otherwise.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using Mediatheque.Entity;
using Mediatheque.Entity.ConnectionSQL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
using RestSharp;

namespace Mediatheque.Tools
{
    /// <summary>
    /// Handle the data synchronization
    /// </summary>
    partial class SiteSynchronizer
    {
        protected static ConnectionSQLite local;
        protected static CurrentSession session;
        RestClient client;

        public static Dictionary<string, string> tablesName;

        public static Dictionary<string, string> sqliteTablesToWs;

        public static Dictionary<string, List<Dictionary<Type, Dictionary<string, string[]>>>> wsControllers;
        public SiteSynchronizer()
        {
            // Each instance has one client with a fixed base address, and the relative paths built
            // below are appended to it.
            this.client = new RestClient("https://sync-site.example");
        }
        public string getWSUrl()
        {
            // The result still holds {0} for the controller and {1} for the update date, to be
            // filled by string.Format. A null session or environment throws here.
            return "/app/{0}?environment_id=" + SiteSynchronizer.session.wsEnvironment.value + "&date_update={1}";
        }
        public string getWSPostUrl()
        {
            // Like getWSUrl but without the date filter, so only {0}, the controller, remains.
            return "/app/{0}?environment_id=" + SiteSynchronizer.session.wsEnvironment.value;
        }

        private static RestRequest buildRequest(string url, Method method)
        {

            return new RestRequest(url, method)
            {
                RequestFormat = RestSharp.DataFormat.Json
            }; 
        }

        /// <summary>
        /// Any status other than 200, including other 2xx codes, returns null just as an exception
        /// does.
        /// </summary>
        protected IRestResponse SendToMultiSite(string controller, Dictionary<string, List<dynamic>> data)
        {
            try
            {
                
                string json = JsonConvert.SerializeObject(data);
                
                var request = buildRequest(string.Format(getWSPostUrl(), controller), Method.POST);
                request.AddParameter("application/json", json, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return response;
                    
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
            return null;
        }
        protected  void SendFilesToMultiSite(string controller, Dictionary<dynamic, byte[]> files = null)
        {
            try
            {
                var request = buildRequest(string.Format(getWSPostUrl(), controller + "/files"), Method.POST);

                // A null argument counts as empty. Keys are dynamic, so WsId is resolved at run
                // time, and a key without it throws into the message box. For example, WsId 12
                // gives field "image_12" and file "image_12.jpg".
                foreach (var item in files ?? new Dictionary<dynamic, byte[]>())
                {
                    request.AddFile("image_" + item.Key.WsId, item.Value, "image_" + item.Key.WsId + ".jpg", "image/jpg");
                }
                
                // With no files, no request is sent. A refused upload or a network failure is
                // shown like an exception.
                if (request.Files.Count > 0)
                {
                    IRestResponse response = client.Execute(request);
                    if (!response.IsSuccessful)
                    {
                        throw new Exception(response.ErrorMessage ?? "L'envoi des images a échoué (" + (int)response.StatusCode + " " + response.StatusDescription + ").");
                    }
                }
               
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }
    }
}
