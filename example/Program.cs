// The example: starts the game's part with the mod, then serves as the game's console (one command per line); the
// player and the world are saved on quitting.
using System;
using System.Collections.Generic;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Host.Start();
            Host.Frame();
            Print();
            Console.WriteLine("Type a console command (necroneck show, necrotome, ...); an empty line or end of input quits.");
            string line;
            while (!string.IsNullOrWhiteSpace(line = Console.ReadLine()))
            {
                Host.Run(line);
                Print();
            }
            // the game saves the player and the world when it quits
            GameManager.Instance.SaveLocalPlayerData();
            Host.SaveWorld();
        }

        // The console and the log print themselves; the rest of what the player saw or heard is printed here.
        private static void Print()
        {
            foreach (string seen in Host.Seen())
            {
                Console.WriteLine(seen);
            }
        }
    }
}
