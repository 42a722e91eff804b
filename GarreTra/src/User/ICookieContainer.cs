/*
 * Asynchronously reads a session id from the cookie with the given URL and name.
 */
using System.Threading.Tasks;

namespace GarreTra.User
{
    public interface ICookieContainer
    {
        Task<string> GetSessionId(string url, string name);
    }
}
