/*
 * Stores one serialized value per session and lower-cased name in a DynamoDB table and writes it
 * again only when its bytes change or its stored expiration is near. A value of MAX_ITEM_SIZE
 * bytes or more is cut into chunks, stored as separate items under sort keys 1..n. Each chunk
 * carries ValueCount and a checksum of the whole value. Read fetches item 1 with a consistent
 * read, then items 2..n, and joins them. Read and Write share m_lastVal, the last bytes seen,
 * which Write uses with m_expiration (set only by Read) to skip unneeded puts.
 */
namespace Obnevio.WebAccess.WebStorage
{
	using Amazon.DynamoDBv2.DocumentModel;
	using System;
	using System.Collections.Generic;

	class DynamoDBStorageCell<DataType> : PersistentBase, IStorageCell<DataType>
	{
		protected string m_Name;
		protected string m_SessionID;
		/// <summary>
		/// Bytes last read or written, stored as an empty array rather than null once set; null
		/// means no Read or Write has completed, so Write cannot skip.
		/// </summary>
		protected byte[] m_lastVal;
		/// <summary>
		/// Expiration attribute from the last Read; zero when none was read, which makes
		/// ItemNearExpiration report false.
		/// </summary>
		protected long m_expiration;

		public string Name { get { return m_Name; } }

		public DynamoDBStorageCell(string sessionID, string name)
		{
			// Lower-casing means names that differ only in case address the same stored item.
			m_Name = name.ToLower();
			m_SessionID = sessionID;
		}

		public DataType Read()
		{
			try
			{
				using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
				{
					using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
					{
						logger.SetSessionId(m_SessionID);

						// query the primary partition (i.e., the session) and get the value for the current cell
						GetItemOperationConfig config = new GetItemOperationConfig()
						{
							ConsistentRead = true,
							AttributesToGet = new List<string>() { "ObjValue", "ValueCount", "Expiration", "Checksum" }
						};
						Document result = table.GetTable().GetItem(WebStorageUtil.GetObjectKey(m_SessionID), WebStorageUtil.GetObjectSortKey(m_Name, 1), config);
						// A missing item or missing ObjValue yields default(DataType) and leaves
						// m_lastVal and m_expiration untouched.
						if (result == null || !result.TryGetValue("ObjValue", out DynamoDBEntry value))
						{
							logger.AddMessage(logger.GetStorageMessage("Empty"));
							return default(DataType);
						}

						// check if the value is split across multiple items
						int valueCount = 1;
						if (result.TryGetValue("ValueCount", out DynamoDBEntry valueCountEntry))
						{
							valueCount = (int)valueCountEntry;
						}

						byte[] rawBytes = (byte[])value;

						// if the value is split across multiple items, reassemble those items into a single set of bytes
						if (valueCount > 1)
						{
							// The checksum comes from item 1 only; if it is absent, each chunk's
							// Checksum is compared against 0 and the joined bytes are not checked.
							bool hasChecksum = false;
							uint checksum = 0;
							if (result.TryGetValue("Checksum", out DynamoDBEntry checksumEntry))
							{
								checksum = uint.Parse((string)checksumEntry);
								hasChecksum = true;
							}

							List<byte[]> reassembleValues = new List<byte[]>();
							reassembleValues.Add(rawBytes);
							for (int i = 2; i <= valueCount; i++)
							{
								Document reassembleResult = table.GetTable().GetItem(WebStorageUtil.GetObjectKey(m_SessionID), WebStorageUtil.GetObjectSortKey(m_Name, i), config);
								// A missing chunk item is skipped, which leaves the joined value
								// shorter; only the whole-value checksum then detects the gap.
								if (reassembleResult != null && reassembleResult.TryGetValue("ObjValue", out DynamoDBEntry reassembleValue))
								{
									reassembleValues.Add((byte[])reassembleValue);
								}

								if (reassembleResult != null && reassembleResult.TryGetValue("Checksum", out checksumEntry) && uint.Parse((string)checksumEntry) != checksum)
								{
									throw new Exception("Checksum mismatch");
								}
							}

							long fullSize = 0;
							foreach (byte[] byteSubList in reassembleValues)
							{
								fullSize += byteSubList.Length;
							}

							// The first pass summed chunk lengths to size one array; chunks of 4,
							// 4 and 2 bytes are copied at offsets 0, 4 and 8 into 10 bytes.
							byte[] allBytes = new byte[fullSize];
							long cursor = 0;
							foreach (byte[] byteSubList in reassembleValues)
							{
								byteSubList.CopyTo(allBytes, cursor);
								cursor += byteSubList.Length;
							}

							rawBytes = allBytes;

							if (hasChecksum && crc.Get(rawBytes) != checksum)
							{
								throw new Exception($"Checksum mismatch on item {SanitizeString(m_SessionID, m_Name)}");
							}
						}

						logger.AddMessage(logger.GetStorageMessage("Retrieved {0} b", rawBytes?.Length ?? 0));

						m_lastVal = rawBytes;
						if (m_lastVal == null)
						{
							m_lastVal = new byte[0];
						}

						if (result.TryGetValue("Expiration", out DynamoDBEntry expirationValue))
						{
							m_expiration = (long)expirationValue;
						}

						return SerializationWrapper.Deserialize<DataType>(rawBytes);
					}
				}
			}
			catch (Exception ex)
			{
				StorageEvents.ExceptionOccurred(ex);
				throw;
			}
		}

