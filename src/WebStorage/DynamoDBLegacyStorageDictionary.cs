/*
 * Exposes one named dictionary per session as an IDictionary whose entries are items in the
 * Dictionaries table: the combined application, session and dictionary name is the hash key and
 * each entry key the range key. Writes serialize the value and reject it when it is larger than
 * MAX_ITEM_SIZE, since entries are never split; reads deserialize ObjValue. Single-key operations
 * go through a pooled table object, while Keys, Values, Count and enumeration run a paged Query on
 * the raw client and reread the table on each call. Most operations report failures through
 * StorageEvents and rethrow, keeping size rejections and missing keys out of the critical channel.
 */
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.DynamoDBv2.Model;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Obnevio.WebAccess.WebStorage
{
  internal class DynamoDBLegacyStorageDictionary<DataType> : PersistentBase, IDictionary<string, DataType>
  {
    #region Public Properties

    /// <summary>
    /// Hash key shared by every entry of this dictionary; session "s1" and dictName "cart" give the
    /// application name followed by ":s1-cart".
    /// </summary>
    public string DictionaryName { get; private set; }
    public string SessionId { get; private set; }
    /// <summary>
    /// Passed to every read and query, including ContainsKey, Keys, Values and Count.
    /// </summary>
    public bool EnforceConsistentRead { get; private set; }

    /// <summary>
    /// Also used as a marker: the catch blocks compare exception messages against it to tell a size
    /// rejection from other failures.
    /// </summary>
    private readonly string ITEM_TOO_LARGE = "The item is too large to add to the Dictionary.";
    #endregion

    #region "Constructors"
    public DynamoDBLegacyStorageDictionary(string sessionId, string dictName, bool enforceConsistentRead)
    {
      SessionId = sessionId;
      DictionaryName = WebStorageUtil.GetApplicationName() + ":" + SessionId + "-" + dictName;
      EnforceConsistentRead = enforceConsistentRead;
    }

    #endregion //constructors

    #region "IDictionary implementation"

    /// <summary>
    /// Like Dictionary.Add, fails when the key already holds a value instead of overwriting it.
    /// </summary>
    public void Add(string key, DataType value)
    {
      try
      {
        var valAsBytes = PersistentBase.Serialize<DataType>(value);
        // Entries are stored as a single item, so values over the limit are refused here; exactly
        // MAX_ITEM_SIZE bytes is still accepted.
        if (valAsBytes != null && valAsBytes.Length > MAX_ITEM_SIZE)
        {
          throw new ArgumentException(ITEM_TOO_LARGE);
        }

        using (DynamoDBTable conn = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Dictionaries)))
        {
          using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(this.SessionId);

            Document doc = new Document();
            doc["DictionaryName"] = DictionaryName;
            doc["ObjKey"] = key;
            if (valAsBytes == null)
            {
              doc["ObjValue"] = null;
            }
            else
            {
              doc["ObjValue"] = valAsBytes;
            }
            doc["Application"] = WebStorageUtil.GetApplicationName();
            doc["Expiration"] = WebStorageUtil.GetItemExpiration();
            doc["Created"] = System.DateTime.UtcNow;
            PutItemOperationConfig config = new PutItemOperationConfig();
            config.ExpectedState = new ExpectedState();
            // The put succeeds only if the stored item has no ObjValue attribute, so an existing
            // entry with a value makes it throw ConditionalCheckFailedException.
            config.ExpectedState.ExpectedValues.Add("ObjValue", new Amazon.DynamoDBv2.DocumentModel.ExpectedValue(false));
            config.ReturnValues = ReturnValues.None;

            int totalResultSize = valAsBytes != null ? valAsBytes.Length : 0;
            logger.AddMessage(logger.GetStorageMessage("Name: {0}, Key: {1}, writing {2} b", SanitizeString(this.SessionId, DictionaryName), key, totalResultSize));

            try
            {
              conn.GetTable().PutItem(doc, config);
            }
            catch (ConditionalCheckFailedException exp)
            {
              logger.AddMessage(logger.GetStorageMessage("Item already existed. Name: {0}, key: {1}", SanitizeString(this.SessionId, DictionaryName), key));
              // Rethrown as ArgumentException to match the IDictionary contract; its message
              // differs from ITEM_TOO_LARGE, so the outer catch reports it as critical.
              throw new ArgumentException("An element with the same key already exists in the Dictionary<TKey, TValue>", exp);
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Oversized values are reported as ordinary exceptions, everything else as critical; both
        // are rethrown.
        if (ex is ArgumentException && ex.Message == ITEM_TOO_LARGE)
        {
          StorageEvents.ExceptionOccurred(ex);
        }
        else
        {
          StorageEvents.CriticalExceptionOccurred(ex);
        }
        throw;
      }
    }

    /// <summary>
    /// Reads the item itself rather than scanning, so the cost does not grow with the dictionary
    /// size.
    /// </summary>
    public bool ContainsKey(string key)
    {
      try
      {
        bool result;

        using (DynamoDBTable conn = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Dictionaries)))
        {
          using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(this.SessionId);

            GetItemOperationConfig config = new GetItemOperationConfig();
            config.ConsistentRead = true;
            config.AttributesToGet = new List<string>() { "ObjKey" };
            // This later assignment decides the read consistency, so EnforceConsistentRead applies
            // here as in the other reads.
            config.ConsistentRead = this.EnforceConsistentRead;

            Document doc = conn.GetTable().GetItem(DictionaryName, key, config);
            // Existence of the item is enough; an entry stored without ObjValue still counts as
            // present.
            if (doc != null)
            {
              logger.AddMessage(logger.GetStorageMessage("True. Name: {0}, key: {1}", SanitizeString(this.SessionId, DictionaryName), key));
              result = true;
            }
            else
            {
              logger.AddMessage(logger.GetStorageMessage("False. Name: {0}, key: {1}", SanitizeString(this.SessionId, DictionaryName), key));
              result = false;
            }
          }
        }

        return result;
      }
      catch (Exception ex)
      {
        StorageEvents.CriticalExceptionOccurred(ex);
        throw;
      }
    }

    /// <summary>
    /// The Query is repeated from LastEvaluatedKey until every page is read. Each call sends new
    /// requests, so no live view of the keys is kept.
    /// </summary>
    public ICollection<string> Keys
    {
      get
      {
        // Uses the raw client because paging needs ExclusiveStartKey and LastEvaluatedKey from the
        // low-level Query.
        using (DynamoDBConnection conn = DynamoDBConnectionPool.GetConnection())
        {
          using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(this.SessionId);

            // A key condition on the hash key alone returns every entry of this dictionary, with
            // only ObjKey projected.
            QueryRequest request = new QueryRequest()
            {
              TableName = WebStorageUtil.GetRawTableName(WebStorageTable.Dictionaries),
              KeyConditions = new Dictionary<string, Condition>
              {
                { "DictionaryName", new Condition { ComparisonOperator = "EQ", AttributeValueList = new List<AttributeValue> { new AttributeValue { S = DictionaryName } } } },
              },
              AttributesToGet = new List<string> { "ObjKey" },
              ConsistentRead = this.EnforceConsistentRead
            };

            var results = new List<string>();
            Dictionary<string, AttributeValue> lastKey = null;
            bool moreResults;
            do
            {
              // Null on the first pass starts at the beginning; later passes resume after the last
              // item of the previous page.
              request.ExclusiveStartKey = lastKey;
              var resp = conn.GetConnection().Query(request);
              foreach (var item in resp.Items)
              {
                var key = item["ObjKey"].S;
                results.Add(key);
              }

              lastKey = resp.LastEvaluatedKey;
              // The loop ends when a page returns no LastEvaluatedKey or an empty one.
              moreResults = lastKey != null && lastKey.Count > 0;
            } while (moreResults);

            logger.AddMessage(logger.GetStorageMessage("Contains {0} keys, Name: {1}", results.Count, SanitizeString(this.SessionId, DictionaryName)));
            return results;
          }
        }
      }
    }

    /// <summary>
    /// Unlike the other members, failures here are not routed through StorageEvents; exceptions
    /// propagate directly.
    /// </summary>
    public bool Remove(string key)
    {
      using (DynamoDBTable conn = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Dictionaries)))
      {
        using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
        {
          logger.SetSessionId(this.SessionId);
          Document doc = new Document();

          doc["DictionaryName"] = DictionaryName;
          doc["ObjKey"] = key;
          DeleteItemOperationConfig config = new DeleteItemOperationConfig();
          config.ReturnValues = ReturnValues.AllOldAttributes;
          config.ConditionalExpression = new Expression();
          // The delete happens only if the item exists, so the return value tells whether the key
          // was present.
          config.ConditionalExpression.ExpressionStatement = "attribute_exists(#v)";
          config.ConditionalExpression.ExpressionAttributeNames.Add("#v", "ObjKey");
          // This later assignment wins, so no old attributes are returned.
          config.ReturnValues = Amazon.DynamoDBv2.DocumentModel.ReturnValues.None;
          // A failed condition makes TryDeleteItem return false instead of throwing.
          if (conn.GetTable().TryDeleteItem(doc, config))
          {
            logger.AddMessage(logger.GetStorageMessage("Deleted. Name: {0}, key: {1}", SanitizeString(this.SessionId, DictionaryName), key));
            return true;
          }
          else
          {
            logger.AddMessage(logger.GetStorageMessage("False. Name: {0}, key: {1}", SanitizeString(this.SessionId, DictionaryName), key));
            return false;
          }
        }
      }
    }

    /// <summary>
    /// Returns false only when no item exists; an item without ObjValue returns true with whatever
    /// Deserialize yields for null.
    /// </summary>
    public bool TryGetValue(string key, out DataType value)
    {
      try
      {
        bool result;

        using (DynamoDBTable conn = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Dictionaries)))
        {
          using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(this.SessionId);

            GetItemOperationConfig config = new GetItemOperationConfig();
            config.ConsistentRead = this.EnforceConsistentRead;
            Document doc = conn.GetTable().GetItem(DictionaryName, key, config);
            if (doc == null)
            {
              logger.AddMessage(logger.GetStorageMessage("False, Name: {0}, Key: {1}", SanitizeString(this.SessionId, DictionaryName), key));
              value = default(DataType);
              result = false;
            }
            else
            {
              byte[] binaryRet = null;
              // ObjValue may be absent, so it is read with TryGetValue and left null otherwise.
              if (doc.TryGetValue("ObjValue", out var val))
                binaryRet = (byte[])val;
              int binaryRetSize = binaryRet != null ? binaryRet.Length : 0;

              logger.AddMessage(logger.GetStorageMessage("True, Name: {0}, Key: {1}, retrieved {2} b", SanitizeString(this.SessionId, DictionaryName), key, binaryRetSize));
              value = SerializationWrapper.Deserialize<DataType>(binaryRet);
              result = true;
            }
          }
        }

        return result;
      }
      catch (Exception ex)
      {
        StorageEvents.CriticalExceptionOccurred(ex);
        throw;
      }
    }

    /// <summary>
    /// Also reads every Query page. An item with no ObjValue adds the default value, so the list
    /// length matches the key count.
    /// </summary>
    public ICollection<DataType> Values
    {
      // The Query projects only ObjValue, so keys are not loaded here.
      get
      {
        // get a list of everything
        using (DynamoDBConnection conn = DynamoDBConnectionPool.GetConnection())
        {
          using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(this.SessionId);

            QueryRequest request = new QueryRequest()
            {
              TableName = WebStorageUtil.GetRawTableName(WebStorageTable.Dictionaries),
              KeyConditions = new Dictionary<string, Condition>
              {
                { "DictionaryName", new Condition { ComparisonOperator = "EQ", AttributeValueList = new List<AttributeValue> { new AttributeValue { S = DictionaryName } } } },
              },
              AttributesToGet = new List<string> { "ObjValue" },
              ConsistentRead = this.EnforceConsistentRead
            };

            var results = new List<DataType>();
            Dictionary<string, AttributeValue> lastKey = null;
            bool moreResults;
            do
            {
              request.ExclusiveStartKey = lastKey;
              var resp = conn.GetConnection().Query(request);
              foreach (var item in resp.Items)
              {
                if (item.TryGetValue("ObjValue", out var val))
                {
                  // Query returns raw AttributeValue objects, so the binary payload is read from
                  // B.
                  results.Add(SerializationWrapper.Deserialize<DataType>(val.B));
                }
                else
                  results.Add(default(DataType));
              }

              lastKey = resp.LastEvaluatedKey;
              moreResults = lastKey != null && lastKey.Count > 0;
            } while (moreResults);

            logger.AddMessage(logger.GetStorageMessage("Contains {0} values, Name: {1}", results.Count, SanitizeString(this.SessionId, DictionaryName)));
            return results;
          }
        }
      }
    }

    /// <summary>
    /// The getter throws KeyNotFoundException for a missing key, as IDictionary requires; a null
    /// key shows as an empty string in the log and message.
    /// </summary>
    public DataType this[string key]
    {
      get
      {
        try
        {
          DataType result;
          using (DynamoDBTable conn = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Dictionaries)))
          {
            using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
            {
              logger.SetSessionId(this.SessionId);

              GetItemOperationConfig config = new GetItemOperationConfig();
              config.ConsistentRead = this.EnforceConsistentRead;
              Document doc = conn.GetTable().GetItem(DictionaryName, key, config);
              if (doc == null)
              {
                logger.AddMessage(logger.GetStorageMessage("Key not found. Name: {0}, Key: {1}", SanitizeString(this.SessionId, DictionaryName), key == null ? "" : key));
                throw new KeyNotFoundException(string.Format("Key not found: {0}", key == null ? "" : key));
              }
              byte[] binaryRet = null;
              if (doc.TryGetValue("ObjValue", out var val))
                binaryRet = (byte[])val;

              logger.AddMessage(logger.GetStorageMessage("Name: {0}, Key: {1}, retrieved {2} b", SanitizeString(this.SessionId, DictionaryName), key == null ? "" : key, binaryRet != null ? binaryRet.Length : 0));
              result = SerializationWrapper.Deserialize<DataType>(binaryRet);
            }
          }

          return result;
        }
        catch (Exception ex)
        {
          // A missing key is expected dictionary behaviour, so it is rethrown without a critical
          // report.
          if (!(ex is KeyNotFoundException))
            StorageEvents.CriticalExceptionOccurred(ex);
          throw;
        }
      }
      // The setter puts without a condition, so it inserts or overwrites, unlike Add.
      set
      {
        try
        {
          var valAsBytes = PersistentBase.Serialize<DataType>(value);
          // Same size rule as Add: values over MAX_ITEM_SIZE are refused before any request.
          if (valAsBytes != null && valAsBytes.Length > MAX_ITEM_SIZE)
          {
            throw new ArgumentException(ITEM_TOO_LARGE);
          }

          using (DynamoDBTable conn = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Dictionaries)))
          {
            using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
            {
              logger.SetSessionId(this.SessionId);

              Document doc = new Document();
              doc["DictionaryName"] = DictionaryName;
              doc["ObjKey"] = key;
              if (valAsBytes == null)
              {
                doc["ObjValue"] = null;
              }
              else
              {
                doc["ObjValue"] = valAsBytes;
              }
              doc["Application"] = WebStorageUtil.GetApplicationName();
              doc["Expiration"] = WebStorageUtil.GetItemExpiration();
              doc["Created"] = System.DateTime.UtcNow;
              logger.AddMessage(logger.GetStorageMessage("Name: {0}, Key: {1}, writing {2} b", SanitizeString(this.SessionId, DictionaryName), key == null ? "" : key, valAsBytes != null ? valAsBytes.Length : 0));

              conn.GetTable().PutItem(doc);
            }
          }
        }
        catch (Exception ex)
        {
          if (ex is ArgumentException && ex.Message == ITEM_TOO_LARGE)
          {
            StorageEvents.ExceptionOccurred(ex);
          }
          else
          {
            StorageEvents.CriticalExceptionOccurred(ex);
          }
          throw;
        }
      }
    }

    /// <summary>
    /// Forwards to Add, so a duplicate key throws the same ArgumentException.
    /// </summary>
    public void Add(KeyValuePair<string, DataType> item)
    {
      Add(item.Key, item.Value);
    }

    /// <summary>
    /// Deletes one item per key, each in its own request.
    /// </summary>
    public void Clear()
    {
      // Keys is read once, then one delete per key; entries added after that read are not removed.
      using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
      {
        logger.SetSessionId(this.SessionId);
        logger.AddMessage(logger.GetStorageMessage("Name: {0}", SanitizeString(this.SessionId, DictionaryName)));

        foreach (string key in Keys)
        {
          Remove(key);
        }

        return;
      }
    }

    /// <summary>
    /// Throws NotSupportedException for any input.
    /// </summary>
    public bool Contains(KeyValuePair<string, DataType> item)
    {
      throw new NotSupportedException();
    }

    public void CopyTo(KeyValuePair<string, DataType>[] array, int arrayIndex)
    {
      if (array == null)
      {
        throw new ArgumentNullException();
      }
      // arrayIndex may equal array.Length; that leaves room only for an empty dictionary.
      if (arrayIndex < 0 || arrayIndex > array.Length)
      {
        throw new ArgumentOutOfRangeException();
      }

      // All entries are loaded before the capacity check, so the check uses the current count.
      List<KeyValuePair<string, DataType>> values = this.GetValues();
      // With an array of length 5 and arrayIndex 3, two entries fit; a third makes this throw.
      if (array.Length - arrayIndex < values.Count)
      {
        throw new ArgumentOutOfRangeException();
      }

      for (int i = 0; i < values.Count; i++)
      {
        array[arrayIndex++] = new KeyValuePair<string, DataType>(values[i].Key, values[i].Value);
      }
    }

    /// <summary>
    /// Counts with a Query rather than loading entries, but still reads every page on each call.
    /// </summary>
    public int Count
    {
      get
      {
        try
        {
          using (DynamoDBConnection conn = DynamoDBConnectionPool.GetConnection())
          {
            using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
            {
              logger.SetSessionId(this.SessionId);

              // get a list of everything
              QueryRequest request = new QueryRequest()
              {
                TableName = WebStorageUtil.GetRawTableName(WebStorageTable.Dictionaries),
                KeyConditions = new Dictionary<string, Condition>
                                  {
                                    { "DictionaryName", new Condition {ComparisonOperator = "EQ", AttributeValueList = new List<AttributeValue>() { new AttributeValue { S = DictionaryName }}} },
                 },
                Select = Select.COUNT,
                ConsistentRead = this.EnforceConsistentRead
              };

              // resp.Count covers only one page of the Query, so the pages are summed.
              int count = 0;
              Dictionary<string, AttributeValue> lastKey = null;
              bool moreResults;
              do
              {
                request.ExclusiveStartKey = lastKey;
                var resp = conn.GetConnection().Query(request);
                count += resp.Count;

                lastKey = resp.LastEvaluatedKey;
                moreResults = lastKey != null && lastKey.Count > 0;
              } while (moreResults);

              logger.AddMessage(logger.GetStorageMessage("Name: {0}, {1} values", SanitizeString(this.SessionId, DictionaryName), count));
              return count;

            }
          }
        }
        catch (Exception ex)
        {
          StorageEvents.CriticalExceptionOccurred(ex);
          throw;
        }
      }
    }

    /// <summary>
    /// Always false; writes go straight to the table.
    /// </summary>
    public bool IsReadOnly
    {
      get
      {
        return false;
      }
    }
    /// <summary>
    /// Throws NotSupportedException for any input.
    /// </summary>
    public bool Remove(KeyValuePair<string, DataType> item)
    {
      throw new NotSupportedException();
    }


    /// <summary>
    /// Loads every key and value, reading every page of the Query. It backs both CopyTo and
    /// enumeration.
    /// </summary>
    private List<KeyValuePair<string, DataType>> GetValues()
    {
      try
      {
        // get a list of everything
        using (DynamoDBConnection conn = DynamoDBConnectionPool.GetConnection())
        {
          using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(this.SessionId);

            // No projection is set, so each item carries ObjKey and ObjValue together.
            var request = new QueryRequest()
            {
              TableName = WebStorageUtil.GetRawTableName(WebStorageTable.Dictionaries),
              KeyConditions = new Dictionary<string, Condition>
                {
                  { "DictionaryName", new Condition { ComparisonOperator = "EQ", AttributeValueList = new List<AttributeValue> { new AttributeValue { S = DictionaryName } } } },
                },
              ConsistentRead = this.EnforceConsistentRead
            };

            var results = new List<KeyValuePair<string, DataType>>();
            Dictionary<string, AttributeValue> lastKey = null;
            bool moreResults;
            do
            {
              request.ExclusiveStartKey = lastKey;
              var resp = conn.GetConnection().Query(request);
              foreach (var item in resp.Items)
              {
                var key = item["ObjKey"].S;
                DataType val;
                // A missing ObjValue gives the default value, so every item still adds one pair.
                if (item.TryGetValue("ObjValue", out AttributeValue obj))
                {
                  val = SerializationWrapper.Deserialize<DataType>(obj.B);
                }
                else
                {
                  val = default(DataType);
                }

                results.Add(new KeyValuePair<string, DataType>(key, val));
              }

              lastKey = resp.LastEvaluatedKey;
              moreResults = lastKey != null && lastKey.Count > 0;
            } while (moreResults);
            logger.AddMessage(logger.GetStorageMessage("Name: {0}, {1} values", SanitizeString(this.SessionId, DictionaryName), results.Count));

            return results;
          }
        }
      }
      catch (Exception ex)
      {
        StorageEvents.CriticalExceptionOccurred(ex);
        throw;
      }
    }

    /// <summary>
    /// Enumerates a list loaded once when this is called, so later table changes do not affect an
    /// enumeration in progress.
    /// </summary>
    public IEnumerator<KeyValuePair<string, DataType>> GetEnumerator()
    {
      return GetValues().GetEnumerator();
    }

    /// <summary>
    /// The non-generic enumerator forwards to the generic one, so both load the same list.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator()
    {
      return this.GetEnumerator();
    }

    #endregion
  }
}
