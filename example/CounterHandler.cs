using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using Obnevio.WebAccess.WebStorage;

namespace Example
{
    /// <summary>
    /// Adds 1 to a value in Session and to a persisted object on each request; WebStorageModule
    /// saves the persisted object at the end of the request.
    /// </summary>
    public class CounterHandler : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            int sessionCount = (context.Session["count"] as int? ?? 0) + 1;
            context.Session["count"] = sessionCount;

            IPersistedObject<int> persisted = WebStorageUtil.GetWebStorage(context.Session.SessionID).GetPersistedObject<int>("count");
            persisted.Value += 1;

            context.Response.ContentType = "text/plain";
            context.Response.Write("session: " + sessionCount + "\npersisted: " + persisted.Value + "\n");
        }
    }

    /// <summary>
    /// The host application's part that SerializerType names: this example keeps no repository
    /// connections and has nothing to log out.
    /// </summary>
    public class SessionEvents : IWebStorageSessionEvents
    {
        public byte[] GetSerializedRepositoryConnections(string sessionId) => null;

        public void LogoutSerializedSessions(byte[] serializedSessionObjects) { }

        public void LogoutExpiredSession(string sessionId) { }

        public void SessionEnded(string sessionId) { }

        public List<string> PopAbandonedSessions() => new List<string>();
    }
}
