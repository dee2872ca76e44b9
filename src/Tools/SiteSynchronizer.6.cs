using System.Windows;
using Mediatheque.Entity;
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
    }
}
