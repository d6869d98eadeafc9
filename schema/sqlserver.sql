-- WebStorage tables for SQL Server (2008 or later; the storage classes use MERGE).
--
-- The names below are the defaults. The classes take each table name from the provider settings
-- ObjectsTable, DictionariesTable, SetsTable and SessionsTable, so rename both together.
--
-- SessionsTable must name WebStorageSessions: SqlStorageManager deletes expired rows through the
-- SessionsTable setting but reads expiry from, and keeps rows whose SessionId is in,
-- WebStorageSessions by that literal name.
--
-- Values are BinaryFormatter bytes; NULL is a stored null value.
--
-- Dictionary keys and set members use a binary collation so they compare case-sensitively, as
-- .NET dictionaries and sets do. SQL Server still ignores trailing spaces in comparisons, so "a"
-- and "a " are the same key.
--
-- Each primary key stays within SQL Server's 900-byte limit for a clustered index key, so longer
-- names or values than the column sizes below are rejected.

-- Sessions and their expiry, in UTC (compared with GETUTCDATE()).
CREATE TABLE WebStorageSessions (
    SessionId nvarchar(80) NOT NULL,
    Expires datetime NOT NULL,
    CONSTRAINT PK_WebStorageSessions PRIMARY KEY (SessionId)
);
GO

-- Storage cells and persisted objects; ObjKey is the lowercased name, shared by both.
CREATE TABLE WebStorageObjects (
    SessionId nvarchar(80) NOT NULL,
    ObjKey nvarchar(250) NOT NULL,
    ObjValue varbinary(max) NULL,
    CONSTRAINT PK_WebStorageObjects PRIMARY KEY (SessionId, ObjKey)
);
GO

-- Storage dictionaries, one row per key.
CREATE TABLE WebStorageDictionaries (
    SessionId nvarchar(80) NOT NULL,
    DictionaryName nvarchar(100) COLLATE Latin1_General_BIN2 NOT NULL,
    ObjKey nvarchar(250) COLLATE Latin1_General_BIN2 NOT NULL,
    ObjValue varbinary(max) NULL,
    CONSTRAINT PK_WebStorageDictionaries PRIMARY KEY (SessionId, DictionaryName, ObjKey)
);
GO

-- Storage sets, one row per member.
CREATE TABLE WebStorageSets (
    SessionId nvarchar(80) NOT NULL,
    SetName nvarchar(100) COLLATE Latin1_General_BIN2 NOT NULL,
    [Value] nvarchar(250) COLLATE Latin1_General_BIN2 NOT NULL,
    CONSTRAINT PK_WebStorageSets PRIMARY KEY (SessionId, SetName, [Value])
);
GO
