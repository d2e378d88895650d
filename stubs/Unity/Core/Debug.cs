// Stand-in for Unity's Debug (the real Unity cannot be had here); only what src/ uses.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        // Every line logged, with its level ("INF ", "WRN ", "ERR ", "EXC "), for the example and the tests.
        public static readonly List<string> Logged = new List<string>();

        private static void Write(string line)
        {
            lock (Logged) Logged.Add(line);
            Console.Out.WriteLine(line);
        }

        public static void Log(object message) => Write("INF " + message);
        public static void LogWarning(object message) => Write("WRN " + message);
        public static void LogError(object message) => Write("ERR " + message);
        public static void LogException(Exception exception) => Write("EXC " + exception);
    }
}
