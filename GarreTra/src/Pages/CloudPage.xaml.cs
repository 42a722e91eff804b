/*
 * Declares plain data holders: a generic envelope with a numeric code, status text and item list,
 * and an item with an id, title and link.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GarreTra.Pages
{
    public class ApiResponse<T>
    {
        public int code { get; set; }
        public string status { get; set; }
        /// <summary>
        /// Defaults to null, not an empty list, until something assigns it.
        /// </summary>
        public List<T> list { get; set; }
    }

    public class ScriptInfo
    {
        public int _id { get; set; }
        public string title { get; set; }
        public string link { get; set; }
    }
}
