/*
 * Settings read by StorageCenterStateServer's constructor: which storage techs to open, the
 * session ID, and whether caches are scoped.
 */
namespace Obnevio.WebAccess.WebStorage
{
    using System.Collections.Generic;

    public class StorageOptions
    {
        public List<StorageCenter.StorageTech> ReadonlyCacheTech { get; set; } = new List<StorageCenter.StorageTech>();

        public List<StorageCenter.StorageTech> PersistentStorageTech { get; set; } = new List<StorageCenter.StorageTech>();

        public string SessionID { get; set; }

        public bool UseScopedCache { get; set; }
    }
}
