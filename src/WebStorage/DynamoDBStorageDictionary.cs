/*
 * Maps the IDictionary<string, DataType> contract onto a DynamoDB table. Each entry is one item:
 * the partition key PK is the name derived from the session id and dictionary name, the sort key
 * SK is the dictionary key, and ObjValue holds the serialized value. Single-key members (Add, the
 * indexer, ContainsKey, TryGetValue, Remove) issue one GetItem, PutItem or DeleteItem through a
 * pooled table wrapper. Whole-dictionary members (Keys, Values, Count, enumeration, CopyTo) run
 * paged PK-equality queries on a pooled connection, and Clear queries through the document model.
 * Nothing is cached between calls, so every member makes at least one request, each inside its own
 * disposed table or connection and a performance logger tagged with the session id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.DynamoDBv2.Model;

namespace Obnevio.WebAccess.WebStorage
{
  /// <summary>
  /// A dictionary for a specific dictionary name located specific session on
  /// AWS DynamoDB
  /// </summary>
  /// <typeparam name="DataType">We assume it is serializable</typeparam>
  internal class DynamoDBStorageDictionary<DataType> : PersistentBase, IDictionary<string, DataType>
  {
    /// <summary>
    /// The name of the dictionary
    /// </summary>
    public string DictionaryName { get; private set; }

    /// <summary>
    /// The session id that this dictionary belongs to
    /// </summary>
    public string SessionId { get; private set; }

    /// <summary>
    /// Flag if this dictionary should use consistent read from AWS.
    /// </summary>
    public bool EnforceConsistentRead { get; private set; }

    /// <summary>
    /// Constructor
    /// </summary>
    public DynamoDBStorageDictionary(string sessionId, string dictName, bool enforceConsistentRead)
    {
      SessionId = sessionId;
      // Every item this instance reads or writes uses this derived value as PK, so it depends on
      // both the dictionary name and the session id; two instances built with the same pair
      // address the same items.
      DictionaryName = WebStorageUtil.GetDictionaryKey(dictName, sessionId);
      // Read by every GetItem and low-level query below as its ConsistentRead flag; Clear does not
      // use it.
      EnforceConsistentRead = enforceConsistentRead;
    }

    /// <summary>
    /// Has the Dictionary.Add contract: it inserts only when the key has no stored value and throws
    /// ArgumentException otherwise, whereas the indexer setter overwrites.
    /// </summary>
    public void Add(string key, DataType value)
    {
      try
      {
        // Serialization runs before a table is taken from the pool, so a value that cannot be
        // serialized fails in the outer catch without any request being sent.
        var serialized = Serialize(value);

        using (var table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
        using (var performanceLogger = new PerformanceLogger(true, this.GetCurrentMethodName()))
        {
          performanceLogger.SetSessionId(SessionId);
          var document = new Document();
          document["PK"] = DictionaryName;
          document["SK"] = key;
          // A null serialization result is written as a null ObjValue and is logged as 0 bytes at
          // the size calculation below.
          if (serialized == null)
          {
            document["ObjValue"] = null;
          }
          else
          {
            document["ObjValue"] = serialized;
          }

          // The indexer setter makes the same call, so items written by Add and by the setter
          // carry the same extra attributes.
          WebStorageUtil.AddCommonAttributes(document, SessionId);

          var putItemOperationConfig = new PutItemOperationConfig();
          putItemOperationConfig.ExpectedState = new ExpectedState();
          // ExpectedValue(false) makes the put conditional on ObjValue not existing on the item
          // with this PK and SK, so an existing entry is never replaced by Add.
          putItemOperationConfig.ExpectedState.ExpectedValues = new Dictionary<string, ExpectedValue>
          {
            { "ObjValue", new ExpectedValue(false) }
          };
          // No old attributes are requested, because the conditional check alone decides whether
          // the key was already present.
          putItemOperationConfig.ReturnValues = ReturnValues.None;

          var objectSize = serialized != null ? serialized.Length : 0;
          performanceLogger.AddMessage(performanceLogger.GetStorageMessage("Name: {0}, Key: {1}, writing {2} b", SanitizeString(SessionId, DictionaryName), key, objectSize));

          try
          {
            table.GetTable().PutItem(document, putItemOperationConfig);
          }
          catch (ConditionalCheckFailedException e)
          {
            // if item already exists we cant put it 
            performanceLogger.AddMessage(performanceLogger.GetStorageMessage("Item already existed. Name: {0}, key: {1}", SanitizeString(SessionId, DictionaryName), key));
            // The failed condition becomes the exception type and message that Dictionary.Add uses
            // for duplicates. The outer catch still reports it to StorageEvents before rethrowing.
            throw new ArgumentException("An element with the same key already exists in the Dictionary<TKey, TValue>", e);
          }
        }
      }
      catch (Exception ex)
      {
        StorageEvents.CriticalExceptionOccurred(ex);
        // A bare throw rethrows the original exception with its stack trace after it has been
        // reported.
        throw;
      }
    }
    
    public bool ContainsKey(string key)
    {
      try
      {
        using (var table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
        using (var performanceLogger = new PerformanceLogger(true, this.GetCurrentMethodName()))
        {
          performanceLogger.SetSessionId(SessionId);
          // first check if item exists with low read required
          var getItemOperationConfig = new GetItemOperationConfig();
          getItemOperationConfig.ConsistentRead = true;
          // Only the sort key is projected, so the stored value is not transferred just to test
          // for presence.
          getItemOperationConfig.AttributesToGet = new List<string>{
            "SK"
          };
          // Assigned after the earlier ConsistentRead line, so the constructor's flag decides the
          // read consistency.
          getItemOperationConfig.ConsistentRead = this.EnforceConsistentRead;
          var item = table.GetTable().GetItem(DictionaryName, key, getItemOperationConfig);

          // GetItem returns null when no item has this PK and SK, which is the only case that
          // yields false.
          if (item == null)
          {
            performanceLogger.AddMessage(performanceLogger.GetStorageMessage("False. Name: {0}, key: {1}", SanitizeString(SessionId, DictionaryName), key));
            return false;
          }

          performanceLogger.AddMessage(performanceLogger.GetStorageMessage("True. Name: {0}, key: {1}", SanitizeString(SessionId, DictionaryName), key));
          return true;
        }
      }
      catch (Exception ex)
      {
        StorageEvents.CriticalExceptionOccurred(ex);
        throw;
      }
    }

    /// <summary>
    /// Returns a new List built from every SK in this dictionary's partition. Edits to that list
    /// are not written back, and later table changes do not appear in it.
    /// </summary>
    public ICollection<string> Keys
    {
      get
      {
        using (var connection = DynamoDBConnectionPool.GetConnection())
        using (var performanceLogger = new PerformanceLogger(true, this.GetCurrentMethodName()))
        {
          performanceLogger.SetSessionId(SessionId);
          var queryreq = new QueryRequest
          {
            TableName = WebStorageUtil.GetRawTableName(WebStorageTable.Storage),
            KeyConditions = new Dictionary<string, Condition>
            {
              {
                "PK", new Condition()
                {
                  ComparisonOperator = "EQ",
                  AttributeValueList = new List<AttributeValue>
                  {
                    new AttributeValue{ S = DictionaryName }
                  }
                }
              }
            },
            AttributesToGet = new List<string>() { "SK" },
            ConsistentRead = this.EnforceConsistentRead
          };

          // Each Query call returns one page of results, so LastEvaluatedKey is followed until
          // every page has been read.
          var keys = new List<string>();
          // A null ExclusiveStartKey on the first request starts the query at the beginning of the
          // partition.
          Dictionary<string, AttributeValue> lastKey = null;
          bool moreResults;
          do
          {
            queryreq.ExclusiveStartKey = lastKey;
            var response = connection.GetConnection().Query(queryreq);

            foreach (var item in response.Items)
            {
              // Keys are stored as string sort keys, so the S member holds the dictionary key.
              var key = item["SK"].S;
              keys.Add(key);
            }

            lastKey = response.LastEvaluatedKey;
            // The loop ends when DynamoDB returns no LastEvaluatedKey or an empty one. For
            // example, a partition spread over three pages takes three Query calls, and only the
            // third returns no key.
            moreResults = lastKey != null && lastKey.Count > 0;
          } while (moreResults);

          performanceLogger.AddMessage(performanceLogger.GetStorageMessage("Contains {0} keys, Name: {1}", keys.Count, SanitizeString(SessionId, DictionaryName)));

          return keys;
        }
      }
    }

    /// <summary>
    /// Returns true only when an item existed and was deleted, matching IDictionary.Remove.
    /// </summary>
    public bool Remove(string key)
    {
      using (var table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
      using (var performanceLogger = new PerformanceLogger(true, this.GetCurrentMethodName()))
      {
        performanceLogger.SetSessionId(SessionId);
        // delete item
        Document document = new Document();
        document["PK"] = DictionaryName;
        document["SK"] = key;
        var delopconfig = new DeleteItemOperationConfig
        {
          ReturnValues = ReturnValues.AllOldAttributes
        };
        // The condition attribute_exists on SK makes the delete fail when no item has this PK and
        // SK, and TryDeleteItem reports that failure as false instead of throwing.
        delopconfig.ConditionalExpression = new Expression();
        delopconfig.ConditionalExpression.ExpressionStatement = "attribute_exists(#v)";
        // The #v placeholder stands for the SK attribute name inside the condition expression.
        delopconfig.ConditionalExpression.ExpressionAttributeNames.Add("#v", "SK");
        delopconfig.ReturnValues = ReturnValues.None;

        if (table.GetTable().TryDeleteItem(document, delopconfig))
        {
          performanceLogger.AddMessage(performanceLogger.GetStorageMessage("Deleted. Name: {0}, key: {1}", SanitizeString(SessionId, DictionaryName), key));
          return true;
        }

        performanceLogger.AddMessage(performanceLogger.GetStorageMessage("False. Name: {0}, key: {1}", SanitizeString(SessionId, DictionaryName), key));
        return false;
      }
    }

    /// <summary>
    /// Makes a single GetItem that fetches only ObjValue. A missing item sets value to
    /// default(DataType) and returns false without throwing.
    /// </summary>
    public bool TryGetValue(string key, out DataType value)
    {
      try
      {
        using (var table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
        using (var performanceLogger = new PerformanceLogger(true, this.GetCurrentMethodName()))
        {
          performanceLogger.SetSessionId(SessionId);
          var getItemOperationConfig = new GetItemOperationConfig();
          getItemOperationConfig.AttributesToGet = new List<string>{
            "ObjValue"
          };
          getItemOperationConfig.ConsistentRead = this.EnforceConsistentRead;

          var item = table.GetTable().GetItem(DictionaryName, key, getItemOperationConfig);

          if (item == null)
          {
            performanceLogger.AddMessage(performanceLogger.GetStorageMessage("False, Name: {0}, Key: {1}", SanitizeString(SessionId, DictionaryName), key));
            value = default(DataType);
            return false;
          }
          else
          {
            byte[] objValue = null;
            // If the item exists but has no ObjValue, objValue stays null and is still passed to
            // the deserializer, and the method still returns true.
            if (item.TryGetValue("ObjValue", out var objValueRaw))
            {
              // Uses the SDK's explicit conversion from a document-model entry to byte[].
              objValue = (byte[])objValueRaw;
            }
            int objectSize = objValue != null ? objValue.Length : 0;
            performanceLogger.AddMessage(performanceLogger.GetStorageMessage("True, Name: {0}, Key: {1}, retrieved {2} b", SanitizeString(SessionId, DictionaryName), key, objectSize));

            value = SerializationWrapper.Deserialize<DataType>(objValue);
            return true;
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
    /// Returns a new list holding the deserialized value of every item in the partition, in the
    /// order the query returns them. Keys runs a separate query, so the two collections line up
    /// only when nothing changes between the calls.
    /// </summary>
    public ICollection<DataType> Values
    {
      get
      {
        using (var connection = DynamoDBConnectionPool.GetConnection())
        using (var performanceLogger = new PerformanceLogger(true, this.GetCurrentMethodName()))
        {
          performanceLogger.SetSessionId(SessionId);
          var queryreq = new QueryRequest
          {
            TableName = WebStorageUtil.GetRawTableName(WebStorageTable.Storage),
            KeyConditions = new Dictionary<string, Condition>
            {
              {
                "PK", new Condition()
                {
                  ComparisonOperator = "EQ",
                  AttributeValueList = new List<AttributeValue>
                  {
                    new AttributeValue{ S = DictionaryName }
                  }
                }
              }
            },
            AttributesToGet = new List<string>() { "PK", "SK", "ObjValue" },
            ConsistentRead = this.EnforceConsistentRead
          };

          // Because a single QueryRequest can't fetch more than 1MB of Dynamo's data,
          // we loop with QueryResponse.LastEvaluatedKey
          var values = new List<DataType>();
          Dictionary<string, AttributeValue> lastKey = null;
          bool moreResults;
          do
          {
            queryreq.ExclusiveStartKey = lastKey;
            var response = connection.GetConnection().Query(queryreq);
            foreach (var item in response.Items)
            {
              if (item.TryGetValue("ObjValue", out var objValueRaw))
              {
                // Low-level query items are AttributeValue objects, so the binary payload is taken
                // from the B member rather than converted to byte[] as in TryGetValue.
                var data = SerializationWrapper.Deserialize<DataType>(objValueRaw.B);
                values.Add(data);
              }
              else
              {
                // An item without ObjValue still contributes default(DataType), so the number of
                // values equals the number of items read.
                values.Add(default(DataType));
              }

            }

            lastKey = response.LastEvaluatedKey;
            moreResults = lastKey != null && lastKey.Count > 0;
          } while (moreResults);

          performanceLogger.AddMessage(performanceLogger.GetStorageMessage("Contains {0} values, Name: {1}", values.Count, SanitizeString(SessionId, DictionaryName)));

          return values;
        }
      }
    }

    /// <summary>
    /// The getter throws KeyNotFoundException for a missing item; the setter adds or overwrites
    /// without a condition.
    /// </summary>
    public DataType this[string key]
    {
      get
      {
        try
        {
          using (var table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
          using (var performanceLogger = new PerformanceLogger(true, this.GetCurrentMethodName()))
          {
            performanceLogger.SetSessionId(SessionId);
            var getItemOperationConfig = new GetItemOperationConfig();
            getItemOperationConfig.AttributesToGet = new List<string>{
              "ObjValue"
            };
            getItemOperationConfig.ConsistentRead = this.EnforceConsistentRead;

            var item = table.GetTable().GetItem(DictionaryName, key, getItemOperationConfig);

            if (item == null)
            {
              // key ?? "N/A" keeps the log message readable when the key is null.
              performanceLogger.AddMessage(performanceLogger.GetStorageMessage("Key not found. Name: {0}, Key: {1}", SanitizeString(SessionId, DictionaryName), key ?? "N/A"));
              throw new System.Collections.Generic.KeyNotFoundException("key");
            }
            else
            {
              byte[] objValue = null;
              if (item.TryGetValue("ObjValue", out var objValueRaw))
              {
                // Same conversion as TryGetValue, so an item without ObjValue deserializes from
                // null instead of throwing KeyNotFoundException.
                objValue = (byte[])objValueRaw;
              }
              int objectSize = objValue != null ? objValue.Length : 0;
              performanceLogger.AddMessage(performanceLogger.GetStorageMessage("Name: {0}, Key: {1}, retrieved {2} b", SanitizeString(SessionId, DictionaryName), key ?? "N/A", objectSize));
              return SerializationWrapper.Deserialize<DataType>(objValue);
            }
          }
        }
        catch (Exception ex)
        {
          // A missing key is an ordinary IDictionary outcome, so only other exceptions are
          // reported to StorageEvents; all exceptions are rethrown.
          if (!(ex is System.Collections.Generic.KeyNotFoundException))
          {
            StorageEvents.CriticalExceptionOccurred(ex);
          }
          throw;
        }
      }
      set
      {
        try
        {
          var serialized = Serialize(value);

          using (var table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
          using (var performanceLogger = new PerformanceLogger(true, this.GetCurrentMethodName()))
          {
            performanceLogger.SetSessionId(SessionId);
            var document = new Document();
            document["PK"] = DictionaryName;
            document["SK"] = key;
            if (serialized == null)
            {
              document["ObjValue"] = null;
            }
            else
            {
              document["ObjValue"] = serialized;
            }

            WebStorageUtil.AddCommonAttributes(document, SessionId);

            var objectSize = serialized != null ? serialized.Length : 0;
            performanceLogger.AddMessage(performanceLogger.GetStorageMessage("Name: {0}, Key: {1}, writing {2} b", SanitizeString(SessionId, DictionaryName), key ?? "N/A", objectSize));

            // The put has no condition, so it replaces any item with this PK and SK. This is the
            // difference from Add, which rejects existing entries.
            table.GetTable().PutItem(document);
          }
        }
        catch (Exception ex)
        {
          StorageEvents.CriticalExceptionOccurred(ex);
          throw;
        }
      }
    }

    public void Add(KeyValuePair<string, DataType> item)
    {
      // Forwards to Add, so a duplicate key throws ArgumentException here as well.
      Add(item.Key, item.Value);
    }

    /// <summary>
    /// Deletes every item in this dictionary's partition in two stages: it first collects all keys
    /// from a paged query, then issues one batch delete.
    /// </summary>
    public void Clear()
    {
      using (var table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
      using (var performanceLogger = new PerformanceLogger(true, this.GetCurrentMethodName()))
      {
        performanceLogger.SetSessionId(SessionId);
        performanceLogger.AddMessage(performanceLogger.GetStorageMessage("Name: {0}", SanitizeString(SessionId, DictionaryName)));

        // Load the key of all session items in this session with a query
        var queryFilter = new QueryFilter();
        // PK equality is the only condition, so the query reaches every item of this dictionary
        // and no other.
        queryFilter.AddCondition("PK", QueryOperator.Equal, new List<AttributeValue> { new AttributeValue(DictionaryName) });
        var queryConfig = new QueryOperationConfig();
        queryConfig.AttributesToGet = new List<string> { "PK", "SK" };
        // This query always uses an eventually consistent read and ignores EnforceConsistentRead.
        queryConfig.ConsistentRead = false;
        // Only PK and SK are selected, which is all that is needed to name an item for deletion.
        queryConfig.Select = SelectValues.SpecificAttributes;
        queryConfig.Filter = queryFilter;
        var search = table.GetTable().Query(queryConfig);

        // Batch delete all keys: https://docs.aws.amazon.com/sdk-for-net/v2/developer-guide/LowLevelDotNetWorkingStructuredData.html#LowLevelDotNetBatchWrite
        var batchWrite = table.GetTable().CreateBatchWrite();
        int count = 0;
        // GetNextSet reads one page per pass, and IsDone ends the loop after the last page; each
        // result document is queued as a delete.
        do
        {
          foreach (var result in search.GetNextSet())
          {
            batchWrite.AddItemToDelete(result);
            count++;
          }
        } while (!search.IsDone);

        // When the partition is empty, Execute is skipped and no batch request is sent.
        if (count > 0)
        {
          batchWrite.Execute();

          performanceLogger.AddMessage(performanceLogger.GetStorageMessage("Name: {0}, deleted {1} values", SanitizeString(SessionId, DictionaryName), count));
        }
      }
    }

    public bool Contains(KeyValuePair<string, DataType> item)
    {
      // Throws for every pair, so key and value comparison on pairs is unsupported; use
      // TryGetValue or ContainsKey.
      throw new NotSupportedException();
    }

    public void CopyTo(KeyValuePair<string, DataType>[] array, int arrayIndex)
    {
      if (array == null)
      {
        throw new ArgumentNullException();
      }

      // arrayIndex may equal array.Length, which succeeds only when the dictionary turns out to be
      // empty.
      if (arrayIndex < 0 || arrayIndex > array.Length)
      {
        throw new ArgumentOutOfRangeException();
      }

      // All entries are fetched once, so the capacity check and the copy below use the same
      // snapshot.
      var values = GetValues();
      // For example, with array length 10, arrayIndex 8 and three stored entries, 2 < 3 throws
      // before any element is written.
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
    /// Counts the items in this dictionary's partition without reading their values.
    /// </summary>
    public int Count
    {
      get
      {
        try
        {
          using (var connection = DynamoDBConnectionPool.GetConnection())
          using (var performanceLogger = new PerformanceLogger(true, this.GetCurrentMethodName()))
          {
            performanceLogger.SetSessionId(SessionId);
            var queryreq = new QueryRequest
            {
              TableName = WebStorageUtil.GetRawTableName(WebStorageTable.Storage),
              KeyConditions = new Dictionary<string, Condition>
              {
                {
                  "PK", new Condition()
                  {
                    ComparisonOperator = "EQ",
                    AttributeValueList = new List<AttributeValue>
                    {
                      new AttributeValue{ S = DictionaryName }
                    }
                  }
                }
              },
              Select = Amazon.DynamoDBv2.Select.COUNT,
              ConsistentRead = this.EnforceConsistentRead
            };

            // Count is summed over every response page.
            int count = 0;
            Dictionary<string, AttributeValue> lastKey = null;
            bool moreResults;
            do
            {
              queryreq.ExclusiveStartKey = lastKey;
              var response = connection.GetConnection().Query(queryreq);
              // Each page reports its own count, and these are summed. For example, pages of 1000
              // and 250 items give 1250.
              count += response.Count;

              lastKey = response.LastEvaluatedKey;
              moreResults = lastKey != null && lastKey.Count > 0;
            } while (moreResults);

            performanceLogger.AddMessage(performanceLogger.GetStorageMessage("Name: {0}, {1} values", SanitizeString(SessionId, DictionaryName), count));

            return count;
          }
        }
        catch (Exception ex)
        {
          StorageEvents.CriticalExceptionOccurred(ex);
          throw;
        }
      }
    }

    public bool IsReadOnly
    {
      get
      {
        // Always false, because every mutating member writes through to the table.
        return false;
      }
    }

    public bool Remove(KeyValuePair<string, DataType> item)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Builds a snapshot of every key and deserialized value pair by paging through the partition.
    /// It backs CopyTo and both enumerators.
    /// </summary>
    private List<KeyValuePair<string, DataType>> GetValues()
    {
      try
      {
        using (var connection = DynamoDBConnectionPool.GetConnection())
        using (var performanceLogger = new PerformanceLogger(true, this.GetCurrentMethodName()))
        {
          performanceLogger.SetSessionId(SessionId);
          var queryreq = new QueryRequest
          {
            TableName = WebStorageUtil.GetRawTableName(WebStorageTable.Storage),
            KeyConditions = new Dictionary<string, Condition>
            {
              {
                "PK", new Condition()
                {
                  ComparisonOperator = "EQ",
                  AttributeValueList = new List<AttributeValue>
                  {
                    new AttributeValue{ S = DictionaryName }
                  }
                }
              }
            },
            AttributesToGet = new List<string>() { "PK", "SK", "ObjValue" },
            ConsistentRead = this.EnforceConsistentRead
          };

          // Entries are read from every query page; an entry missing ObjValue gets the default
          // value.
          var values = new List<KeyValuePair<string, DataType>>();
          Dictionary<string, AttributeValue> lastKey = null;
          bool moreResults;
          do
          {
            queryreq.ExclusiveStartKey = lastKey;
            var response = connection.GetConnection().Query(queryreq);

            foreach (var item in response.Items)
            {
              // The pair's key comes from the string sort key, the same source that Keys uses.
              var key = item["SK"].S;
              DataType data;
              if (item.TryGetValue("ObjValue", out var objValueRaw))
              {
                data = SerializationWrapper.Deserialize<DataType>(objValueRaw.B);
              }
              else
              {
                data = default(DataType);
              }
              values.Add(new KeyValuePair<string, DataType>(key, data));
            }

            lastKey = response.LastEvaluatedKey;
            moreResults = lastKey != null && lastKey.Count > 0;
          } while (moreResults);

          performanceLogger.AddMessage(performanceLogger.GetStorageMessage("Name: {0}, {1} values", SanitizeString(SessionId, DictionaryName), values.Count));

          return values;
        }
      }
      catch (Exception ex)
      {
        StorageEvents.CriticalExceptionOccurred(ex);
        throw;
      }
    }

    public IEnumerator<KeyValuePair<string, DataType>> GetEnumerator()
    {
      // Enumerates a list loaded in full before the first MoveNext. Changing the dictionary during
      // enumeration therefore does not throw and does not affect the items already loaded.
      return GetValues().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      // The non-generic enumerator forwards to the generic one, so both read the same snapshot.
      return GetEnumerator();
    }
  }
}
