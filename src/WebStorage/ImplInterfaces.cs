/*
 * Declares the session-expiry manager contract that WebStorageUtil forwards its expiry calls to,
 * plus a named storage cell holding one typed value.
 */
namespace Obnevio.WebAccess.WebStorage
{
    interface IStorageSessionManager
    {
        void ExpireSessions();
        void CleanupExpiredSessions();
        void ExpireSession(string sessionId);
        void UnExpireSession(string sessionId);
        void UpdateSessionTimeouts();
    }

    public interface IStorageCell<DataType>
    {
        string Name { get; }
        void Write(DataType data);
        DataType Read();
    }
}
