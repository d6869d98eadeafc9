/*
 * Serializable pair of a security token string and its expiry time.
 */
using System;

namespace Obnevio.WebAccess.WebStorage
{
    [Serializable]
    public struct SessionToken
    {
        public string SecurityTokenString;
        public DateTime ExpiryTime;
    }
}
