/*
 * Stores a set of strings in the DynamoDB Sets table so that every web server using the same
 * session ID sees the same elements, implementing ISet<string> with one table item per element.
 * All items of a set share one SetName value, built from the application name, session ID and set
 * name, and hold the element string in Value, so a membership test is a key lookup and listing the
 * set is a query on SetName. Add and Remove use conditional writes to report whether anything
 * changed, bulk changes go out in one batch write, and the checks page through a query. Nothing is
 * cached, and four ISet members throw NotSupportedException.
 */
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.DynamoDBv2.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.WebAccess.WebStorage
{
  /// <summary>
  /// DynamoDB Legacy backend for the DynamoDBLegacyStorageSet object.
  /// </summary>
  internal class DynamoDBLegacyStorageSet : PersistentBase, ISet<String>
  {
    /// <summary>
    /// Retrieves the name of the set
    /// </summary>
    public string Name { get; private set; }
    /// <summary>
    /// Session ID shared by the servers; it is part of SetName, so sets with the same name in
    /// different sessions never share items.
    /// </summary>
    private string SessionId;
    /// <summary>
    /// Partition value for all elements of this set: application "shop", session "abc" and name
    /// "cart" give "shop:abc-cart". It is rebuilt on each access from GetApplicationName, so all
    /// servers must report the same application name to reach the same items.
    /// </summary>
    private string SetName { get { return WebStorageUtil.GetApplicationName() + ":" + this.SessionId + "-" + this.Name; } }

    /// <summary>
    /// Only stores the identifiers, with the name kept as given, so case matters in SetName; no
    /// table access happens until a member is called.
    /// </summary>
    public DynamoDBLegacyStorageSet(string sessionId, string name)
    {
      this.SessionId = sessionId;
      Name = name;
    }

    /// <summary>
    /// Writes one item for the element on condition that no item with this SetName and Value
    /// already exists, so an existing element is left untouched and TryPutItem returns false, while
    /// a new element returns true, as ISet.Add expects.
    /// </summary>
    public bool Add(string item)
    {
      try
      {
        using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Sets)))
        {
          using (var logger = new PersistentBase.PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(SessionId);
            logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

            Document doc = new Document();
            doc["SetName"] = SetName;
            doc["Value"] = item;
            doc["Application"] = WebStorageUtil.GetApplicationName();
            // Expiration comes from the shared web-storage settings and is written only when the
            // element is first added, since a repeated Add writes nothing.
            doc["Expiration"] = WebStorageUtil.GetItemExpiration();

            doc["Created"] = DateTime.UtcNow;

            PutItemOperationConfig config = new PutItemOperationConfig();
            config.ConditionalExpression = new Expression();
            // Value is a DynamoDB reserved word, so the condition refers to it through the #v
            // placeholder mapped on the next line.
            config.ConditionalExpression.ExpressionStatement = "attribute_not_exists(#v)";
            config.ConditionalExpression.ExpressionAttributeNames.Add("#v", "Value");
            config.ReturnValues = ReturnValues.None;
            return table.GetTable().TryPutItem(doc, config);
          }
        }
      }
      catch (Exception ex)
      {
        // Failures are reported as critical through StorageEvents, then rethrown with throw so the
        // caller still sees the original stack trace.
        StorageEvents.CriticalExceptionOccurred(ex);
        throw;
      }
    }

    /// <summary>
    /// Removes the listed elements with one batch of deletes, without reading the set first.
    /// </summary>
    public void ExceptWith(IEnumerable<string> other)
    {
      try
      {
        using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Sets)))
        {
          using (var logger = new PersistentBase.PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(SessionId);
            logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

            // Deletes are batched, so strings that are not in the set are ignored rather than
            // reported. A batch may not hold the same key twice, so repeated strings are sent once.
            var batchWrite = table.GetTable().CreateBatchWrite();
            foreach (var record in other.Distinct())
            {
              Document doc = new Document();
              doc["SetName"] = SetName;
              doc["Value"] = record;

              batchWrite.AddItemToDelete(doc);
            }
            // Deletes reach the table only here, after the whole of other has been enumerated.
            batchWrite.Execute();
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
    /// Keeps only stored elements that also appear in other: it pages through every item of the set
    /// and queues a delete for each one whose Value is not in other, then sends the batch once.
    /// Example: set {a, b, c} with other {b, d} deletes a and c, and d is never added.
    /// </summary>
    public void IntersectWith(IEnumerable<string> other)
    {
      try
      {
        using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Sets)))
        {
          using (var logger = new PersistentBase.PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(SessionId);
            logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

            QueryFilter filter = new QueryFilter();
            // This single SetName condition selects the whole set; only SetName and Value are
            // fetched because together they identify the item to delete.
            filter.AddCondition("SetName", QueryOperator.Equal, new System.Collections.Generic.List<AttributeValue>() { new AttributeValue(this.SetName), });

            var config = new QueryOperationConfig()
            {
              AttributesToGet = new System.Collections.Generic.List<string>()
              {
                "SetName",
                "Value",
              },
              Select = SelectValues.SpecificAttributes,
              Filter = filter,
            };

            Search search = table.GetTable().Query(config);
            var batchWrite = table.GetTable().CreateBatchWrite();

            // GetNextSet returns one page of results; the loop repeats until IsDone reports that
            // the last page has been read.
            do
            {
              foreach (var record in search.GetNextSet())
              {
                // Enumerable.Contains scans other from the start for each stored record unless
                // other is a collection with its own Contains, so a lazy sequence is re-enumerated
                // once per record.
                if (!other.Contains(record["Value"].AsString()))
                {
                  // The queried record already carries SetName and Value, so it is handed straight
                  // to the delete.
                  batchWrite.AddItemToDelete(record);
                }
              }
            } while (!search.IsDone);

            batchWrite.Execute();
          }
        }
      }
      catch (Exception ex)
      {

        StorageEvents.CriticalExceptionOccurred(ex);
        throw;
      }
    }

    public bool IsProperSubsetOf(IEnumerable<string> other)
    {
      // The count check runs first so SubsetCheck's full query is skipped when the set cannot be
      // smaller than other. Only distinct elements of other count, so duplicates don't inflate it.
      if (this.Count >= other.Distinct().Count())
        return false;

      // Reached only when the set is smaller than the distinct values of other, so if every stored
      // value is in other the subset is necessarily proper.
      return SubsetCheck(other);
    }

    /// <summary>
    /// Returns false at the first stored value not found in other and reads no further pages; an
    /// empty set returns true because the loop finds nothing to reject.
    /// </summary>
    private bool SubsetCheck(IEnumerable<string> other)
    {
      try
      {
        using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Sets)))
        {
          using (var logger = new PersistentBase.PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(SessionId);
            logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

            QueryFilter filter = new QueryFilter();
            filter.AddCondition("SetName", QueryOperator.Equal, new System.Collections.Generic.List<AttributeValue>() { new AttributeValue(this.SetName), });

            var config = new QueryOperationConfig()
            {
              AttributesToGet = new System.Collections.Generic.List<string>()
              {
                "SetName",
                "Value",
              },
              Select = SelectValues.SpecificAttributes,
              Filter = filter,
            };

            Search search = table.GetTable().Query(config);

            do
            {
              foreach (var record in search.GetNextSet())
              {
                if (!other.Contains(record["Value"].AsString()))
                {
                  return false;
                }
              }
            } while (!search.IsDone);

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
    /// Throws on every call, as do IsSupersetOf, SetEquals and SymmetricExceptWith; callers working
    /// through ISet cannot use these members.
    /// </summary>
    public bool IsProperSupersetOf(IEnumerable<string> other)
    {
      throw new NotSupportedException();
    }

    public bool IsSubsetOf(IEnumerable<string> other)
    {
      // Quick size test before the full query: a stored set of 4 against an other of 3 values
      // returns false at once. Count itself queries every page of the set.
      if (this.Count > other.Count())
        return false;

      return SubsetCheck(other);
    }

    public bool IsSupersetOf(IEnumerable<string> other)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Returns true at the first stored value found in other, leaving later pages unread; an empty
    /// set, or one with no match by the last page, returns false.
    /// </summary>
    public bool Overlaps(IEnumerable<string> other)
    {
      try
      {
        using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Sets)))
        {
          using (var logger = new PersistentBase.PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(SessionId);
            logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

            QueryFilter filter = new QueryFilter();
            filter.AddCondition("SetName", QueryOperator.Equal, new System.Collections.Generic.List<AttributeValue>() { new AttributeValue(this.SetName), });

            var config = new QueryOperationConfig()
            {
              AttributesToGet = new System.Collections.Generic.List<string>()
              {
                "SetName",
                "Value",
              },
              Select = SelectValues.SpecificAttributes,
              Filter = filter,
            };

            Search search = table.GetTable().Query(config);

            do
            {
              foreach (var record in search.GetNextSet())
              {
                if (other.Contains(record["Value"].AsString()))
                {
                  return true;
                }
              }
            } while (!search.IsDone);

            return false;
          }
        }
      }
      catch (Exception ex)
      {
        StorageEvents.CriticalExceptionOccurred(ex);
        throw;
      }
    }

    public bool SetEquals(IEnumerable<string> other)
    {
      throw new NotSupportedException();
    }

    public void SymmetricExceptWith(IEnumerable<string> other)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Puts each distinct value without a condition, so a value already in the set is overwritten
    /// with a fresh Expiration and Created time rather than skipped.
    /// </summary>
    public void UnionWith(IEnumerable<string> other)
    {
      try
      {
        using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Sets)))
        {
          using (var logger = new PersistentBase.PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(SessionId);
            logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

            var batchWrite = table.GetTable().CreateBatchWrite();

            // A batch may not hold the same key twice, so repeated strings are sent once.
            foreach (var record in other.Distinct())
            {
              Document doc = new Document();
              doc["SetName"] = SetName;
              doc["Value"] = record;
              doc["Application"] = WebStorageUtil.GetApplicationName();
              doc["Expiration"] = WebStorageUtil.GetItemExpiration();

              doc["Created"] = DateTime.UtcNow;

              batchWrite.AddDocumentToPut(doc);
            }

            // All puts are sent in this one Execute; nothing is checked against the stored set
            // beforehand.
            batchWrite.Execute();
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
    /// ICollection.Add has no return value, so the result of Add is dropped and adding an existing
    /// value passes silently.
    /// </summary>
    void ICollection<String>.Add(String item)
    {
      this.Add(item);
    }

    /// <summary>
    /// Pages through every item of this set, queues a delete for each, then sends one batch; other
    /// sets in the same table keep their items because only this SetName is queried.
    /// </summary>
    public void Clear()
    {
      try
      {
        using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Sets)))
        {
          using (var logger = new PersistentBase.PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(SessionId);
            logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

            QueryFilter filter = new QueryFilter();
            filter.AddCondition("SetName", QueryOperator.Equal, new System.Collections.Generic.List<AttributeValue>() { new AttributeValue(this.SetName), });

            var config = new QueryOperationConfig()
            {
              AttributesToGet = new System.Collections.Generic.List<string>()
              {
                "SetName",
                "Value",
              },
              Select = SelectValues.SpecificAttributes,
              Filter = filter,
            };

            Search search = table.GetTable().Query(config);
            var batchWrite = table.GetTable().CreateBatchWrite();

            do
            {
              foreach (var record in search.GetNextSet())
              {
                batchWrite.AddItemToDelete(record);
              }
            } while (!search.IsDone);

            batchWrite.Execute();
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
    /// Asks only for the number of items matching both SetName and Value, so no attribute data
    /// comes back. Since SetName and Value identify an item, the count is 0 or 1, and 1 means the
    /// element is stored.
    /// </summary>
    public bool Contains(string item)
    {
      try
      {
        using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Sets)))
        {
          using (var logger = new PersistentBase.PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(SessionId);
            logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

            QueryFilter filter = new QueryFilter();
            filter.AddCondition("SetName", QueryOperator.Equal, new System.Collections.Generic.List<AttributeValue>() { new AttributeValue(this.SetName), });
            filter.AddCondition("Value", QueryOperator.Equal, new System.Collections.Generic.List<AttributeValue>() { new AttributeValue(item), });

            var config = new QueryOperationConfig()
            {
              AttributesToGet = new System.Collections.Generic.List<string>(),
              Select = SelectValues.Count,
              Filter = filter,
            };

            Search search = table.GetTable().Query(config);

            return search.Count == 1;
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
    /// Follows the ICollection.CopyTo checks; arrayIndex may equal array.Length, which fits only an
    /// empty set. Example: array length 5, arrayIndex 3 and three stored values leave room for 2,
    /// so it throws ArgumentOutOfRangeException.
    /// </summary>
    public void CopyTo(string[] array, int arrayIndex)
    {
      if (array == null)
        throw new System.ArgumentNullException();

      if (arrayIndex < 0 || arrayIndex > array.Length)
        throw new System.ArgumentOutOfRangeException();

      // The values are read once, so the room check and the copy use the same snapshot of the set.
      var values = GetValues();

      if ((array.Length - arrayIndex) < values.Count)
        throw new System.ArgumentOutOfRangeException();

      for (int i = 0; i < values.Count; i++)
      {
        array[arrayIndex++] = values[i];
      }
    }

    /// <summary>
    /// Runs a full query of the set on each read, as there is no cached size; IsSubsetOf and
    /// IsProperSubsetOf both call it.
    /// </summary>
    public int Count
    {
      get
      {
        try
        {
          using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Sets)))
          {
            using (var logger = new PersistentBase.PerformanceLogger(true, GetCurrentMethodName()))
            {
              logger.SetSessionId(SessionId);
              logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

              QueryFilter filter = new QueryFilter();
              filter.AddCondition("SetName", QueryOperator.Equal, new System.Collections.Generic.List<AttributeValue>() { new AttributeValue(this.SetName), });

              var config = new QueryOperationConfig()
              {
                AttributesToGet = new System.Collections.Generic.List<string>()
                {
                  "SetName",
                  "Value",
                },
                Select = SelectValues.SpecificAttributes,
                Filter = filter,
              };

              Search search = table.GetTable().Query(config);

              // Search.Count asks for one page only, so the keys of every page are read and
              // counted.
              return search.GetRemaining().Count;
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
    /// The set is always writable; every changing member writes straight to the table.
    /// </summary>
    public bool IsReadOnly
    {
      get { return false; }
    }

    /// <summary>
    /// Deletes the item for this SetName and Value on condition that its Value attribute exists,
    /// which holds only when the item is stored; a missing element fails the condition and
    /// TryDeleteItem returns false, a removed one returns true.
    /// </summary>
    public bool Remove(string item)
    {
      try
      {
        using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Sets)))
        {
          using (var logger = new PersistentBase.PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(SessionId);
            logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

            Document doc = new Document();
            doc["SetName"] = SetName;
            doc["Value"] = item;
            DeleteItemOperationConfig deleteConfig = new DeleteItemOperationConfig();
            deleteConfig.ConditionalExpression = new Expression();
            deleteConfig.ConditionalExpression.ExpressionStatement = "attribute_exists(#v)";
            deleteConfig.ConditionalExpression.ExpressionAttributeNames.Add("#v", "Value");
            deleteConfig.ReturnValues = ReturnValues.None;
            return table.GetTable().TryDeleteItem(doc, deleteConfig);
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
    /// Returns every element in query order as a new list, which CopyTo and GetEnumerator both use.
    /// </summary>
    private List<string> GetValues()
    {
      try
      {
        // This uses the low-level client and follows LastEvaluatedKey until every page is read.
        using (DynamoDBConnection connection = DynamoDBConnectionPool.GetConnection())
        {
          using (var logger = new PersistentBase.PerformanceLogger(true, GetCurrentMethodName()))
          {
            logger.SetSessionId(SessionId);
            logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

            var request = new QueryRequest
            {
              TableName = WebStorageUtil.GetRawTableName(WebStorageTable.Sets),
              KeyConditions = new System.Collections.Generic.Dictionary<string, Condition>
              {
                {
                  "SetName", new Condition
                  {
                    ComparisonOperator = Amazon.DynamoDBv2.ComparisonOperator.EQ,
                    AttributeValueList = new System.Collections.Generic.List<Amazon.DynamoDBv2.Model.AttributeValue>
                    {
                      new Amazon.DynamoDBv2.Model.AttributeValue { S = SetName },
                    }
                  }
                },
              },
            };

            List<string> values = new List<string>();
            Dictionary<string, AttributeValue> lastKey = null;
            bool moreResults;
            do
            {
              // Null on the first request starts at the beginning of the set; each later request
              // resumes after the last key of the previous page.
              request.ExclusiveStartKey = lastKey;
              QueryResponse response = connection.GetConnection().Query(request);

              foreach (var item in response.Items)
              {
                // Value holds the element as a string attribute, read through S.
                values.Add(item["Value"].S);
              }

              lastKey = response.LastEvaluatedKey;
              // An absent or empty LastEvaluatedKey marks the last page: a set spread over three
              // pages takes three requests, and only the third response comes back without a key.
              moreResults = lastKey != null && lastKey.Count > 0;
            } while (moreResults);

            return values;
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
    /// Enumerates a list fetched when the enumerator is created, so table changes made during
    /// enumeration are not seen.
    /// </summary>
    public IEnumerator<string> GetEnumerator()
    {
      return GetValues().GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return this.GetEnumerator();
    }
  }
}
