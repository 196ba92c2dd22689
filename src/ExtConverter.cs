/*
 * Converts the 10-byte little-endian extended value at index to a double. It keeps the top 52
 * mantissa bits below the explicit leading bit and lowers the 15-bit exponent by 0x3C00.
 */
using System;

namespace NeoDecompiler
{
    public class ExtConverter
    {
        static public double ToDouble(byte[] arr, int index)
        {
            UInt32 il = BitConverter.ToUInt32(arr, index);
            UInt32 ih = BitConverter.ToUInt32(arr, index + 4);
            UInt16 mm = BitConverter.ToUInt16(arr, index + 8);
            il >>= 11;
            il |= (ih & 0x7FFU) << 21;
            ih >>= 11;
            ih &= 0xFFFFFU;
            ih |= (uint)(mm & 0x8000) << 16;
            mm &= 0x7FFF;
            // Exponents below 0x3C00 give zero, keeping the sign.
            if (mm < 0x3C00)
                return BitConverter.Int64BitsToDouble(((Int64)(ih & 0x80000000U)) << 32);
            mm -= 0x3C00;
            ih |= (mm & 0x7FFU) << 20;
            return BitConverter.Int64BitsToDouble((((Int64)ih) << 32) + il);
        }
    }
}
