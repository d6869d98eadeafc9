using System;

namespace Web.Util
{
    /// <summary>
    /// A message handed to a long-polling client. Serializable so the SQL backend can store it
    /// with BinaryFormatter; it also round-trips through JavaScriptSerializer.
    /// </summary>
    [Serializable]
    public class LongPollMessage
    {
    }
}
