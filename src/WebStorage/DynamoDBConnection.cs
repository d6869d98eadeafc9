/*
 * Holds a DynamoDB client for callers that wrap it in using blocks; Dispose only clears the
 * reference and never disposes the client itself.
 */
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using System;

namespace Obnevio.WebAccess.WebStorage
{
  internal class DynamoDBConnection : IDisposable
  {
    internal IAmazonDynamoDB m_conn;


    internal DynamoDBConnection(IAmazonDynamoDB conn)
    {
      m_conn = conn;
    }

    public IAmazonDynamoDB GetConnection()
    {
      return m_conn;
    }

    #region IDisposable Members
    public void Dispose()
    {
      m_conn = null;
    }
    #endregion
  }
}
