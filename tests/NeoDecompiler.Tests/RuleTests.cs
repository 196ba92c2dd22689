using System.Text;
using Xunit;

namespace NeoDecompiler.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ParametersOfCommands()
        {
            // LDS: a binary block of mostly control bytes, and at 21 a Unicode string with one.
            byte[] lds = H.Cat(1, 5, 0, 0, new byte[] { 1, 2, 0x41, 0, 0 }, 2, 4, 0, 0, Encoding.Unicode.GetBytes("A\u0001B\0"));
            byte[] code = H.Cat(3, (byte)7, 42, (byte)11, (byte)0xFE, (byte)12, (short)-300, (byte)13, 21, (byte)5, 0, (byte)10,
                                4, (byte)7, 0x1F, (byte)7, 0xF000);
            string output = H.Run(H.Dir(H.Script(new byte[0], ("Main", true, code), ("LDS", false, lds))), "s.bin");
            Assert.Contains("\nCall 42 -2 -300 \"A#0001B\" !01 02 41! .\nChars $1F $F000\n", output);

            // Jump takes a dword; an extended float there can't be decoded, and the section stops.
            output = H.Run(H.Dir(H.Script(new byte[0], ("Main", true, H.Cat(4, (byte)7, 0x41, (byte)7, 0x416, 2, (byte)2, new byte[10])))), "s.bin");
            Assert.Contains("Ошибка. Декомпиляция остановлена на смещении 39.\n", output);
            Assert.DoesNotContain("Chars", output);
        }

        [Fact]
        public void Crc64CheckValue()
        {
            Assert.Equal(0x66A2364420E6C605UL, CRC64.Calculate(Encoding.ASCII.GetBytes("123456789"), 0, 9));
        }
    }
}
