/*
 * Presents a set of strings kept in a DynamoDB table, one item per member. The set key derived
 * from name and session is the partition key PK, and the member string is the sort key SK. Nothing
 * is cached: each operation borrows a pooled table, logs under the session and works directly on
 * the stored items. Adds and removes use conditional puts and deletes, bulk changes use batch
 * writes, and reads page through a query on PK. Most reads use the document model's Search;
 * GetValues issues low-level QueryRequests that follow LastEvaluatedKey. Failures are reported to
 * StorageEvents and rethrown.
 */
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.DynamoDBv2.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.WebAccess.WebStorage
{
	class DynamoDBStorageSet : PersistentBase, ISet<string>
	{
		private string SessionId { get; }
		
		public string Name { get; private set; }
		/// <summary>
		/// Recomputed on each use from Name and SessionId; every item of this set carries it as PK.
		/// </summary>
		private string SetName => WebStorageUtil.GetSetKey(Name, SessionId);

		public DynamoDBStorageSet(string sessionId, string name)
		{
			SessionId = sessionId;
			Name = name;
		}
		public bool Add(string item)
		{
			try
			{
				// The pooled table and the logger are disposed at the end of the call by using,
				// including when the put throws.
				using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
				{
					using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
					{
						logger.SetSessionId(SessionId);
						logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

						Document update = new Document();
						update["PK"] = SetName;
						update["SK"] = item;
						WebStorageUtil.AddCommonAttributes(update, SessionId);

						// The condition fails when an item with this PK and SK already exists, so
						// TryPutItem returns false for an existing member and true for a new one,
						// the result ISet.Add expects.
						PutItemOperationConfig conditionalPut = new PutItemOperationConfig();
						conditionalPut.ConditionalExpression = new Expression();
						conditionalPut.ConditionalExpression.ExpressionStatement = "attribute_not_exists(#v)";
						conditionalPut.ConditionalExpression.ExpressionAttributeNames.Add("#v", "SK");
						conditionalPut.ReturnValues = ReturnValues.None;

						return table.GetTable().TryPutItem(update, conditionalPut);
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
		/// ICollection.Add returns nothing, so whether the member already existed is dropped.
		/// </summary>
		void ICollection<string>.Add(string item)
		{
			Add(item);
		}

		public void Clear()
		{
			try
			{
				using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
				{
					using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
					{
						logger.SetSessionId(SessionId);
						logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

						QueryFilter filter = new QueryFilter();
						filter.AddCondition("PK", QueryOperator.Equal, new List<AttributeValue>() { new AttributeValue(SetName) });

						QueryOperationConfig queryOperation = new QueryOperationConfig();
						// Only PK and SK are fetched, which is all AddItemToDelete needs to
						// identify each item.
						queryOperation.AttributesToGet = new List<string>() { "PK", "SK" };
						queryOperation.Select = SelectValues.SpecificAttributes;
						queryOperation.Filter = filter;
						Search setItems = table.GetTable().Query(queryOperation);
						int deleteCount = 0;
						DocumentBatchWrite deleteRequests = table.GetTable().CreateBatchWrite();
						do
						{
							// GetNextSet fetches one page per call; looping until IsDone collects
							// every page into the single batch, which runs only if something was
							// found.
							foreach (Document setItem in setItems.GetNextSet())
							{
								deleteRequests.AddItemToDelete(setItem);
								deleteCount++;
							}
						} while (!setItems.IsDone);

						if (deleteCount > 0)
						{
							deleteRequests.Execute();
							logger.AddMessage(logger.GetStorageMessage("SetName: {0}, deleted {1} values", SanitizeString(SessionId, SetName), deleteCount));
						}
					}
				}
			}
			catch (Exception ex)
			{
				StorageEvents.CriticalExceptionOccurred(ex);
				throw;
			}
		}

		public bool Contains(string item)
		{
			try
			{
				using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
				{
					using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
					{
						logger.SetSessionId(SessionId);
						logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));
						
						QueryFilter filter = new QueryFilter();
						filter.AddCondition("PK", QueryOperator.Equal, new List<AttributeValue>() { new AttributeValue(SetName) });
						filter.AddCondition("SK", QueryOperator.Equal, new List<AttributeValue>() { new AttributeValue(item) });

						QueryOperationConfig queryOperation = new QueryOperationConfig();
						queryOperation.AttributesToGet = new List<string>();
						queryOperation.Select = SelectValues.Count;
						queryOperation.Filter = filter;

						// Select Count fetches no attributes; a fixed PK and SK pair names at most
						// one item, so the result is 0 or 1.
						return table.GetTable().Query(queryOperation).Count == 1;
					}
				}
			}
			catch (Exception ex)
			{
				StorageEvents.CriticalExceptionOccurred(ex);
				throw;
			}
		}

		public void CopyTo(string[] array, int arrayIndex)
		{
			if (array == null)
			{
				throw new ArgumentNullException();
			}
			// arrayIndex equal to array.Length is accepted, so an empty set can be copied at the
			// very end of an array.
			if (arrayIndex < 0 || arrayIndex > array.Length)
			{
				throw new ArgumentOutOfRangeException();
			}

			List<string> values = GetValues();

			// Space is checked only after loading, since the member count is known only then:
			// array length 5, arrayIndex 3 and 3 members gives 2 < 3 and throws.
			if (array.Length - arrayIndex < values.Count)
			{
				throw new ArgumentOutOfRangeException();
			}

			for (int i = 0; i < values.Count; i++)
			{
				array[arrayIndex++] = values[i];
			}
		}

		/// <summary>
		/// Each read of Count runs a full paged query, so the subset checks pay for it before
		/// comparing any members.
		/// </summary>
		public int Count
		{
			get
			{
				try
				{
					using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
					{
						using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
						{
							logger.SetSessionId(SessionId);
							logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

							QueryFilter filter = new QueryFilter();
							filter.AddCondition("PK", QueryOperator.Equal, new List<AttributeValue>() { new AttributeValue(SetName) });

							QueryOperationConfig query = new QueryOperationConfig();
							query.AttributesToGet = new List<string>() { "PK", "SK" };
							query.Select = SelectValues.SpecificAttributes;
							query.Filter = filter;

							// Search.Count asks for one page only, so the keys of every page are
							// read and counted.
							return table.GetTable().Query(query).GetRemaining().Count;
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

		public bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		public bool Remove(string item)
		{
			try
			{
				using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
				{
					using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
					{
						logger.SetSessionId(SessionId);
						logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

						Document setItem = new Document();
						setItem["PK"] = SetName;
						// Only the key is needed for a delete, so no common attributes are added.
						setItem["SK"] = item;

						// The condition makes TryDeleteItem return false when no such member
						// exists, giving ISet.Remove its result without a prior read.
						DeleteItemOperationConfig conditionalDelete = new DeleteItemOperationConfig();
						conditionalDelete.ConditionalExpression = new Expression();
						conditionalDelete.ConditionalExpression.ExpressionStatement = "attribute_exists(#v)";
						conditionalDelete.ConditionalExpression.ExpressionAttributeNames.Add("#v", "SK");
						conditionalDelete.ReturnValues = ReturnValues.None;

						return table.GetTable().TryDeleteItem(setItem, conditionalDelete);
					}
				}
			}
			catch (Exception ex)
			{
				StorageEvents.CriticalExceptionOccurred(ex);
				throw;
			}
		}

		private List<string> GetValues()
		{
			try
			{
				// Uses a raw connection and QueryRequest with a key condition on PK instead of the
				// Search used by the other methods.
				using (DynamoDBConnection connection = DynamoDBConnectionPool.GetConnection())
				{
					using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
					{
						logger.SetSessionId(SessionId);
						logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

						QueryRequest request = new QueryRequest()
						{
							TableName = WebStorageUtil.GetRawTableName(WebStorageTable.Storage),
							KeyConditions = new Dictionary<string, Condition>()
						{
							{
								"PK",
								new Condition()
								{
									ComparisonOperator = Amazon.DynamoDBv2.ComparisonOperator.EQ,
									AttributeValueList = new List<AttributeValue>()
									{
										new AttributeValue()
										{
											// S marks the value as a string attribute, matching
											// how SetName is written as PK.
											S = SetName
										}
									}
								}
							}
						},
							AttributesToGet = new List<string>() { "PK", "SK" }
						};

						List<string> setItems = new List<string>();
						Dictionary<string, AttributeValue> lastKey = null;
						bool moreResults;
						do
						{
							// ExclusiveStartKey is null for the first page and then takes each
							// response's LastEvaluatedKey; a null or empty key ends the loop.
							request.ExclusiveStartKey = lastKey;
							QueryResponse response = connection.GetConnection().Query(request);

							foreach (Dictionary<string, AttributeValue> item in response.Items)
							{
								// Only SK is kept; PK is requested but identical on every item.
								setItems.Add(item["SK"].S);
							}

							lastKey = response.LastEvaluatedKey;
							moreResults = lastKey != null && lastKey.Count > 0;
						} while (moreResults);

						return setItems;
					}
				}
			}
			catch (Exception ex)
			{
				StorageEvents.CriticalExceptionOccurred(ex);
				throw;
			}
		}

		public IEnumerator<string> GetEnumerator()
		{
			// Enumerates a list loaded at call time, so table changes made afterwards are not
			// seen.
			return GetValues().GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Returns false at the first stored member missing from other, possibly before reading
		/// every page; an empty set yields true.
		/// </summary>
		private bool SubsetCheck(IEnumerable<string> other)
		{
			try
			{
				using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
				{
					using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
					{
						logger.SetSessionId(SessionId);
						logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

						QueryFilter filter = new QueryFilter();
						filter.AddCondition("PK", QueryOperator.Equal, new List<AttributeValue>() { new AttributeValue(SetName) });

						QueryOperationConfig queryOperation = new QueryOperationConfig();
						queryOperation.AttributesToGet = new List<string>() { "PK", "SK" };
						queryOperation.Select = SelectValues.SpecificAttributes;
						queryOperation.Filter = filter;
						Search setItems = table.GetTable().Query(queryOperation);
						do
						{
							// Enumerable.Contains uses other's own Contains when it implements
							// ICollection, and otherwise enumerates other once per stored member.
							foreach (Document setItem in setItems.GetNextSet())
							{
								// check whether the set item, which belongs to this set, is also in the other set
								if (!other.Contains(setItem["SK"].AsString()))
								{
									return false;
								}
							}
						} while (!setItems.IsDone);

						// all set items, which belongs to this set, are also found in the other set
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

		public void ExceptWith(IEnumerable<string> other)
		{
			try
			{
				using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
				{
					using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
					{
						logger.SetSessionId(SessionId);
						logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

						// Each distinct element becomes one delete in a single batch, so no read
						// of the set is needed first.
						DocumentBatchWrite deleteRequest = table.GetTable().CreateBatchWrite();

						// Elements of other that are not members are still sent as deletes.
						// DynamoDB accepts a delete of a missing key, but not the same key twice
						// in one batch.
						foreach (string elt in other.Distinct())
						{
							Document setItem = new Document();
							setItem["PK"] = SetName;
							setItem["SK"] = elt;
							deleteRequest.AddItemToDelete(setItem);
						}

						deleteRequest.Execute();
					}
				}
			}
			catch (Exception ex)
			{
				StorageEvents.CriticalExceptionOccurred(ex);
				throw;
			}
		}

		public void IntersectWith(IEnumerable<string> other)
		{
			try
			{
				using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
				{
					using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
					{
						logger.SetSessionId(SessionId);
						logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

						QueryFilter filter = new QueryFilter();
						filter.AddCondition("PK", QueryOperator.Equal, new List<AttributeValue>() { new AttributeValue(SetName) });

						QueryOperationConfig queryOperation = new QueryOperationConfig();
						queryOperation.AttributesToGet = new List<string>() { "PK", "SK" };
						queryOperation.Select = SelectValues.SpecificAttributes;
						queryOperation.Filter = filter;
						Search setItems = table.GetTable().Query(queryOperation);
						// Deletes for non-members are gathered across all pages and sent together
						// after the scan ends.
						DocumentBatchWrite deleteRequest = table.GetTable().CreateBatchWrite();
						do
						{
							foreach (Document setItem in setItems.GetNextSet())
							{
								// if the set item is not found in the 'other' collection, then it is not
								// a member of the intersection between the two sets and should be deleted
								if (!other.Contains(setItem["SK"].AsString()))
								{
									deleteRequest.AddItemToDelete(setItem);
								}
							}
						} while (!setItems.IsDone);

						deleteRequest.Execute();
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
			// Comparing counts first avoids the scan when this set cannot be smaller. A proper
			// subset needs strictly fewer items than other has distinct elements.
			if (this.Count >= other.Distinct().Count())
			{
				return false;
			}
			// other is enumerated again here, so it must yield the same elements on each pass.
			return SubsetCheck(other);
		}

		public bool IsProperSupersetOf(IEnumerable<string> other)
		{
			// Throws NotSupportedException, as IsSupersetOf, SetEquals and SymmetricExceptWith
			// also do.
			throw new NotSupportedException();
		}

		public bool IsSubsetOf(IEnumerable<string> other)
		{
			// A set with more members than other has elements cannot be a subset; otherwise every
			// member is checked.
			if (this.Count > other.Count())
			{
				return false;
			}
			return SubsetCheck(other);
		}

		public bool IsSupersetOf(IEnumerable<string> other)
		{
			throw new NotSupportedException();
		}

		public bool Overlaps(IEnumerable<string> other)
		{
			try
			{
				using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
				{
					using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
					{
						logger.SetSessionId(SessionId);
						logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

						QueryFilter filter = new QueryFilter();
						filter.AddCondition("PK", QueryOperator.Equal, new List<AttributeValue>() { new AttributeValue(SetName) });

						QueryOperationConfig queryOperation = new QueryOperationConfig();
						queryOperation.AttributesToGet = new List<string>() { "PK", "SK" };
						queryOperation.Select = SelectValues.SpecificAttributes;
						queryOperation.Filter = filter;
						Search setItems = table.GetTable().Query(queryOperation);
						do
						{
							// Returns true at the first stored member found in other, ending the
							// scan; an empty set gives false.
							foreach (Document setItem in setItems.GetNextSet())
							{
								// check whether the set item is found in the 'other' set
								if (other.Contains(setItem["SK"].AsString()))
								{
									return true;
								}
							}
						} while (!setItems.IsDone);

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

		public void UnionWith(IEnumerable<string> other)
		{
			try
			{
				using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
				{
					using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
					{
						logger.SetSessionId(SessionId);
						logger.AddMessage(logger.GetStorageMessage("SetName: {0}", SanitizeString(SessionId, SetName)));

						// A batch put replaces whole items, so an element that is already a member
						// is written again with the AddCommonAttributes values rather than skipped
						// as in Add.
						DocumentBatchWrite addRequest = table.GetTable().CreateBatchWrite();

						// A batch may not hold the same key twice, so repeated elements are sent once.
						foreach (string elt in other.Distinct())
						{
							Document setItem = new Document();
							setItem["PK"] = SetName;
							setItem["SK"] = elt;
							WebStorageUtil.AddCommonAttributes(setItem, SessionId);
							addRequest.AddDocumentToPut(setItem);
						}

						addRequest.Execute();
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
}
