using System;
using System.Linq;
using System.Text;


namespace NeoDecompiler
{
    public class Section
    {
        const uint CODE_SECTION = 1;
        public int Start;
        public int Length;
        public string Name;
        public bool IsCodeSection;

        public bool IsDecompilable = true;

        public Section()
        {
            Start = -1;
            Length = -1;
            Name = "";
        }

        void DecodeFlags(UInt32 flags)
        {
            IsCodeSection = ((flags & CODE_SECTION) != 0);
        }

        public override string ToString()
        {
            if (Start == -1 || Length == -1 || Name == "")
                return "Секция не инициализирована";
            return String.Format("{0}\tСмещение:{1:X}h\tДлина:{2}\tТип:{4}{3}", Name, Start, Length, IsCodeSection ? "CODE" : "DATA",IsDecompilable? "*":"");
        }

        public bool GetSection(Decompiler decompiler, byte[] script, ref int position)
        {
            Start = position;
            StringBuilder s = new StringBuilder();
            while (position < script.Length)
            {
                if (script[position] == 0)
                {
                    s.Append(Encoding.GetEncoding(decompiler.ScriptCodepage).GetString(script, Start, position - Start));
                    Name = s.ToString();
                    DecodeFlags(BitConverter.ToUInt32(script,position+1));
                    Length = BitConverter.ToInt32(script, position + 5);                    
                    // Moves past the terminator, flags and length (9 bytes), so position ends
                    // right after the header; Start still points at the name.
                    position += sizeof(UInt32) + sizeof(Int32)+1;
                    if (Name ==  "JTS" || Name == "LDS" )
                        IsDecompilable = false;
                    return true;
                }
                position++;
            }
            // Without a zero byte, Name stays empty and position ends at script.Length.
            return false;
        }
    }
}