		private bool ItemNearExpiration()
		{
			if (m_expiration == 0)
			{
				return false;
			}

			// True when fewer than 3600 units remain: expiration 10000 at time 7000 leaves 3000,
			// so even an unchanged value is written again.
			return m_expiration - WebStorageUtil.GetCurrentTime() < (60 * 60);
		}

		public void Write(DataType data)
		{
			try
			{
				byte[] bytes = Serialize<DataType>(data);

				int lastValLength = m_lastVal != null ? m_lastVal.Length : 0;
				// The put is skipped only if m_lastVal is set, the new bytes match it, and the
				// expiration is not near.
				if (m_lastVal != null && !ArraysDiffer(m_lastVal, bytes) && !ItemNearExpiration())
				{
					StorageEvents.MessageOccurred(LogLevel.Debug, GetStorageMessage("No change ({0} b), not saving.", lastValLength));
					return;
				}

				// check if we need to split the bytes across multiple items
				List<byte[]> dataValues = new List<byte[]>();
				// Null or smaller values go as one item; a value 2.5 times MAX_ITEM_SIZE becomes
				// chunks of full, full and half size under sort keys 1, 2 and 3 with ValueCount 3.
				if (bytes == null || bytes.Length < MAX_ITEM_SIZE)
				{
					dataValues.Add(bytes);
				}
				else
				{
					int cursor = 0;
					while (cursor < bytes.Length)
					{
						byte[] splitValue = new byte[Math.Min(bytes.Length - cursor, MAX_ITEM_SIZE)];
						Array.Copy(bytes, cursor, splitValue, 0, splitValue.Length);

						dataValues.Add(splitValue);

						cursor += splitValue.Length;
					}
				}

				using (DynamoDBTable table = DynamoDBConnectionPool.GetTable(WebStorageUtil.GetRawTableName(WebStorageTable.Storage)))
				{
					using (PerformanceLogger logger = new PerformanceLogger(true, GetCurrentMethodName()))
					{
						logger.SetSessionId(m_SessionID);

						uint checksum = 0;
						// The checksum covers the full serialized value and is attached to every
						// chunk only when there are several, matching what Read checks.
						if (dataValues.Count > 1)
						{
							checksum = crc.Get(bytes);
						}

						for (int i = 1; i <= dataValues.Count; i++)
						{
							Document update = new Document();
							update["PK"] = WebStorageUtil.GetObjectKey(m_SessionID);
							update["SK"] = WebStorageUtil.GetObjectSortKey(m_Name, i);
							update["ValueCount"] = dataValues.Count;
							if (dataValues.Count > 1)
							{
								update["Checksum"] = checksum.ToString();
							}

							WebStorageUtil.AddCommonAttributes(update, m_SessionID);

							int byteCount = 0;
							if (data == null)
							{
								update["ObjValue"] = null;
							}
							else
							{
								byteCount = dataValues[i - 1] != null ? dataValues[i - 1].Length : 0;
								update["ObjValue"] = dataValues[i - 1];
							}

							logger.AddMessage(logger.GetStorageMessage("Writing {0} b (was {1} b)", byteCount, lastValLength));

							table.GetTable().PutItem(update);
						}

						// m_lastVal changes only after every chunk put has succeeded; m_expiration
						// is not refreshed here.
						m_lastVal = bytes;
						if (m_lastVal == null)
						{
							m_lastVal = new byte[0];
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
	}
}
