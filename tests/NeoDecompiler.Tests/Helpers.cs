using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NeoDecompiler;
using Xunit;

// The program's console, current directory and Logger.Verbose are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NeoDecompiler.Tests
{
    static class H
    {
        public const string Cmd =
            "1,0,,Every,0,#,+,*,$,!,@(var),+(timedate),~(ansi-char),~(wide-char)\n" +
            "2,0,,Jump,0,#\n" +
            "3,0,?,Call,0,#\n" +
            "4,0,,Chars,0,~(ansi-char),~(wide-char)\n" +
            "5,0,,Text,0,$\n";

        // Joins ints, uints and shorts (little-endian), longs, ulongs, bytes and byte arrays.
        public static byte[] Cat(params object[] parts)
        {
            var r = new List<byte>();
            foreach (object p in parts)
                r.AddRange(p switch
                {
                    byte b => new[] { b },
                    byte[] a => a,
                    short s => BitConverter.GetBytes(s),
                    int i => BitConverter.GetBytes(i),
                    uint u => BitConverter.GetBytes(u),
                    long l => BitConverter.GetBytes(l),
                    ulong ul => BitConverter.GetBytes(ul),
                    _ => throw new ArgumentException(p.ToString())
                });
            return r.ToArray();
        }

        // Offset in the script of the first section body, after the signature, count and table.
        public static int BodyStart(params string[] names) => 12 + names.Sum(n => n.Length + 9);

        // A compiled script after the prefix: signature, section table, bodies, CRC64, then its length.
        public static byte[] Script(byte[] prefix, params (string Name, bool Code, byte[] Body)[] sections)
        {
            var s = new List<byte>(Cat(Encoding.ASCII.GetBytes("_NeoS0M_"), sections.Length));
            foreach (var x in sections)
                s.AddRange(Cat(Encoding.ASCII.GetBytes(x.Name), (byte)0, x.Code ? 1 : 0, x.Body.Length));
            foreach (var x in sections)
                s.AddRange(x.Body);
            s.AddRange(Cat(CRC64.Calculate(s.ToArray(), 0, s.Count)));
            return Cat(prefix, s.ToArray(), s.Count);
        }

        // A new folder holding the descriptions file NeoS0M.cmd and the script s.bin.
        public static string Dir(byte[] script)
        {
            string dir = Directory.CreateTempSubdirectory("neo").FullName;
            File.WriteAllText(Path.Combine(dir, "NeoS0M.cmd"), Cmd);
            File.WriteAllBytes(Path.Combine(dir, "s.bin"), script);
            return dir;
        }

        // Starts the program in dir as a user would and returns what it printed.
        public static string Run(string dir, params string[] args)
        {
            string cwd = Directory.GetCurrentDirectory();
            TextWriter stdout = Console.Out;
            var output = new StringWriter();
            Directory.SetCurrentDirectory(dir);
            Console.SetOut(output);
            Logger.Verbose = false;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                typeof(Decompiler).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(stdout);
                Directory.SetCurrentDirectory(cwd);
            }
            return output.ToString().Replace("\r\n", "\n");
        }
    }
}
