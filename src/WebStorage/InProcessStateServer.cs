using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Obnevio.WebAccess.Common;
using Web.Util;
using Web.Util.Collections;

namespace Obnevio.WebAccess.WebStorage
{
  /// <summary>
  /// This class hold the session state server.
  /// Keeps hard reference to WebStorage and SessionPersistedObject
  /// </summary>
  internal class InProcessStateServer : IStateServer
  {
    #region Member variables

    /// <summary>
    /// This session ID.
    /// </summary>
    private string m_sessionID;
    
    /// <summary>
    /// Storage for IPersistedObject and IStorageCell
    /// </summary>
    protected ConcurrentDictionary<string, object> m_Data = new ConcurrentDictionary<string, object>(StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// Each named dictionary is a ConcurrentDictionary of its element type, created on first
    /// request and reused afterwards.
    /// </summary>
    protected ConcurrentDictionary<string, object> m_dictionaries = new ConcurrentDictionary<string, object>(StringComparer.CurrentCultureIgnoreCase);

    protected ConcurrentDictionary<string, ISet<string>> m_sets = new ConcurrentDictionary<string, ISet<string>>(StringComparer.CurrentCultureIgnoreCase);

    protected ConcurrentDictionary<string, LongPollMessageQueue<LongPollMessage>> m_queues = new ConcurrentDictionary<string, LongPollMessageQueue<LongPollMessage>>(StringComparer.CurrentCultureIgnoreCase);
    #endregion

    internal InProcessStateServer(string SessionID)
    {
      m_sessionID = SessionID;
    }

    /// <summary>
    /// Returns an IStorageCell with a specified name, but does not persist it.
    /// </summary>
    /// <typeparam name="DataType">The type of the cell's contents</typeparam>
    /// <param name="cellName">The cell name to retrieve.</param>
    /// <returns>The storage cell;</returns>
    public IStorageCell<DataType> GetStorage<DataType>(string cellName, WebStorageTech storageTech = WebStorageTech.Memory, WebStorageType storageType = WebStorageType.Persistent)
    {
      // Names are compared with CurrentCultureIgnoreCase, so "Cell" and "cell" refer to the same
      // entry.
      if (m_Data.ContainsKey(cellName))
      {
        // The cast throws InvalidCastException if the name was previously stored with an
        // incompatible type.
        return new InProcessStorageCell<DataType>(cellName, (DataType)m_Data[cellName], this);
      }

      // A cell for an unknown name starts with the type's default and is stored only once Write is
      // called.
      return new InProcessStorageCell<DataType>(cellName, this);
    }

    public void SetStorage<DataType>(string cellName, DataType data, WebStorageTech storageTech = WebStorageTech.Memory, WebStorageType storageType = WebStorageType.Persistent)
    {
      m_Data[cellName] = data;
    }

    public IDictionary<string, DataType> GetDictionary<DataType>(string dictName, bool enforceConsistentRead = true, WebStorageTech storageTech = WebStorageTech.Memory, WebStorageType storageType = WebStorageType.Persistent)
    {
      // The cast requires that a name is always requested with the same DataType; asking for an
      // existing name with another type throws InvalidCastException.
      return (ConcurrentDictionary<string, DataType>)m_dictionaries.GetOrAdd(dictName, (s) =>
      {
        return new ConcurrentDictionary<string, DataType>(StringComparer.CurrentCultureIgnoreCase);
      });
    }

    public ISet<string> GetSet(string setName, WebStorageTech storageTech = WebStorageTech.Memory, WebStorageType storageType = WebStorageType.Persistent)
    {
      return m_sets.GetOrAdd(setName, (n) =>
      {
        return new ConcurrentSet<string>();
      });
    }

    /// <summary>
    /// Returns a IPersistedObject with a specified name.
    /// Removes it from the HttpContext after it's written. 
    /// This is a HardReference to IPersistedObject.
    /// </summary>
    /// <typeparam name="DataType">The type of the object's contents</typeparam>
    /// <param name="keyName">The object's name to retrieve.</param>
    /// <returns>The PersistedObject;</returns>
    public IPersistedObject<DataType> GetPersistedObject<DataType>(string keyName, WebStorageTech storageTech = WebStorageTech.Memory, WebStorageType storageType = WebStorageType.Persistent)
    {
      // The object is cached on the current HttpContext, so this needs a live request context; the
      // created object reads and writes m_Data directly.
      return WebStorageModule.GetOrAddPersistedObject<DataType>(System.Web.HttpContext.Current, keyName, (unused) => {
        return new SessionPersistedObject<DataType>(m_Data, SessionID, keyName);
      });
    }

    public void AddPersistedObject<DataType>(string keyName, DataType value, WebStorageTech storageTech = WebStorageTech.Memory, WebStorageType storageType = WebStorageType.Persistent)
    {
      WebStorageModule.AddPersistedObject<DataType>(System.Web.HttpContext.Current, keyName, new SessionPersistedObject<DataType>(m_Data, SessionID, keyName, value));
    }

    public IWebStorageQueue<Web.Util.LongPollMessage> GetLongPollMessageQueue()
    {
      var queue = m_queues.GetOrAdd("LongPollMessageQueue", (name) =>
      {
        return new LongPollMessageQueue<LongPollMessage>();
      });
      // Every call wraps the same per-server queue, so all wrappers see the same messages.
      return new InProcMessageQueue<LongPollMessage>(queue);
    }

    public object SerializeMessageQueue(IWebStorageQueue<LongPollMessage> queue)
    {
      // Throws InvalidCastException when given a queue that was not produced by
      // GetLongPollMessageQueue of this type.
      return ((InProcMessageQueue<LongPollMessage>)queue).longPoll;
    }
    public void SetSerializedMessageQueue(object serializedQueue)
    {
      var queue = (LongPollMessageQueue<LongPollMessage>)serializedQueue;
      // Replaces the queue stored under the fixed name; wrappers created earlier still refer to
      // the previous queue.
      m_queues["LongPollMessageQueue"] = queue;
    }

    /// <summary>
    /// Converts the passed raw data into an objeect of the specified type.
    /// </summary>
    /// <typeparam name="DataType">The type the data is to be converted to</typeparam>
    /// <param name="data">The binary data representing the object.</param>
    public DataType Deserialize<DataType>(byte[] data)
    {
      return SerializationWrapper.Deserialize<DataType>(data);
    }

    #region Properties

    /// <summary>
    /// The current session ID.
    /// </summary>
    public string SessionID
    {
      get { return m_sessionID; }
    }

    #endregion
  }

