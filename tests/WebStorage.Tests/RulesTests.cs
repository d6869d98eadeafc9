/*
 * Tests pin down the static rules in the storage utilities: how the serialization wrapper chooses
 * target types, how the application name is built, how DynamoDB settings are parsed and how the
 * SQL connection string falls back. The tests write to shared static state on WebStorageUtil and
 * StorageEvents. Each one therefore restores that state afterwards, through a finally block or
 * Clear, so the next test starts from in-process mode with an empty config.
 */
using System;
using System.Collections.Specialized;
using Obnevio.WebAccess.WebStorage;
using Xunit;

namespace WebStorage.Tests
{
    [Serializable]
    public class LocalType
    {
        public int Number = 1;
    }

    public class RulesTests
    {
        [Fact]
        public void SerializationWrapperRefusesTypesTheTargetDoesNotReach()
        {
            byte[] data = PersistentBase.Serialize(new LocalType());
            Exception reported = null;
            // The static event is the only way to observe the refusal, because Deserialize returns
            // null instead of throwing.
            Action<Exception> handler = e => reported = e;
            StorageEvents.OnCriticalExceptionOccurred += handler;
            try
            {
                // Asking for object yields null and reports a WebStorageSerializationException,
                // while naming LocalType directly restores the instance with Number 1.
                Assert.Null(SerializationWrapper.Deserialize<object>(data));
                Assert.IsType<WebStorageSerializationException>(reported);
                Assert.Equal(1, SerializationWrapper.Deserialize<LocalType>(data).Number);
            }
            finally
            {
                // Unsubscribing matters because the event is static and would otherwise keep
                // capturing errors from other tests.
                StorageEvents.OnCriticalExceptionOccurred -= handler;
            }
        }

        [Fact]
        public void ApplicationNameRules()
        {
            // In the default in-process mode the name is expected to be empty.
            Assert.Equal("", WebStorageUtil.GetApplicationName());
            WebStorageUtil.s_StorageMode = WebStorageMode.Redis;
            try
            {
                // Application "Web" with suffix "a" gives "Web/a", and the global session ID wraps
                // that as "<Web/aglobal>".
                WebStorageUtil.s_PersistentProviderConfig["Application"] = "Web";
                WebStorageUtil.SetApplicationSuffix("a");
                Assert.Equal("Web/a", WebStorageUtil.GetApplicationName());
                Assert.Equal("<Web/aglobal>", WebStorageUtil.GlobalSessionID);
                // After "Web/a" has been produced, changing Application to "We-b" is expected to
                // leave the name unchanged.
                WebStorageUtil.s_PersistentProviderConfig["Application"] = "We-b";
                Assert.Equal("Web/a", WebStorageUtil.GetApplicationName());
                // An empty suffix in Redis mode, or an empty Application, must throw.
                WebStorageUtil.SetApplicationSuffix("");
                Assert.Throws<Exception>(() => WebStorageUtil.GetApplicationName());
                WebStorageUtil.s_PersistentProviderConfig["Application"] = "";
                Assert.Throws<Exception>(() => WebStorageUtil.GetApplicationName());
            }
            finally
            {
                WebStorageUtil.s_StorageMode = WebStorageMode.InProcess;
                WebStorageUtil.SetApplicationSuffix("");
            }
        }

        [Fact]
        public void DynamoDBSettingsAreParsed()
        {
            // "yes" and "maybe" both count as true, and write units default to 10 when absent.
            // ItemExpirationDays 3 overrides hours 5, giving 3 × 24 = 72.
            WebStorageUtil.SetPersistentProviderConfig(WebStorageMode.InProcess, new NameValueCollection
            {
                { "region", "us-east-1" }, { "UseSQS", "yes" }, { "CreateIfNotExist", "maybe" },
                { "ReadCapacityUnits", "7" }, { "ItemExpirationHours", "5" }, { "ItemExpirationDays", "3" },
            });
            var config = WebStorageUtil.GetDynamoDBConfigSettings();
            Assert.Equal("us-east-1", config._regionName);
            Assert.True(config._useSQS);
            Assert.True(config._createIfNotExist);
            Assert.Equal(7, config._initialReadUnits);
            Assert.Equal(10, config._initialWriteUnits);
            Assert.Equal(72, config._itemExpirationHours);

            // A non-numeric WriteThrottle makes the parse fail with FormatException.
            WebStorageUtil.SetPersistentProviderConfig(WebStorageMode.InProcess, new NameValueCollection { { "WriteThrottle", "fast" } });
            Assert.Throws<FormatException>(() => WebStorageUtil.GetDynamoDBConfigSettings());
            WebStorageUtil.s_PersistentProviderConfig.Clear();
        }

        [Fact]
        public void SqlConnectionStringFallsBackToDefaultCatalog()
        {
            // An empty initialCatalog falls back to WebAccessStorage.
            WebStorageUtil.SetPersistentProviderConfig(WebStorageMode.InProcess, new NameValueCollection { { "dataSource", "db" }, { "initialCatalog", "" } });
            Assert.Contains("Initial Catalog=WebAccessStorage", WebStorageUtil.GetSqlConnectionString());
            WebStorageUtil.SetPersistentProviderConfig(WebStorageMode.InProcess, new NameValueCollection { { "initialCatalog", "Mine" } });
            Assert.Contains("Initial Catalog=Mine", WebStorageUtil.GetSqlConnectionString());
            WebStorageUtil.s_PersistentProviderConfig.Clear();
        }
    }
}
