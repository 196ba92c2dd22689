using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NeoDecompiler
{
    class Command
    {

        enum DecompilingCode
        {
            not_decompiled,
            decompiled,
            stop,
            failed
        }

        
        /// <summary>
        /// One-byte type tags that precede every parameter value in the stream; the payload width
        /// follows the tag, e.g. ptByte carries 1 byte, ptWord 2, ptDWORD 4, ptInteger 8 and
        /// ptExtended 10.
        /// </summary>
        const byte ptDefault = 0;
        const byte ptInteger = 1;
        const byte ptExtended = 2;
        const byte ptIntArray = 3;
        const byte ptExtArray = 4;
        const byte ptBinBlock = 5;
        const byte ptBinBlockList = 6;
        const byte ptDWORD = 7;
        const byte ptDWORDArray = 8;
        const byte ptVariable = 9;
        const byte ptEndOfParam = 10;
        const byte ptByte = 11;
        const byte ptWord = 12;
        const byte ptUnicodeString = 13;
        const byte ptUnicodeStringList = 14;


        /// <summary>
        /// Common decoder shape: read the tagged value at pos, advance pos past tag and payload on
        /// success, and return its text; on failure the text is empty.
        /// </summary>
        private delegate string ParamDecompiler(Decompiler decompiler, byte[] arr, ref int pos, out DecompilingCode res);
        private int CommandCode;
        private string CommandName;
        private bool UnknownParamCount;
        private List<ParamDecompiler> ParamDecompilers;

        /// <summary>
        /// Shared by all commands. Single-character keys match the first character of a
        /// description, while word keys such as "timedate" or "var" are only reachable inside
        /// parentheses.
        /// </summary>
        static SortedDictionary<string, ParamDecompiler> DecompilingMethods = new SortedDictionary<string, ParamDecompiler>()
        {
            {"#", DWORDDecompiler },
            {"+", INTEGERDecompiler },
            {"*", FLOATDecompiler },
            {"$", UStrDecompiler },
            {"!", BBDecompiler },
            {"var", VarIdxDecompiler },
            {"timedate", DateTimeDecompiler },
            {"ansi-char", ANSICharDecompiler },
            {"wide-char", UnicodeCharDecompiler }
        };

        public Command(int code, string name, bool upc)
        {
            CommandCode = code;
            CommandName = name;
            UnknownParamCount = upc;
            ParamDecompilers = new List<ParamDecompiler>();
        }

        public bool ImportParamDescription(string s)
        {
            int p1,p2;
            ParamDecompiler m;
            if (( p1 = s.IndexOf('(',1))>=0)
                if ((p2 = s.IndexOf(')',p1+1))>=0)
                {
                    DecompilingMethods.TryGetValue(s.Substring(p1 + 1, (p2 - p1) - 1), out m);
                    if (m != null)
                    {
                        ParamDecompilers.Add(m);
                        return true;
                    }                   
                }
            DecompilingMethods.TryGetValue(s[0].ToString(), out m);
            if (m != null)
            {
                ParamDecompilers.Add(m);
            }
            return (m!=null);
        }

        private static string BasicDecompiler(byte[] arr, ref int pos, out DecompilingCode result)
        {
            switch (arr[pos])
            {
                case ptDefault:
                    result = DecompilingCode.decompiled;
                    pos++;
                    return "$";

                case ptEndOfParam:
                    result = DecompilingCode.stop;
                    pos++;
                    return ".";

                // Variable reference: a 4-byte index follows the tag. With the top bit set it
                // prints "@_" and the low 31 bits, e.g. 0x80000005 gives "@_5" while 7 gives "@7".
                case ptVariable:
                    if (pos < arr.Length - 5)
                    {
                        result = DecompilingCode.decompiled;                        
                        UInt32 a = BitConverter.ToUInt32(arr, pos + 1);
                        pos += 5;
                        if (a < 0x80000000)
                            return "@" + a.ToString();
                        else
                            return "@_" + (a & 0x7FFFFFFF).ToString();
                    }
                    else
                    {
                        result = DecompilingCode.failed;
                        return "";
                    }

                default:
                    result = DecompilingCode.not_decompiled;
                    return "";
            }
        }

        /// <summary>
        /// Reads any integer-tagged value as a signed 64-bit number. A 4-byte DWORD is
        /// zero-extended; word and byte payloads are sign-extended, e.g. a ptByte payload of 0xFF
        /// gives -1. Only the 8-byte ptInteger form sets IsTrueInteger. Each bounds check requires
        /// the tag byte plus payload to fit in arr.
        /// </summary>
        private static Int64 ReadINTEGERParam(byte[] arr,ref int pos, out DecompilingCode result, out bool IsTrueInteger)
        {
            Int64 i = 0;
            IsTrueInteger = false;
            switch (arr[pos])
            {
                case ptDWORD:
                    if (pos <= arr.Length - 5)
                    {
                        result = DecompilingCode.decompiled;
                        i = BitConverter.ToUInt32(arr, pos + 1);
                        pos += 5;
                    }
                    else
                        result = DecompilingCode.failed;
                    break;

                case ptInteger:
                    if (pos <= arr.Length - 9)
                    {
                        result = DecompilingCode.decompiled;
                        i = BitConverter.ToInt64(arr, pos + 1);
                        pos += 9;
                        IsTrueInteger = true;
                    }
                    else
                        result = DecompilingCode.failed;
                    break;

                case ptWord:
                    if (pos <= arr.Length - 3)
                    {
                        result = DecompilingCode.decompiled;
                        i = BitConverter.ToInt16(arr, pos + 1);
                        pos += 3;
                    }
                    else
                        result = DecompilingCode.failed;
                    break;

                case ptByte:
                    if (pos <= arr.Length - 2)
                    {
                        result = DecompilingCode.decompiled;
                        i = (SByte)arr[pos + 1];
                        pos += 2;
                    }
                    else
                        result = DecompilingCode.failed;
                    break;

                default:
                    result = DecompilingCode.failed;
                    break;
            }
            return i;
        }

        /// <summary>
        /// Same tags as ReadINTEGERParam but read unsigned: word and byte payloads are
        /// zero-extended (0xFF gives 255), and an 8-byte ptInteger keeps only its low 32 bits.
        /// </summary>
        private static uint ReadDWORDParam(byte[] arr, ref int pos, out DecompilingCode result)
        {
            uint i = 0;
            switch (arr[pos])
            {
                case ptDWORD:
                    if (pos <= arr.Length - 5)
                    {
                        result = DecompilingCode.decompiled;
                        i = BitConverter.ToUInt32(arr, pos + 1);
                        pos += 5;
                    }
                    else
                        result = DecompilingCode.failed;
                    break;

                case ptInteger:
                    if (pos <= arr.Length - 9)
                    {
                        result = DecompilingCode.decompiled;
                        i = (uint)BitConverter.ToUInt64(arr, pos + 1);
                        pos += 9;
                    }
                    else
                        result = DecompilingCode.failed;
                    break;

                case ptWord:
                    if (pos <= arr.Length - 3)
                    {
                        result = DecompilingCode.decompiled;
                        i = BitConverter.ToUInt16(arr, pos + 1);
                        pos += 3;
                    }
                    else
                        result = DecompilingCode.failed;
                    break;

                case ptByte:
                    if (pos <= arr.Length - 2)
                    {
                        result = DecompilingCode.decompiled;
                        i = arr[pos + 1];
                        pos += 2;
                    }
                    else
                        result = DecompilingCode.failed;
                    break;

                default:
                    result = DecompilingCode.failed;
                    break;
            }
            return i;
        }

        /// <summary>
        /// Accepts a 10-byte extended value, converted by ExtConverter and flagged with
        /// IsTrueFloat, or any integer tag read as in ReadINTEGERParam and widened to double.
        /// </summary>
        private static double ReadFLOATParam (byte[] arr, ref int pos, out DecompilingCode result, out bool IsTrueFloat)
        {
            IsTrueFloat = false;
            double i = 0;
            switch (arr[pos])
            {
                case ptExtended:
                    if (pos <= arr.Length - 11)
                    {
                        result = DecompilingCode.decompiled;
                        i = ExtConverter.ToDouble(arr, pos + 1);
                        pos += 11;
                        IsTrueFloat = true;
                    }
                    else
                        result = DecompilingCode.failed;
                    break;

                case ptDWORD:
                    if (pos <= arr.Length - 5)
                    {
                        result = DecompilingCode.decompiled;
                        i = BitConverter.ToUInt32(arr, pos + 1);
                        pos += 5;
                    }
                    else
                        result = DecompilingCode.failed;
                    break;

                case ptInteger:
                    if (pos <= arr.Length - 9)
                    {
                        result = DecompilingCode.decompiled;
                        i = BitConverter.ToInt64(arr, pos + 1);
                        pos += 9;
                    }
                    else
                        result = DecompilingCode.failed;
                    break;

                case ptWord:
                    if (pos <= arr.Length - 3)
                    {
                        result = DecompilingCode.decompiled;
                        i = BitConverter.ToInt16(arr, pos + 1);
                        pos += 3;
                    }
                    else
                        result = DecompilingCode.failed;
                    break;

                case ptByte:
                    if (pos <= arr.Length - 2)
                    {
                        result = DecompilingCode.decompiled;
                        i = (SByte)arr[pos + 1];
                        pos += 2;
                    }
                    else
                        result = DecompilingCode.failed;
                    break;

                default:
                    result = DecompilingCode.failed;
                    break;
            }
            return i;
        }

        private static string ReadUStrParam(Decompiler decompiler, byte[] arr, ref int pos, out DecompilingCode result)
        {
            string s = "";
            switch (arr[pos])
            {
                case ptBinBlock:
                    if (pos <= arr.Length - 5)
                    {
                        int offset = BitConverter.ToInt32(arr, pos + 1)+decompiler.LDS_Offset;
                        int codepage = BitConverter.ToInt32(arr, offset);
                        int length = BitConverter.ToInt32(arr, offset + 4);
                        int type = BitConverter.ToInt32(arr, offset + 8);
                        int reserved = BitConverter.ToInt32(arr, offset + 12);
                        // A ptBinBlock string needs codepage 1 and reserved 0; type is read but
                        // not checked.
                        if (codepage != 1 || reserved != 0)
                        {
                            result = DecompilingCode.failed;
                            break;
                        }
                        // Decodes length-2 bytes with the script codepage and wraps them in single
                        // quotes.
                        s = "'" + Encoding.GetEncoding(decompiler.ScriptCodepage).GetString(arr, offset + 0x10, length-2) + "'";
                        // Only the tag and offset are consumed from the stream; the string data
                        // stays in the LDS area.
                        pos += 5;
                        result = DecompilingCode.decompiled;
                        break;
                    }
                    result = DecompilingCode.failed;
                    break;

                case ptUnicodeString:
                    if (pos <= arr.Length - 5)
                    {
                        int offset = BitConverter.ToInt32(arr, pos + 1) + decompiler.LDS_Offset;
                        int codepage = BitConverter.ToInt32(arr, offset);
                        int length = BitConverter.ToInt32(arr, offset + 4);
                        int type = BitConverter.ToInt32(arr, offset + 8);
                        int reserved = BitConverter.ToInt32(arr, offset + 12);
                        // ptUnicodeString needs codepage 2. Then length-1 UTF-16 characters, i.e.
                        // (length-1)*2 bytes, are decoded and wrapped in double quotes.
                        if (codepage != 2 || reserved != 0)
                        {
                            result = DecompilingCode.failed;
                            break;
                        }
                        s = "\"" + Encoding.Unicode.GetString(arr, offset + 0x10, (length - 1)*2) + "\"";
                        pos += 5;
                        result = DecompilingCode.decompiled;
                        break;
                    }
                    result = DecompilingCode.failed;
                    break;


                default:
                    result = DecompilingCode.failed;
                    break;
            }
            return s;
        }

        private static byte[] ReadBBParam(Decompiler decompiler, byte[] arr, ref int pos, out DecompilingCode result)
        {
            byte[] b=null;
            switch (arr[pos])
            {
                case ptBinBlock:
                    if (pos <= arr.Length - 5)
                    {
                        int offset = BitConverter.ToInt32(arr, pos + 1) + decompiler.LDS_Offset;
                        int codepage = BitConverter.ToInt32(arr, offset);
                        int length = BitConverter.ToInt32(arr, offset + 4);
                        int type = BitConverter.ToInt32(arr, offset + 8);
                        int reserved = BitConverter.ToInt32(arr, offset + 12);
                        if (codepage != 1 || reserved != 0)
                        {
                            result = DecompilingCode.failed;
                            break;
                        }
                        b = new byte[length - 2];
                        pos += 5;
                        Array.Copy(arr, offset + 0x10, b, 0, length - 2);
                        result = DecompilingCode.decompiled;
                        break;
                    }
                    result = DecompilingCode.failed;
                    break;

                case ptUnicodeString:
                    if (pos <= arr.Length - 5)
                    {
                        int offset = BitConverter.ToInt32(arr, pos + 1) + decompiler.LDS_Offset;
                        int codepage = BitConverter.ToInt32(arr, offset);
                        int length = BitConverter.ToInt32(arr, offset + 4);
                        int type = BitConverter.ToInt32(arr, offset + 8);
                        int reserved = BitConverter.ToInt32(arr, offset + 12);
                        if (codepage != 2 || reserved != 0)
                        {
                            result = DecompilingCode.failed;
                            break;
                        }
                        // Codepage is 2 here, so this copies length*2 bytes, e.g. length 5 gives
                        // 10 bytes.
                        b = new byte[length * codepage];
                        pos += 5;
                        Array.Copy(arr, offset + 0x10, b, 0, length * codepage);
                        result = DecompilingCode.decompiled;
                        break;
                    }
                    result = DecompilingCode.failed;
                    break;


                default:
                    result = DecompilingCode.failed;
                    break;
            }
            return b;
        }

        /// <summary>
        /// Characters below 32 or at 0xF000 and above become "#" plus four hex digits (tab gives
        /// "#0009"). Inner copies of the opening quote are doubled, e.g. 'it's' becomes 'it''s'.
        /// </summary>
        private static string BestUStr(string s)
        {
            int l = s.Length;
            StringBuilder sb = new StringBuilder(l);
            for (int i = 0; i < s.Length; i++)
            {
                Char c = s[i];
                if ((c < 32) || (c >= 0xF000))
                {
                    sb.Append(String.Format("#{0:X4}", (UInt16)c));
                    continue;
                }
                // s[0] is the quote ReadUStrParam added; only the first and last positions keep it
                // single.
                if (c == s[0])
                {
                    sb.Append((i == 0 || i == l - 1) ? c.ToString() : new String(c, 2));
                    continue;
                }

                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Renders a byte block as hex or as quoted text, depending on how many bytes are
        /// unprintable: below 0x20 other than tab, LF and CR, or in 0x7F..0x9F.
        /// </summary>
        private static string BestBB(byte[] arr, int code_page)
        {
            int count = 0;
            foreach (byte b in arr)
                if ((b < 0x20 && b != 9 && b != 10 && b != 13) || (b >= 0x7F && b < 0xA0))
                    count++;
            StringBuilder sb;
            // Hex form is chosen only when flagged bytes exceed a third of the length in integer
            // division. For 9 bytes, 3 flagged stays text and 4 switches to hex. An empty block
            // gives ''.
            if (count > arr.Length / 3)
            {
                sb = new StringBuilder("!", 2 + 3 * arr.Length);
                foreach (byte b in arr)
                    sb.AppendFormat("{0:X2} ", b);
                // Swaps the trailing space for the closing mark, e.g. {0x01, 0x02} gives "!01
                // 02!".
                sb[sb.Length - 1] = '!';
            }
            else
            {
                sb = new StringBuilder("'", arr.Length + count * 2 + 2);
                int offset = 0;
                foreach (byte b in arr)
                {
                    // In text form every byte below 0x20, tab, LF and CR included, becomes "#"
                    // plus two hex digits, and a quote is doubled. Other bytes are decoded one at
                    // a time with code_page.
                    if (b < 0x20 || (b >= 0x7F && b < 0xA0))
                        sb.Append(String.Format("#{0:X2}", b));
                    else if (b == '\'')
                        sb.Append("''");
                    else
                        sb.Append(Encoding.GetEncoding(code_page).GetString(arr, offset, 1));
                    offset++;
                }
                sb.Append("'");
            }
            return sb.ToString();
        }

        #region Decompiler methods

        private static string DWORDDecompiler(Decompiler decompiler,byte[] arr, ref int pos, out DecompilingCode result)
        {
            string s = "";
            bool labeled = false;
            uint res = 0;
            result = DecompilingCode.failed;
            if (arr[pos] == ptDWORD)
                if (pos <= arr.Length - 5)
                {
                    int L = BitConverter.ToInt32(arr, pos + 1);
                    if (labeled = decompiler.labels.TryGetValue(L, out s))
                    {
                        pos += 5;
                        result = DecompilingCode.decompiled;
                    }
                }
            // The labeled path has already set result and advanced pos, so ReadDWORDParam must not
            // read again.
            if (!labeled)
                res = ReadDWORDParam(arr, ref pos, out result);
            if (result != DecompilingCode.failed)
                    return labeled ? s : res.ToString();
            return "";
        }

        private static string VarIdxDecompiler(Decompiler decompiler,byte[] arr, ref int pos, out DecompilingCode result)
        {
            uint V = ReadDWORDParam(arr, ref pos, out result);
            if (result != DecompilingCode.failed)
                if (V < 0x80000000)
                    return V.ToString();
                else
                    return "_" + (V & 0x7FFFFFFF).ToString();
            return "";
        }

        /// <summary>
        /// Values 0x20..0xFF become "~" plus the character in the script codepage; others print as
        /// "$" plus hex, e.g. 10 gives "$A".
        /// </summary>
        private static string ANSICharDecompiler(Decompiler decompiler, byte[] arr, ref int pos, out DecompilingCode result)
        {
            uint C = ReadDWORDParam(arr, ref pos, out result);
            if (result != DecompilingCode.failed)
                if (C >= 0x20 && C < 0x100)
                {
                    byte[] a=new byte[]{(byte)C};                    
                    string s = Encoding.GetEncoding(decompiler.ScriptCodepage).GetString(a);
                    return "~" + s;
                }
                else
                    return String.Format("${0:X}", C);
            return "";
        }

        /// <summary>
        /// Values 0x20..0xEFFF become "~~" plus that UTF-16 character; others print as hex, e.g.
        /// 0xF001 gives "$F001".
        /// </summary>
        private static string UnicodeCharDecompiler(Decompiler decompiler, byte[] arr, ref int pos, out DecompilingCode result)
        {
            uint C = ReadDWORDParam(arr, ref pos, out result);
            if (result != DecompilingCode.failed)
                if (C >= 0x20 && C < 0xF000 )
                {
                    return "~~" + ((char)C).ToString();
                }
                else
                    return String.Format("${0:X}", C);
            return "";
        }

        /// <summary>
        /// Prefixes "%" only for the 8-byte form, e.g. ptInteger 5 gives "%5" while ptByte 0xFE
        /// gives "-2".
        /// </summary>
        private static string INTEGERDecompiler(Decompiler decompiler, byte[] arr, ref int pos, out DecompilingCode result)
        {
            bool flag;
            Int64 i = ReadINTEGERParam(arr, ref pos, out result,out flag);
            if (result != DecompilingCode.failed)
                return (flag ? "%" : "") + i.ToString();
            return "";
        }

        /// <summary>
        /// Treats the integer as a Windows file time in UTC and prints it as dd.MM.yyyy,HH:mm:ss
        /// followed by unpadded milliseconds.
        /// </summary>
        private static string DateTimeDecompiler(Decompiler decompiler, byte[] arr, ref int pos, out DecompilingCode result)
        {
            bool flag;
            Int64 i = ReadINTEGERParam(arr, ref pos, out result, out flag);
            if (result != DecompilingCode.failed)
            {
                DateTime dt = DateTime.FromFileTimeUtc(i); 
                return String.Format("{0:d2}.{1:d2}.{2:d4},{3:d2}:{4:d2}:{5:d2}.{6:d}", dt.Day, dt.Month, dt.Year, dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
            }
            return "";
        }

        /// <summary>
        /// "*" marks only a true 10-byte extended value; double.ToString uses the current culture,
        /// so the decimal separator follows system settings.
        /// </summary>
        private static string FLOATDecompiler(Decompiler decompiler, byte[] arr, ref int pos, out DecompilingCode result)
        {
            bool flag;
            double i = ReadFLOATParam(arr, ref pos, out result, out flag);
            if (result != DecompilingCode.failed)
                return (flag ? "*" : "") + i.ToString();
            return "";
        }

        private static string UStrDecompiler(Decompiler decompiler, byte[] arr, ref int pos, out DecompilingCode result)
        {
            string s = ReadUStrParam(decompiler, arr, ref pos, out result);
            if (result != DecompilingCode.failed)
                    return BestUStr(s);
            return "";
        }

        private static string BBDecompiler(Decompiler decompiler, byte[] arr, ref int pos, out DecompilingCode result)
        {
            byte[] b = ReadBBParam(decompiler, arr, ref pos, out result);
            if (result != DecompilingCode.failed)
                return BestBB(b, decompiler.ScriptCodepage);
            return "";
        }

        private static string UndefinedDecompiler(Decompiler decompiler, byte[] arr, ref int pos, out DecompilingCode result)
        {
            switch (arr[pos])
            {
                case ptInteger:
                    return INTEGERDecompiler(decompiler, arr, ref pos, out result);
                case ptExtended:
                    return FLOATDecompiler(decompiler, arr, ref pos, out result);
                case ptBinBlock:
                    return BBDecompiler(decompiler, arr, ref pos, out result);
                case ptDWORD:
                    return DWORDDecompiler(decompiler, arr, ref pos, out result);
                case ptByte:
                    return INTEGERDecompiler(decompiler, arr, ref pos, out result);
                case ptWord:
                    return INTEGERDecompiler(decompiler, arr, ref pos, out result);
                case ptUnicodeString:
                    return UStrDecompiler(decompiler, arr, ref pos, out result);
                default:
                    result = DecompilingCode.failed;
                    return "";
            }            
        }
        #endregion
        /// <summary>
        /// Works on a copy p of pos, so on failure pos is unchanged, res is false and "" is
        /// returned.
        /// </summary>
        public string DecompileCommand(Decompiler decompiler, byte[] arr, ref int pos, out bool res)
        {
            int p = pos;
            res = true;
            StringBuilder code = new StringBuilder(CommandName);
            // The four bytes at pos are skipped before the first parameter tag.
            p += 4;
            bool stop = false;
            for (int i = 0;( i < ParamDecompilers.Count || UnknownParamCount )&& !stop; i++)
            {
                code.Append(" ");
                string temp;
                DecompilingCode t;
                temp = BasicDecompiler(arr, ref p, out t);
                switch (t)
                {
                    case DecompilingCode.decompiled:
                        code.Append(temp);
                        break;
                    case DecompilingCode.stop:
                        code.Append(temp);
                        stop = true;
                        break;
                    case DecompilingCode.failed:
                        res = false;
                        return "";
                    default:
                        // A described slot must decode fully; any other status from its decoder
                        // fails the whole command.
                        if (i < ParamDecompilers.Count)
                        {
                            temp = ParamDecompilers[i](decompiler,arr, ref p, out t);
                            if (t == DecompilingCode.decompiled)
                            {
                                code.Append(temp);
                            }
                            else
                            {
                                res = false;
                                return "";
                            }
                        }
                        else
                        {
                            temp = UndefinedDecompiler(decompiler,arr, ref p, out t);
                            switch (t)
                            {
                                case DecompilingCode.decompiled:
                                    code.Append(temp);
                                    break;
                                case DecompilingCode.stop:
                                    code.Append(temp);
                                    stop = true;
                                    break;
                                case DecompilingCode.failed:
                                    res = false;
                                    return "";
                                case DecompilingCode.not_decompiled:
                                    res = false;
                                    return "";
                            }
                            
                        }

                        break;
                }

            }
            // Commits the consumed bytes only after every parameter succeeded.
            pos = p;
            return code.ToString();
        }

    }
}
