/*
 * Does the script host's part through the stand-in in stubs/: creates the script, whose game folder
 * is this program's base directory, raises Tick a few times at its Interval, then Aborted, and
 * prints the script's log. Put HandlingReplacement.asi or AllCars4x4-HandlingReplacement.asi in
 * that folder to try the helper library check.
 */
using System;
using System.IO;
using System.Threading;

namespace AllCars4x4.Example
{
    public static class Program
    {
        public static void Main()
        {
            Console.WriteLine("Game folder: " + AppDomain.CurrentDomain.BaseDirectory);
            AllCars4x4 script = new AllCars4x4();

            for (int tick = 0; tick < 3; tick++)
            {
                Thread.Sleep(script.Interval);
                script.RaiseTick();
            }

            script.RaiseAborted();

            string logPath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "scripts",
                "AllCars4x4-4WD.log");
            Console.WriteLine("Log " + logPath + ":");
            Console.Write(File.Exists(logPath) ? File.ReadAllText(logPath) : "(empty)" + Environment.NewLine);
        }
    }
}
