/*
 * Writes a line to the console only while ShowLog is set and either Verbose or force_show is true.
 */
using System;

namespace NeoDecompiler
{
    public class Logger
    {
        static bool ShowLog = true;
        public static bool Verbose = false;
        public static void Log(string s, bool force_show)
        {
            if (ShowLog)
            {
                if (Verbose || force_show)
                    Console.WriteLine(s);
            }
        }
    }
}
