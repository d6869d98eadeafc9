/*
 * Log severity levels, numbered from None (0) up to Debug (100).
 */
using System.Diagnostics;

namespace Obnevio.WebAccess.WebStorage
{
    public enum LogLevel
    {
        None = 0,
        Critical = 1,
        Important = 5,
        Informational = 10,
        Debug = 100
    }
}
