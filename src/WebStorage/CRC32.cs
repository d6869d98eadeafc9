/*
 * Computes a table-driven CRC-32 checksum. The constructor builds a 256-entry lookup table once
 * per instance, and Get folds any sequence of byte-convertible values through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.WebAccess.WebStorage
{
    public class Crc32
    {
        const UInt32 s_generator = 0xEDB88320;
        readonly UInt32[] m_checksumTable;
        public Crc32()
        {
            // Entry i is byte i shifted right eight times, with the generator xored in whenever
            // the bit shifted out is 1.
            m_checksumTable = Enumerable.Range(0, 256).Select(i =>
            {
                var tableEntry = (uint)i;
                for (var j = 0; j < 8; ++j)
                {
                    tableEntry = ((tableEntry & 1) != 0)
                        ? (s_generator ^ (tableEntry >> 1))
                        : (tableEntry >> 1);
                }
                return tableEntry;
            }).ToArray();
        }

        // calculate checksum from a stream of bytes
        public UInt32 Get<T>(IEnumerable<T> byteStream)
        {
            try
            {
                // The register starts at all ones and is inverted at the end, so an empty sequence
                // gives ~0xFFFFFFFF = 0. Each element goes through Convert.ToByte, so a value
                // outside 0..255 or a non-numeric string surfaces as one of the wrapped exceptions
                // below.
                return ~byteStream.Aggregate(
                    0xFFFFFFFF,
                    (checksumRegister, currentByte) =>
                        (m_checksumTable[
                            (checksumRegister & 0xFF) ^ Convert.ToByte(currentByte)
                        ]) ^ (checksumRegister >> 8)
                );
            }
            catch (FormatException formatException)
            {
                throw new Exception("Could not read the stream out as bytes.", formatException);
            }
            catch (InvalidCastException invalidCastException)
            {
                throw new Exception("Could not read the stream out as bytes.", invalidCastException);
            }
            catch (OverflowException overflowException)
            {
                throw new Exception("Could not read the stream out as bytes.", overflowException);
            }
        }
    }
}
