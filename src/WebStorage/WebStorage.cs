/*
 * Enumerations that select storage technology, backing mode and table. WebStorageMode starts at
 * Uninit (-1), which WebStorageUtil treats as not yet resolved; WebStorageUtil maps most
 * WebStorageTable values to table-name setting keys.
 */
using System;
using System.Web;

namespace Obnevio.WebAccess.WebStorage
{
    public enum WebStorageType
    {
        Readonly = 0,
        Persistent = 1
    }

    public enum WebStorageTech
    {
        Default = 0,
        Memory = 1,
        Dynamo = 2,
        Redis = 3,
        Sql = 4
    }

    public enum WebStorageMode
    {
        Uninit = -1,
        InProcess = 0,
        Sql = 1,
        DynamoDB = 2,
        Redis = 3
    }

    public enum WebStorageTable
    {
        Sessions = 0,
        SessionPings,
        ExpiredSessions,
        Objects,
        Dictionaries,
        Sets,
        Configuration,
        Storage,
    }
}
