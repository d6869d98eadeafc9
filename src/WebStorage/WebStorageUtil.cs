/*
 * Static hub for the storage layer: it holds provider settings, resolves the backing mode, and
 * builds state servers, database clients and key names from them. SetPersistentProviderConfig
 * should run before the other helpers, because it fills the shared settings dictionary, fixes the
 * mode and creates the single session manager the expiry wrappers forward to, and
 * UseLegacyDynamoDB and GetApplicationName cache their first answer from those settings.
 * In-process mode keeps one state server per session in a static dictionary, while persistent
 * modes get a new server per call. Key builders prefix keys with the application name; expiration
 * helpers work in Unix seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Configuration;
using Amazon;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using Amazon.SQS;

namespace Obnevio.WebAccess.WebStorage
{
    public class WebStorageUtil
    {
        /// <summary>
        /// Provider settings shared by all helpers; keys compare case-insensitively, so
        /// "dataSource" and "DataSource" are the same entry.
        /// </summary>
        internal static ConcurrentDictionary<string, string> s_PersistentProviderConfig = new ConcurrentDictionary<string, string>(StringComparer.CurrentCultureIgnoreCase );
        /// <summary>
        /// Stays Uninit until SetPersistentProviderConfig sets it or GetWebStorageMode resolves
        /// in-process mode from the sessionState section.
        /// </summary>
        static internal WebStorageMode s_StorageMode = WebStorageMode.Uninit;
        /// <summary>
        /// Session timeout added to each ping by PingSession; defaults to 20 minutes.
        /// </summary>
        static internal TimeSpan s_timeout = new TimeSpan(0, 20, 0);
        /// <summary>
        /// Created at most once per process by SetPersistentProviderConfig; stays null in
        /// in-process mode, which turns the expiry wrappers below into no-ops.
        /// </summary>
        static internal IStorageSessionManager storageMan = null;
        /// <summary>
        /// Item lifetime; zero (the default) or negative means items get no expiration, see
        /// GetItemExpiration.
        /// </summary>
        static internal TimeSpan s_Expiration = TimeSpan.Zero;
        static internal string s_applicationSuffix = "";

        /// <summary>
        /// Cached result of UseLegacyDynamoDB: -1 not yet computed, 1 legacy layout, 0 current
        /// layout.
        /// </summary>
        static int s_legacyDynamoDB = -1;

        static public void SetPersistentProviderConfig(WebStorageMode storageMode, System.Collections.Specialized.NameValueCollection config)
        {
            // Each setting is logged at Debug level, with values of secret-looking keys replaced
            // by asterisks.
            StorageEvents.MessageOccurred(LogLevel.Debug, "{0}", "SetPersistentProviderConfig");
            foreach (string k in config.AllKeys)
            {
                StorageEvents.MessageOccurred(LogLevel.Debug, "SetPersistentProviderConfig {0}: {1}", k, IsSecretSetting(k) ? "********" : config[k]);
            }

            // The mode is overwritten on every call, but settings are merged, so keys from an
            // earlier call that are absent now are kept.
            s_StorageMode = storageMode;

            foreach (string key in config.AllKeys)
                s_PersistentProviderConfig[key] = config[key];

            // The manager is built only by the first call that arrives with a persistent mode;
            // later calls never replace it, even with a different mode.
            if (storageMan == null)
            {
                if (storageMode == WebStorageMode.DynamoDB)
                {
                    // Runs after the settings are merged, so the cached legacy decision sees the
                    // SessionsTable and StorageTable values from this call.
                    if (UseLegacyDynamoDB())
                        storageMan = new DynamoDBLegacySessionManager(InstantiateSerializer(config));
                    else
                        storageMan = new DynamoDBSessionManager(InstantiateSerializer(config));
                }
                else if (storageMode == WebStorageMode.Sql)
                {
                    storageMan = new SqlStorageManager(InstantiateSerializer(config));
                }
                else if (storageMode == WebStorageMode.Redis)
                {
                    storageMan = new RedisSessionManager(InstantiateSerializer(config));
                }
            }
        }

        /// <summary>
        /// Case-insensitive substring test; e.g. "AWSSecretKey" and "AWSAccessKey" match and are
        /// logged masked, while "Region" is logged as is. Null or empty keys never match.
        /// </summary>
        private static bool IsSecretSetting(string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;

            return key.IndexOf("Secret", StringComparison.OrdinalIgnoreCase) >= 0
                || key.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0
                || key.IndexOf("AccessKey", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static public void SetApplicationSuffix(string appSuffix)
        {
            // Clearing the cached application name makes the next GetApplicationName rebuild it
            // with this suffix.
            s_applicationSuffix = appSuffix;

            s_applicationName = null;
        }

        /// <summary>
        /// Creates the session-events handler from the type name in SerializerType through its
        /// parameterless constructor; without that setting the managers receive null.
        /// </summary>
        static IWebStorageSessionEvents InstantiateSerializer(System.Collections.Specialized.NameValueCollection config)
        {
            string serializerType = config["SerializerType"];

            if (!string.IsNullOrEmpty(serializerType))
            {
                return (IWebStorageSessionEvents)Activator.CreateInstance(Type.GetType(serializerType));
            }
            return null;
        }


        static public void SetSessionTimeout(TimeSpan timeout)
        {
            s_timeout = timeout;
        }

        static public void SetItemExpiration(TimeSpan expiration)
        {
            s_Expiration = expiration;
        }

        /// <summary>
        /// True for Sql, DynamoDB and Redis; can throw through GetWebStorageMode when the
        /// configured provider is unrecognised.
        /// </summary>
        static public bool PersistentStorageMode()
        {
            WebStorageMode sm = WebStorageUtil.GetWebStorageMode();

            return sm == WebStorageMode.Sql || sm == WebStorageMode.DynamoDB || sm == WebStorageMode.Redis;
        }


        /// <summary>
        /// Only the in-process result is cached; for the three custom provider names the section is
        /// read again on each call, and any other provider name throws.
        /// </summary>
        static public WebStorageMode GetWebStorageMode()
        {
            if (s_StorageMode != WebStorageMode.Uninit )
                return s_StorageMode;

            var section = (SessionStateSection)WebConfigurationManager.GetSection("system.web/sessionState");

            if (section.Mode == System.Web.SessionState.SessionStateMode.InProc)
            {
                s_StorageMode = WebStorageMode.InProcess;
                return s_StorageMode;
            }

            if (section.CustomProvider == "SqlSessionStateStore")
            {
                return WebStorageMode.Sql;
            }

            if (section.CustomProvider == "DynamoDBSessionStateStore")
            {
                return WebStorageMode.DynamoDB;
            }

            if (section.CustomProvider == "RedisSessionStateStore")
            {
                return WebStorageMode.Redis;
            }

            throw new System.Exception("Invalid Web Storage Mode: " + section.CustomProvider.ToString());

        }

        /// <summary>
        /// Legacy layout is chosen when SessionsTable is set and StorageTable is not; e.g.
        /// SessionsTable alone gives legacy, both set gives current. Computed once, so settings
        /// loaded afterwards do not change it.
        /// </summary>
        static public bool UseLegacyDynamoDB() {

            if (s_legacyDynamoDB == -1)
            {
                string sessionsTable = null;
                string storageTable = null;

                s_PersistentProviderConfig.TryGetValue("SessionsTable", out sessionsTable);
                s_PersistentProviderConfig.TryGetValue("StorageTable", out storageTable);

                s_legacyDynamoDB = !string.IsNullOrEmpty(sessionsTable) && string.IsNullOrEmpty(storageTable) ? 1 : 0;

                StorageEvents.MessageOccurred(LogLevel.Debug, "UseLegacyDynamoDB: {0}", s_legacyDynamoDB == 1 ? "true" : "false");
            }

            return s_legacyDynamoDB == 1;
        }

        /// <summary>
        /// Filled by GetDynamoDBConfigSettings; the initialisers here are the values used when the
        /// matching setting is absent.
        /// </summary>
        public class DynamoDBConfigOptions
        {
            public string _accessKey;
            public string _secretKey;
            public string _profileName;
            public string _profilesLocation;
            public string _regionName;
            public string _serviceURL;
            public bool   _strictDisableSession = false;
            public string _localUrl;
            public bool   _useSQS = false;

            public int    _initialReadUnits = 10;
            public int    _initialWriteUnits = 10;
            public bool   _createIfNotExist = true;
            public int    _scanThrottleTime = 50;
            public int    _writeThrottleTime = 100;
            /// <summary>
            /// Replaced by ItemExpirationDays times 24 when that setting is present.
            /// </summary>
            public int    _itemExpirationHours = 12;
        }

        public class RedisConfigOptions
        {
            public string Host;
            public int    ItemExpirationHours = 0;
        }

        /// <summary>
        /// A null or empty id throws. Sql, DynamoDB and Redis modes return a new server on every
        /// call; in-process mode returns the server stored for this id, creating it on first use,
        /// so its state lives only in this process.
        /// </summary>
        public static IStateServer GetWebStorage(string sessionID)
        {
            if (string.IsNullOrEmpty(sessionID))
            {
                throw new System.NullReferenceException("sessionId");
            }
            WebStorageMode smode = GetWebStorageMode();
            if (smode == WebStorageMode.Sql)
            {
                return new SqlStateServer(sessionID);
            }
            else if (smode == WebStorageMode.DynamoDB)
            {
                if (UseLegacyDynamoDB())
                {
                    return new DynamoDBLegacyStateServer(sessionID);
                }
                else
                {
                    return new DynamoDBStateServer(sessionID);
                }
            }
            else if (smode == WebStorageMode.Redis)
            {
                return new RedisStateServer(sessionID);
            }
            else
            {
                return s_inprocessStorage.GetOrAdd(sessionID, (string s) => { return new InProcessStateServer(sessionID); });
            }
        }

        public static IStateServer GetGlobalWebStorage()
        {
            // Uses the literal id "<global>", which equals GlobalSessionID only in in-process
            // mode, where the application name is empty.
            return GetWebStorage("<global>");
        }

        /// <summary>
        /// In-process state servers keyed by session id.
        /// </summary>
        internal static ConcurrentDictionary<string,InProcessStateServer> s_inprocessStorage = new ConcurrentDictionary<string,InProcessStateServer>();

        /// <summary>
        /// Time each session's in-process storage was cleared, read by ClearOldExpiredSessions.
        /// </summary>
        internal static ConcurrentDictionary<string, DateTime> s_expiredSessions = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Counts ClearSessionInProcStorage calls so the sweep runs on every 100th one.
        /// </summary>
        static long s_sessionCounter = 0;

        /// <summary>
        /// Removes the session's in-process server and records the clear time. Interlocked keeps
        /// the count exact under concurrent calls; at counts 100, 200 and so on the call also
        /// sweeps old entries.
        /// </summary>
        public static void ClearSessionInProcStorage(string sessionID)
        {
            InProcessStateServer junk;

            s_inprocessStorage.TryRemove(sessionID, out junk);

            s_expiredSessions[sessionID] = DateTime.UtcNow;

            if (System.Threading.Interlocked.Increment(ref s_sessionCounter) % 100 == 0)
                ClearOldExpiredSessions();
        }

        public static void ClearOldExpiredSessions()
        {
            // Iterating over a snapshot lets other threads change the dictionary during the loop.
            foreach (KeyValuePair<string,DateTime> pair in s_expiredSessions.ToArray())
            {
                // Entries recorded more than one minute ago are dropped from both dictionaries,
                // including any in-process server stored again under that id since the clear.
                if ( DateTime.UtcNow.Subtract(pair.Value).TotalMinutes > 1)
                {
                    DateTime junkDate;
                    s_expiredSessions.TryRemove(pair.Key, out junkDate );

                    InProcessStateServer junkServer;
                    s_inprocessStorage.TryRemove(pair.Key, out junkServer);
                }
            }
        }

        /// <summary>
        /// This and the wrappers below forward to the session manager and do nothing when none was
        /// created.
        /// </summary>
        public static void ExpireSessions()
        {
            if (storageMan != null)
                storageMan.ExpireSessions();
        }

        public static void CleanupExpiredSessions()
        {
            if (storageMan != null)
                storageMan.CleanupExpiredSessions();
        }

        public static void ExpireSession(string sessionId)
        {
            if (storageMan != null)
                storageMan.ExpireSession(sessionId);
        }

        public static void UnExpireSession(string sessionId)
        {
            if (storageMan != null)
            storageMan.UnExpireSession(sessionId);
        }

        /// <summary>
        /// Pending ping deadlines per session id; guarded by locking the dictionary itself.
        /// </summary>
        private static Dictionary<string, DateTime> s_sessionPings = new Dictionary<string, DateTime>();

        public static void PingSession(string sessionId)
        {
            lock (s_sessionPings)
            {
                // Stores now plus the session timeout in local time; repeated pings keep only the
                // latest, e.g. a ping at 10:00 with the 20-minute default stores 10:20.
                s_sessionPings[sessionId] = DateTime.Now.Add(s_timeout);
            }
        }

        public static void UpdateSessionTimeouts()
        {
            if (storageMan != null)
                storageMan.UpdateSessionTimeouts();
        }

        public static List<KeyValuePair<string, DateTime>> PopSessionPingRequests()
        {
            List<KeyValuePair<string, DateTime>> results;

            // Copy and clear happen inside one lock, so no ping is returned twice or lost between
            // the two steps.
            lock (s_sessionPings)
            {
                results = s_sessionPings.ToList();
                s_sessionPings.Clear();
            }

            return results;
        }


        // SQL
        //////////////////

        public static string GetSqlConnectionString()
        {
            // Uses Windows integrated security, a minimum pool of 5 and a 30-second connect
            // timeout; dataSource is required, and a missing key throws KeyNotFoundException from
            // the indexer.
            var sb = new SqlConnectionStringBuilder();

            sb.ApplicationName = "Web Access 11";
            sb.IntegratedSecurity = true;
            sb.DataSource = s_PersistentProviderConfig["dataSource"];
            sb.MinPoolSize = 5;

            string catalog = "";

            // initialCatalog is optional; absent or empty falls back to WebAccessStorage.
            s_PersistentProviderConfig.TryGetValue("initialCatalog", out catalog);
            if (string.IsNullOrEmpty(catalog)) catalog = "WebAccessStorage";
            sb.InitialCatalog = catalog;

            sb.ConnectTimeout = 30;

            return sb.ConnectionString;
        }

        // Amazon
        /////////////

        public static DynamoDBConfigOptions GetDynamoDBConfigSettings()
        {
            DynamoDBConfigOptions config = new DynamoDBConfigOptions();

            // String settings stay null when absent.
            s_PersistentProviderConfig.TryGetValue("AWSAccessKey", out config._accessKey);
            s_PersistentProviderConfig.TryGetValue("AWSSecretKey", out config._secretKey);
            s_PersistentProviderConfig.TryGetValue("AWSProfileName", out config._profileName);
            s_PersistentProviderConfig.TryGetValue("LocalUrl", out config._localUrl);
            s_PersistentProviderConfig.TryGetValue("AWSProfilesLocation", out config._profilesLocation);
            s_PersistentProviderConfig.TryGetValue("Region", out config._regionName);
            s_PersistentProviderConfig.TryGetValue("ServiceURL", out config._serviceURL);

            string strVal;

            if (s_PersistentProviderConfig.TryGetValue("CreateIfNotExist", out strVal))
                config._createIfNotExist = GetBooleanValue(strVal, true);

            if (s_PersistentProviderConfig.TryGetValue("UseSQS", out strVal))
                config._useSQS = GetBooleanValue(strVal, false);

            // Numeric settings go through int.Parse, so a non-numeric value throws
            // FormatException.
            if (s_PersistentProviderConfig.TryGetValue("ReadCapacityUnits", out strVal))
                config._initialReadUnits = int.Parse(strVal);

            if (s_PersistentProviderConfig.TryGetValue("WriteCapacityUnits", out strVal))
                config._initialWriteUnits = int.Parse(strVal);

            if (s_PersistentProviderConfig.TryGetValue("StrictDisableSession", out strVal))
                config._strictDisableSession = GetBooleanValue(strVal, false);

            if (s_PersistentProviderConfig.TryGetValue("ScanThrottle", out strVal))
                config._scanThrottleTime = int.Parse(strVal);

            if (s_PersistentProviderConfig.TryGetValue("WriteThrottle", out strVal))
                config._writeThrottleTime = int.Parse(strVal);

            if (s_PersistentProviderConfig.TryGetValue("ItemExpirationHours", out strVal))
                config._itemExpirationHours = int.Parse(strVal);

            // Read after ItemExpirationHours, so it wins when both exist; e.g. Hours=6 and Days=2
            // gives 48.
            if (s_PersistentProviderConfig.TryGetValue("ItemExpirationDays", out strVal))
                config._itemExpirationHours = int.Parse(strVal) * 24;

            return config;
        }

        public static RedisConfigOptions GetRedisConfigSettings()
        {
            RedisConfigOptions config = new RedisConfigOptions();

            s_PersistentProviderConfig.TryGetValue("RedisHost", out config.Host);

            string strVal;

            // Redis reads only ItemExpirationDays; e.g. 3 gives 72 hours, and an absent setting
            // leaves 0.
            if (s_PersistentProviderConfig.TryGetValue("ItemExpirationDays", out strVal))
                config.ItemExpirationHours = int.Parse(strVal) * 24;

            return config;
        }

        /// <summary>
        /// Only the first character counts, case-insensitively: "Yes", "true" and "1" give true;
        /// "No", "False" and "0" give false; empty or anything else, such as "maybe", gives the
        /// default.
        /// </summary>
        private static bool GetBooleanValue(string strVal, bool defaultValue)
        {
            if (string.IsNullOrEmpty(strVal))
                return defaultValue;

            string firstChar = strVal.Substring(0, 1).ToLowerInvariant();

            if (firstChar == "y" || firstChar == "t" || firstChar == "1")
                return true;
            if (firstChar == "n" || firstChar == "f" || firstChar == "0")
                return false;
            return defaultValue;
        }

        /// <summary>
        /// The region name must be one RegionEndpoint.GetBySystemName accepts; it is applied only
        /// when no LocalUrl is set.
        /// </summary>
        public static IAmazonDynamoDB GetDynamoDBClient(DynamoDBConfigOptions config)
        {
            RegionEndpoint region = null;

            if (!string.IsNullOrEmpty(config._regionName))
                region = RegionEndpoint.GetBySystemName(config._regionName);

            var dynamoConfig = new AmazonDynamoDBConfig();

            // A LocalUrl takes precedence: the client points at it with the literal key pair
            // shown, ignoring region, profile and key settings.
            if (!string.IsNullOrEmpty(config._localUrl))
            {
                dynamoConfig.ServiceURL = config._localUrl;

                return new AmazonDynamoDBClient(
                       "asdf", "ghjk",
                       dynamoConfig);
            }
            else
            {
                AWSCredentials awscred = null;

                // An access key wins over a named profile, and the secret key is passed as found;
                // with neither set the SDK's default credential lookup is used.
                if (!String.IsNullOrEmpty(config._accessKey))
                {
                    awscred = new BasicAWSCredentials(config._accessKey, config._secretKey);
                }
                else if (!String.IsNullOrEmpty(config._profileName))
                {
                    if (String.IsNullOrEmpty(config._profilesLocation))
                        awscred = new Amazon.Runtime.StoredProfileAWSCredentials(config._profileName);
                    else
                        awscred = new Amazon.Runtime.StoredProfileAWSCredentials(config._profileName, config._profilesLocation);
                }

                if (region != null)
                    dynamoConfig.RegionEndpoint = region;

                if (!string.IsNullOrEmpty(config._serviceURL))
                    dynamoConfig.ServiceURL = config._serviceURL;

                if (awscred != null)
                    return new AmazonDynamoDBClient(awscred, dynamoConfig);
                else
                    return new AmazonDynamoDBClient(dynamoConfig);
            }
        }

        public static AmazonSQSClient GetSqsClient(DynamoDBConfigOptions config)
        {
            var sqsConfig = new AmazonSQSConfig();
            sqsConfig.ServiceURL = string.Format( "http://sqs.{0}.amazonaws.com", config._regionName);


            // Only profile credentials are applied here; without a profile name the SDK's default
            // credential lookup is used.
            if (System.String.IsNullOrEmpty(config._profileName))
                return new AmazonSQSClient(sqsConfig);
            else
            {
                StoredProfileAWSCredentials credentials;
                if (String.IsNullOrEmpty(config._profilesLocation))
                    credentials = new Amazon.Runtime.StoredProfileAWSCredentials(config._profileName);
                else
                    credentials = new Amazon.Runtime.StoredProfileAWSCredentials(config._profileName, config._profilesLocation);

                return new AmazonSQSClient(credentials, sqsConfig);
            }
        }

        public static Amazon.RegionEndpoint GetRegion()
        {
            string key = "Region";
            string regionName = null;

            s_PersistentProviderConfig.TryGetValue(key, out regionName);

            // A missing or empty Region setting throws; recognised names map to the six endpoints
            // listed, and any other name returns null.
            if (string.IsNullOrEmpty(regionName))
                throw new System.Exception(string.Format("WebStorage: Missing table name {0}", key));

            switch (regionName)
            {
                case "us-east-1": return RegionEndpoint.USEast1;
                case "us-west-1": return RegionEndpoint.USWest1;
                case "us-west-2": return RegionEndpoint.USWest2;
                case "eu-west-1": return RegionEndpoint.EUWest1;
                case "ap-northeast-1": return RegionEndpoint.APNortheast1;
                case "ap-southeast-1": return RegionEndpoint.APSoutheast1;
                    
            }
            return null;
        }

        public static string GetRawTableName(WebStorageTable table)
        {
            string key = "";

            // Maps the table to its settings key; SessionPings has no case, so its key stays empty
            // before the lookup.
            switch (table)
            {
                case WebStorageTable.Sessions: key = "SessionsTable"; break;
                case WebStorageTable.ExpiredSessions: key = "ExpiredSessionsTable"; break;
                case WebStorageTable.Objects: key = "ObjectsTable"; break;
                case WebStorageTable.Dictionaries: key = "DictionariesTable"; break;
                case WebStorageTable.Sets: key = "SetsTable"; break;
                case WebStorageTable.Configuration: key = "ConfigurationTable"; break;
                case WebStorageTable.Storage: key = "StorageTable"; break;
            }

            string tableName = null;

            s_PersistentProviderConfig.TryGetValue(key, out tableName);

            // Throws when the mapped setting is missing or empty, so callers always get a
            // non-empty name.
            if (string.IsNullOrEmpty(tableName))
                throw new System.Exception(string.Format("WebStorage: Missing table name {0}", key));

            return tableName;
        }

        /// <summary>
        /// Keys join the application name and a tag with ":", e.g. application "App" gives
        /// "App:SESSIONS"; GetApplicationName rejects names containing "-" or ":", so these
        /// separators stay unambiguous.
        /// </summary>
        public static string GetSessionsTableKey()
        {
            return GetApplicationName() + ":SESSIONS";
        }

        public static string GetSessionPingsTableKey()
        {
            return GetApplicationName() + ":SESSIONPINGS";
        }

        public static string GetExpiredSessionsTableKey()
        {
            return GetApplicationName() + ":EXPIREDSESSIONS";
        }

        public static string GetDataKeyPrefix()
        {
            return GetApplicationName() + ":DATA";
        }

        public static string GetObjectKey(string sessionId)
        {
            // e.g. session "s1" under application "App" gives "App:DATA:OBJ:s1".
            return GetDataKeyPrefix() + ":OBJ:" + sessionId;
        }

        /// <summary>
        /// Lowercased name for the first value, with a numeric suffix after that: ("Prefs", 1)
        /// gives "prefs", ("Prefs", 3) gives "prefs_3".
        /// </summary>
        public static string GetObjectSortKey(string objectName, int valNum)
        {
            if (valNum == 1)
                return objectName.ToLower();
            return objectName.ToLower() + "_" + valNum.ToString();
        }

        public static string GetDictionaryKey(string dictName, string sessionId)
        {
            // e.g. dictionary "cart" in session "s1" gives "App:DATA:DICT:cart-s1"; the dash
            // separates the name from the session id, and sets follow the same pattern with
            // ":SET:".
            return GetDataKeyPrefix() + ":DICT:" + dictName + "-" + sessionId;
        }

        public static string GetSetKey(string setName, string sessionId)
        {
            return GetDataKeyPrefix() + ":SET:" + setName + "-" + sessionId;
        }

        public static string GlobalSessionID
        {
            get
            {
                // e.g. "<Appglobal>" for application "App"; in-process mode yields "<global>"
                // because the application name is empty there.
                return string.Format("<{0}global>", GetApplicationName());
            }
        }


        /// <summary>
        /// Cached application name; reset by SetApplicationSuffix, set at most once by
        /// SetApplicationName.
        /// </summary>
        static string s_applicationName = null;

        public static string GetApplicationName()
        {
            // In-process mode always gets an empty name, so every key built above starts with ":".
            if (!PersistentStorageMode())
                return "";


            if (s_applicationName == null)
            {
                string appKey = null;
                s_PersistentProviderConfig.TryGetValue("Application", out appKey);

                // Built once from the Application setting plus an optional "/suffix", e.g.
                // Application=App with suffix east gives "App/east"; a missing name, or one
                // containing "-" or ":", throws.
                if (string.IsNullOrEmpty(appKey))
                    throw new System.Exception("WebStorage: No Application name specified");
                if (appKey.Contains('-') || appKey.Contains(':'))
                    throw new System.Exception("WebStorage: Application name cannot contain - or :");

                if (string.IsNullOrEmpty(s_applicationSuffix))
                {
                    s_applicationName = appKey;
                }
                else
                {
                    s_applicationName = appKey + "/" + s_applicationSuffix;
                }
            }

            return s_applicationName;
        }

        public static void SetApplicationName(string applicationName)
        {
            // Takes effect only while no name is cached, so it does nothing once
            // GetApplicationName has built one; a name set here is returned without the
            // Application setting checks.
            if (string.IsNullOrEmpty(s_applicationName))
                s_applicationName = applicationName;
        }

        #region Expiration Times

        /// <summary>
        /// Unix epoch in UTC, the base for the second counts below.
        /// </summary>
        static readonly DateTime s_Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Returns the Unix time in seconds at which an item written now expires, or 0 when no
        /// expiration is set; e.g. a 12-hour span gives the current Unix time plus 43200.
        /// </summary>
        public static long GetItemExpiration()
        {
            if (s_Expiration.TotalSeconds <= 0)
                return 0;

            return Convert.ToInt64((DateTime.UtcNow.Add(s_Expiration) - s_Epoch).TotalSeconds);
        }

        public static TimeSpan GetTimeExpireTimeSpan()
        {
            return s_Expiration;
        }

        /// <summary>
        /// The same deadline as a local-time DateTime, or DateTime.MinValue when no expiration is
        /// set.
        /// </summary>
        public static DateTime GetItemExpirationAsDateTime()
        {
            if (s_Expiration.TotalSeconds <= 0)
                return DateTime.MinValue;

            return DateTime.Now.Add(s_Expiration);
        }

        /// <summary>
        /// Current UTC time in Unix seconds, on the same scale as GetItemExpiration so the two
        /// compare directly.
        /// </summary>
        public static long GetCurrentTime()
        {
            return Convert.ToInt64((DateTime.UtcNow - s_Epoch).TotalSeconds);
        }

        /// <summary>
        /// Inverse of GetCurrentTime, returning a UTC DateTime; e.g. 0 gives the epoch itself and
        /// 86400 gives one day after it.
        /// </summary>
        public static DateTime ConvertUnixTime( long unixTime )
        {
            return s_Epoch.AddSeconds(unixTime);
        }

        #endregion // Expiration Times

        #region Common Dynamo Fields

        /// <summary>
        /// Stamps every item with its session id, application name, expiration in Unix seconds (0
        /// when none) and UTC creation time; overwrites any existing values under those attribute
        /// names.
        /// </summary>
        public static void AddCommonAttributes(Document ddbItem, string sessionId)
        {
            ddbItem["SessionId"] = sessionId;
            ddbItem["Application"] = GetApplicationName();
            ddbItem["Expiration"] = GetItemExpiration();
            ddbItem["Created"] = DateTime.UtcNow;
        }

        #endregion

    }
}
