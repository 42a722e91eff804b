/*
 * Sends analytics events by id, with one optional named parameter or a dictionary of arguments.
 */
using System.Collections.Generic;

namespace GarreTra.User
{
    public interface IAnalyticsService
    {
        void SendEvent(string id, string paramName = null, string value = null);
        void SendEvent(string id, IDictionary<string,string> args);
    }
}
