/*
 * Computes a bit-reflected, table-driven CRC-64 over count bytes of arr starting at from. The
 * 256-entry lookup table is built on the first call and reused afterwards.
 */
using System;
using System.Linq;

namespace NeoDecompiler
{
    class CRC64
    {
        static UInt64[] crc64table = null;
        static public UInt64 Calculate(byte[] arr, int from, int count)
        {

            #region init table
            if (crc64table == null)
            {
                crc64table = new UInt64[256];
                for (int n = 0; n < crc64table.Length; n++)
                {
                    UInt64 crc = (UInt64)n;
                    for (int i = 0; i < 8; i++)
                    {
                        if ((crc & 1) == 1)
                            crc = (crc >> 1) ^ 0xC96C5795D7870F42;
                        else
                            crc = (crc >> 1);
                    }
                    crc64table[n] = crc;
                }
            }
            #endregion

            // The register starts at all ones and is returned without a final inversion, so a
            // count of zero returns UInt64.MaxValue.
            UInt64 crc64 = UInt64.MaxValue;
            int pos = from;
            while (count > 0)
            {
                byte b = arr[pos];
                b = (byte)(b ^ crc64);
                crc64 = (crc64 >> 8) ^ crc64table[b];
                pos++;
                count--;
            }

            return crc64;
        }
    }
}
