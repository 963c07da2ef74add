/*
 * Builds request URLs by appending a query string made from a name-value collection, URL-encoding
 * every key and value.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Web;

namespace Torritix.Core.DawsClient
{
    internal static class HttpHelper
    {
        /// <summary>
        /// A key with several values yields one pair per value, so a=1,2 becomes "?a=1&amp;a=2". An
        /// empty collection yields just "?".
        /// </summary>
        public static string ConvertToQueryString(this NameValueCollection nvc)
        {
            var array = (from key in nvc.AllKeys
                         from value in nvc.GetValues(key)
                         select string.Format("{0}={1}", HttpUtility.UrlEncode(key), HttpUtility.UrlEncode(value))).ToArray();
            return "?" + string.Join("&", array);
        }

        public static string CreateUrl(string baseUrl, NameValueCollection queryStringParameters)
        {
            return baseUrl + queryStringParameters.ConvertToQueryString();
        }
    }
}
