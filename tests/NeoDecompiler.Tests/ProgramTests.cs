/*
 * Runs the program's entry point end to end through H.Run inside a fresh folder from H.Dir,
 * feeding it scripts built with H.Script and the descriptions in H.Cmd, then checks what it
 * printed or wrote. Because each test builds its own folder, moving, deleting or writing files in
 * one test cannot affect another.
 */
using System.IO;
using System.Text;
using Xunit;

namespace NeoDecompiler.Tests
{
    public class ProgramTests
    {
        // Call $ !block . with the bytes E0 E1 E2 in the block: 'абв' in code page 1251.
        static readonly byte[] BlockScript = H.Script(new byte[0],
            ("Main", true, H.Cat(3, (byte)0, (byte)5, 0, (byte)10)),
            ("LDS", false, H.Cat(1, 5, 0, 0, new byte[] { 0xE0, 0xE1, 0xE2, 0, 0 })));

        [Fact]
        public void NoArgumentsPrintsTitleAndUsage()
        {
            // With an empty argument array the program prints only its title and usage; the space
            // before the newline in the title is part of the expected text.
            string output = H.Run(".");
            Assert.StartsWith("ObbeRen Neo Sign 0f Misery Decompiler 1.0 \n", output);
            Assert.Contains("Использование:\nNeoDecompiler.exe file_in [file_out] [-descr=descr_file] [-cp=code_page] [-v]\n", output);
        }

        [Fact]
        public void DecompilesToTheScreen()
        {
            // 12 + (4+9) + (4+9) + (3+9) + (3+9) = 62, so Main's body starts at script offset 62
            // and the jump targets below are built from it.
            int code = H.BodyStart("Main", "Data", "JTS", "LDS");
            // LDS: an ANSI block (code page 1, length + 2, type, reserved) and, at 28, a Unicode
            // string (code page 2, length with its terminator).
            byte[] lds = H.Cat(1, 12, 0, 0, Encoding.ASCII.GetBytes("It's \"ok\"\x01"), (short)0,
                               2, 7, 0, 0, Encoding.Unicode.GetBytes("Привет\0"));
            // Main is a function of the Data label because Data's offset depends on Main's length;
            // every operand has a fixed width, so Main(0) already gives the final length.
            byte[] Main(int dataLabel) => H.Cat(
                2, (byte)7, code + 9,
                1, (byte)7, dataLabel, (byte)1, -5L, (byte)2, 0xC000000000000000UL, (short)0x3FFF,
                (byte)13, 28, (byte)5, 0, (byte)7, 0x80000002u, (byte)1, 130015694450060000L,
                (byte)11, (byte)0x41, (byte)12, (short)0x416,
                3, (byte)9, 3, (byte)9, 0x80000001u, (byte)2, 0UL, (short)0, (byte)0, (byte)10, 5, (byte)5, 0);
            // Script writes the bodies in table order, so Data starts right after Main; data + 18
            // skips the 16 zero bytes and 01 02 to reach $AB.
            int data = code + Main(0).Length;
            // JTS lists the script offsets of the two address operands, code+5 in Jump and code+14
            // in Every, which is what turns them into ^.Label0 and ^.Label1.
            byte[] script = H.Script(new byte[] { 0x4D, 0x5A, 0, 0 },
                ("Main", true, Main(data + 18)),
                ("Data", false, H.Cat(new byte[16], (byte)1, (byte)2, (byte)0xAB, (byte)0xCD)),
                ("JTS", false, H.Cat(code + 5, code + 14)),
                ("LDS", false, lds));

            string output = H.Run(H.Dir(script), "s.bin");

            // A label inside a data section breaks the &DB line, so $01 $02 and $AB $CD are
            // printed on separate lines around ^.Label1.
            Assert.Contains("\n\nSECTION CODE Main\n\nJump ^.Label0\n\n^.Label0\n" +
                "Every ^.Label1 %-5 *1.5 \"Привет\" 'It''s \"ok\"#01' _2 02.01.2013,03:04:05.6 ~A ~~Ж\n" +
                "Call @3 @_1 *0 $ .\nText 'It''s \"ok\"#0001'\n\nSECTION DATA Data\n\n" +
                "&DB $00 $00 $00 $00 $00 $00 $00 $00 $00 $00 $00 $00 $00 $00 $00 $00\n" +
                "&DB $01 $02\n^.Label1\n&DB $AB $CD\nДекомпиляция выполнена успешно.\n", output);
            // JTS and LDS are used as tables and are not printed as data sections.
            Assert.DoesNotContain("SECTION DATA JTS", output);
            Assert.DoesNotContain("SECTION DATA LDS", output);
        }

        [Fact]
        public void DecompilesToAFileAsUtf16()
        {
            string dir = H.Dir(BlockScript);
            string output = H.Run(dir, "-v", "s.bin", "out.txt");
            Assert.Contains("Декомпиляция выполнена успешно.", output);
            Assert.DoesNotContain("SECTION", output);
            byte[] text = File.ReadAllBytes(Path.Combine(dir, "out.txt"));
            // The file starts with the UTF-16 little-endian byte order mark.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, text[..2]);
            Assert.Contains("\nSECTION CODE Main\n\nCall $ 'абв' .\n", Encoding.Unicode.GetString(text).Replace("\r\n", "\n"));
        }

