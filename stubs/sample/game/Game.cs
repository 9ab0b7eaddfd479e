// Stand-in for the game itself: a tiny program that shows it was started by the launcher.
using System;
using System.IO;

namespace SampleGame
{
    public static class Game
    {
        /// <summary>
        /// Appends "game ran <version> <time>" to game_ran.txt beside the exe and prints it. The
        /// version is read from data/version.txt, which the sample script writes per version.
        /// </summary>
        public static int Main(string[] args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string versionFile = Path.Combine(dir, "data", "version.txt");
            string version = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "unknown";
            string line = "game ran " + version + " " + DateTimeOffset.Now.ToString("o");
            File.AppendAllText(Path.Combine(dir, "game_ran.txt"), line + Environment.NewLine);
            Console.WriteLine(line);
            return 0;
        }
    }
}
