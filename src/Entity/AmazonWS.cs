/*
 * Builds a signed request URL for the Amazon product web service. The constructor resets the
 * static _parameters dictionary to a fixed set of request fields plus a UTC timestamp in
 * round-trip format. aWSQuery then merges caller parameters into that same dictionary, sorts the
 * keys and joins them as escaped key=value pairs. It signs method, host, uri and that string with
 * HMAC-SHA256 under privateKey, adds the signature back, and ToQueryString renders everything into
 * the final https URL. Because _parameters is static, extra parameters and the signature stay in
 * it until the next constructor call clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;    //ComputeHash
using System.Windows;

namespace Mediatheque.Entity
{
    class AmazonWS
    {

        public static string privateKey = "YOUR_AWS_SECRET_KEY";
        public static string method = "GET";
        public static string host = "webservices.amazon.com";
        public static string uri = "/onca/xml";


        public static Dictionary<string, string> _parameters = new Dictionary<string, string>();

        public AmazonWS()
        {
            _parameters.Clear();
            _parameters.Add("AssociateTag", "YOUR_ASSOCIATE_TAG");
            _parameters.Add("Service", "AWSECommerceService");
            _parameters.Add("AWSAccessKeyId", "YOUR_AWS_ACCESS_KEY_ID");
            _parameters.Add("Timestamp", DateTime.UtcNow.ToString("O"));
            _parameters.Add("ResponseGroup", "Large");
            _parameters.Add("SearchIndex", "All");
            _parameters.Add("IdType", "ISBN");
        }

        public string aWSQuery(Dictionary<string, string> extraparams)
        {
            // A reference to the static dictionary, not a copy, so extra parameters add to or
            // overwrite entries in _parameters itself.
            Dictionary<string, string> parameters = _parameters;

            foreach (KeyValuePair<string, string> pa in extraparams)
            {
                parameters[pa.Key] = pa.Value;
            }

            MessageBox.Show(String.Join(",", parameters.Keys));

            // Sort the request to make the signature
            var paramsKeyList = parameters.Keys.ToList();
            // Keys are ordered with the default string comparer before being joined into the text
            // that is signed.
            paramsKeyList.Sort();// sort the list

            MessageBox.Show(String.Join(",", paramsKeyList));
            List<string> vs = new List<string>();
            foreach (string s in paramsKeyList)
            {
                vs.Add(Uri.EscapeDataString(s) + "=" + Uri.EscapeDataString(parameters[s]));
            }
            string keyValue = String.Join("&", vs);

            // Signature

            string data = method + '\n' + host + '\n' + uri + '\n' + keyValue;
            // The signed text is method, host, uri and the joined parameters separated by
            // newlines; the HMAC key is the UTF-8 bytes of privateKey.
            var encoding = new System.Text.UTF8Encoding();
            var hmacsha256 = new HMACSHA256(encoding.GetBytes(privateKey));

            // Final execution query
            //Signature
            string signature = Uri.EscapeDataString(Convert.ToBase64String(hmacsha256.ComputeHash(encoding.GetBytes(data))));
            // The signature goes into the shared dictionary, so the keys are listed and sorted
            // again to place it among the others.
            parameters["Signature"] = signature;

            paramsKeyList = parameters.Keys.ToList();
            paramsKeyList.Sort();// sort the list

            var queries = new System.Collections.Specialized.NameValueCollection();
            foreach (string s in paramsKeyList)
            {
                queries.Add(s, parameters[s]);
            }

            string result = "https://" + host + uri + "?" + this.ToQueryString(queries);
            MessageBox.Show(result);
            return result;
        }

        // Base64 encoding
        public static string base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Emits each key once for every value it holds as key=value, escaping only the value, and
        /// joins the pairs with &amp;.
        /// </summary>
        string ToQueryString(System.Collections.Specialized.NameValueCollection nvc)
        {
            var array = (from key in nvc.AllKeys
                         from value in nvc.GetValues(key)
                         select string.Format("{0}={1}", key, Uri.EscapeDataString(value)))
                .ToArray();
            return string.Join("&", array);
        }

        private static byte[] hmacSHA256(String data, String key)
        {
            using (HMACSHA256 hmac = new HMACSHA256(System.Text.Encoding.ASCII.GetBytes(key)))
            {
                return hmac.ComputeHash(System.Text.Encoding.ASCII.GetBytes(data));
            }
        }
    }

}