        [Fact]
        public void CommandDescriptions()
        {
            string dir = H.Dir(BlockScript);
            File.Move(Path.Combine(dir, "NeoS0M.cmd"), Path.Combine(dir, "my.cmd"));
            // Without -descr the program looks for NeoS0M.cmd in the current folder and reports
            // its full path.
            Assert.Contains("Файл описания команд «" + Path.Combine(dir, "NeoS0M.cmd") + "» не найден", H.Run(dir, "s.bin"));
            Assert.Contains("Call $ 'абв' .", H.Run(dir, "s.bin", "-descr=my.cmd"));

            string missing = H.Run(dir, "s.bin", "-descr=none.cmd");
            Assert.Contains("Файл описания команд «none.cmd» не найден", missing);
            Assert.DoesNotContain("Выполняется", missing);

            File.WriteAllText(Path.Combine(dir, "bad.cmd"), "2,0,,Jump,0,#\n\nx,0,,Bad\n");
            string bad = H.Run(dir, "s.bin", "-descr=bad.cmd");
            Assert.Contains("Ошибка в строке 3 файла описания команд: невозможно декодировать «x,0,,Bad»", bad);
            Assert.DoesNotContain("Выполняется", bad);
        }

        [Fact]
        public void CodePage()
        {
            string dir = H.Dir(BlockScript);
            // Under code page 866 the same bytes E0 E1 E2 decode to 'рст'.
            Assert.Contains("Call $ 'рст' .", H.Run(dir, "s.bin", "-cp=866"));
            string output = H.Run(dir, "-cp=abc", "s.bin");
            Assert.Contains("ОШИБКА: Неверная кодовая страница. Используется кодовая страница по умолчанию (1251).", output);
            Assert.Contains("Call $ 'абв' .", output);
        }

        [Fact]
        public void VerboseReport()
        {
            // 12 + 13 + 12 = 37 = 25h, Main's offset in the report; JTS follows at 37 + 9 = 46 =
            // 2Eh, and 46 + 4 + 8 for the CRC gives the size 58.
            int code = H.BodyStart("Main", "JTS");
            string dir = H.Dir(H.Script(new byte[4], ("Main", true, H.Cat(2, (byte)7, code)), ("JTS", false, H.Cat(code + 5))));
            string[] report =
            {
                "Файл «s.bin» успешно прочитан.\nРазмер кода скрипта, байт:\t58\nСмещение кода скрипта в файле:\t4h\nКонтрольная сумма скрипта:\t",
                "Секций в скрипте: 2\nСекция №1:Main\tСмещение:25h\tДлина:9\tТип:*CODE\nСекция №2:JTS\tСмещение:2Eh\tДлина:4\tТип:DATA\n" +
                "\tСформирован список меток на основе JTS.\n\tВсего меток: 1, ссылок на метки: 1\n\t\tМетка: ^.Label0\t Смещение: 25h\n"
            };
            // The checksum value itself is not asserted; the expected report is split just after
            // its label.
            string verbose = H.Run(dir, "s.bin", "-v"), quiet = H.Run(dir, "s.bin");
            foreach (string r in report)
            {
                Assert.Contains(r, verbose);
                Assert.DoesNotContain(r, quiet);
            }
            // Jump targets Main's own first byte, so the label is printed before the Jump.
            Assert.Contains("\n^.Label0\nJump ^.Label0\n", quiet);
        }

        [Fact]
        public void Rejections()
        {
            byte[] good = H.Script(new byte[0], ("Main", true, H.Cat(2, (byte)7, 5)));
            byte[] badLength = (byte[])good.Clone(), badSignature = (byte[])good.Clone(), badChecksum = (byte[])good.Clone();
            // The last byte is the high byte of the trailing length, so setting it to 1 adds 2^24
            // to the length.
            badLength[^1] = 1;
            badSignature[0] = (byte)'X';
            // Index ^5 is the last CRC byte, just before the four-byte length, so only the
            // checksum breaks.
            badChecksum[^5] ^= 1;
            var cases = new (byte[] File, string Message)[]
            {
                (null, "Файл «s.bin» не найден."),
                (new byte[33], "Файл «s.bin» не является откомпилированным скриптом Neo Sign 0f Misery."),
                (badLength, "Файл «s.bin» не является откомпилированным скриптом Neo Sign 0f Misery."),
                (badSignature, "Файл «s.bin» не является откомпилированным скриптом Neo Sign 0f Misery."),
                (badChecksum, "Контрольная сумма скрипта неверна."),
                (H.Script(new byte[10]), "Некорректный список секций в скрипте."),
                (H.Script(new byte[0], ("JTS", false, new byte[6])), "Некорректная инфорамация в таблице меток."),
                (H.Script(new byte[0], ("Main", true, H.Cat(99))),
                    "Ошибка. Декомпиляция остановлена на смещении 25.\nОшибка при декомпиляции секции Main\nДекомпиляция секции невозможна.\n"),
            };
            foreach (var c in cases)
            {
                // For the missing-file case the folder is built with the good script, which is
                // then deleted.
                string dir = H.Dir(c.File ?? good);
                if (c.File == null)
                    File.Delete(Path.Combine(dir, "s.bin"));
                string output = H.Run(dir, "s.bin");
                Assert.Contains(c.Message, output);
                Assert.DoesNotContain("успешно", output);
            }
        }
    }
}
