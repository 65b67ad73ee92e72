/*
 * Writes console lines in a named color under one shared lock, so concurrent callers cannot mix
 * one message's color change with another's text.
 */
using System;

namespace bstcs.Util
{
    public static class DebugInfo
    {
        private static readonly object _lock = new object();

        public static void Write(string msg, string color)
        {
            lock (_lock)
            {
                ConsoleColor cc;
                // Names match ConsoleColor case-insensitively, so "red" gives Red; an unknown name
                // keeps the current color, and ResetColor still runs.
                if (Enum.TryParse(color, true, out cc))
                {
                    Console.ForegroundColor = cc;
                }
                Console.WriteLine(msg);
                Console.ResetColor();
            }
        }

        public static void WriteRed(string msg)
        {
            Write(msg, "red");
        }

        public static void WriteYellow(string msg)
        {
            Write(msg, "yellow");
        }

        public static void Print(string msg)
        {
            Write(msg, "gray");
        }

        public static void TracePrint(Exception ex)
        {
            WriteRed(ex.ToString());
        }
    }
}
