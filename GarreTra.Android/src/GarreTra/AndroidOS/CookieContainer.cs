using System.Linq;
using System.Threading.Tasks;
using Android.Webkit;
using GarreTra.User;
using Java.Util;

[assembly: Xamarin.Forms.Dependency(typeof(GarreTra.AndroidOS.CookieContainer))]

namespace GarreTra.AndroidOS
{
    public class CookieContainer : ICookieContainer
    {
        /// <summary>
        /// GetCookie returns a single string such as "a=1; sid=xyz". With name "sid" the result is
        /// "xyz". The result is null when there is no cookie or no segment is named so.
        /// </summary>
        public Task<string> GetSessionId(string url, string name)
        {
            var id = CookieManager.Instance.GetCookie(url);
            string cookieValue = id?
                .Split(';').FirstOrDefault(x => x.Trim().StartsWith(name + "="))?
                .Split('=')
                .LastOrDefault();

            return Task.FromResult(cookieValue);
        }
    }
}