  /// <summary>
  /// The SessionPersistedObject class
  /// </summary>
  /// <typeparam name="DataType">The type that will be stored in this object.</typeparam>
  internal class SessionPersistedObject<DataType> : IPersistedObject<DataType>
  {
    #region Member variables

    /// <summary>
    /// The object name.
    /// </summary>
    private string key;

    /// <summary>
    /// Storage, from IStateServer.
    /// </summary>
    private ConcurrentDictionary<string, object> Data;

    #endregion

    /// <summary>
    /// Default Constructor.
    /// </summary>
    /// <param name="key">The object name.</param>
    public SessionPersistedObject(ConcurrentDictionary<string, object> Data, string SessionID, string key)
    {
      this.SessionID = SessionID;
      this.key = key;
      this.Data = Data;
    }

    public SessionPersistedObject(ConcurrentDictionary<string, object> Data, string SessionID, string key, DataType value)
    {
      this.SessionID = SessionID;
      this.key = key;
      this.Data = Data;

      this.Value = value;
    }

    #region Properties

    public string SessionID { get; internal set; }

    /// <summary>
    /// The object value.
    /// </summary>
    public DataType Value
    {
      get
      {
        // The lock is taken on this object, so it only orders access through this instance; other
        // writers to the shared dictionary are not blocked.
        using (var lockWrapper = new LockWrapper(this))
        {
          DataType item;
          if (CollectionUtil.TryGetValue<DataType>(Data, key, out item))
          {
            return item;
          }
          else
          {
            // A name that was never stored reads as the type's default.
            return default(DataType);
          }
        }
      }
      set
      {
        using (var lockWrapper = new LockWrapper(this))
        {
          Data[key] = value;
        }
      }
    }

    #endregion

    /// <summary>
    /// Load and Persist do nothing because the value lives directly in the shared in-memory
    /// dictionary.
    /// </summary>
    public void Load() { }

    public void Persist() { }
  }

  /// <summary>
  /// The InProcessStorageCell class is an implementation of the IStorageCell derived class specific
  /// to the in-process state server implementation.
  /// </summary>
  /// <typeparam name="DataType"> The type of this storage cell.</typeparam>
  internal class InProcessStorageCell<DataType> : IStorageCell<DataType>
  {
    #region Member variables

    /// <summary>
    /// The cell data.
    /// </summary>
    protected DataType m_Data;

    /// <summary>
    /// The cell name.
    /// </summary>
    protected string m_Name;

    private InProcessStateServer m_Server;

    #endregion

    // Makes uninitialized cell
    // Used by GetStorage when the data did not exist before.
    public InProcessStorageCell(string name, InProcessStateServer server)
    {
      m_Name = name;
      m_Server = server;
    }

    // Used by GetStorage when data is already present.
    public InProcessStorageCell(string name, DataType data, InProcessStateServer server)
    {
      m_Data = data;
      m_Name = name;
      m_Server = server;
    }

    #region Public methods

    /// <summary>
    /// Allows you to retrieve your storage cell name.
    /// </summary>
    public string Name
    {
      get { return m_Name; }
    }

    public DataType Read()
    {
      // Returns the value captured when the cell was created or last written through this cell,
      // not a fresh read from the server.
      return m_Data;
    }

    public void Write(DataType data)
    {
      // The value is kept locally and also written to the server so other cells fetched later see
      // it.
      m_Data = data;
      m_Server.SetStorage(m_Name, data);
    }

    #endregion
  }
}
