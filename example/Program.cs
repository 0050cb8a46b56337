using System;
using System.IO;
using UnityEngine;

namespace CALRERA.WindowFramework.Example
{
    /// <summary>
    /// Starts the demo as Unity would load its scene, then reads commands, one a line, from
    /// standard input or from a file named as argument.
    /// Arguments: [--data DIR] [--telemetry] [--no-player-themes] [SCRIPT]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string script = null;
            bool telemetry = false, playerThemes = true;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) Application.persistentDataPath = args[++i];
                else if (args[i] == "--telemetry") telemetry = true;
                else if (args[i] == "--no-player-themes") playerThemes = false;
                else script = args[i];
            }
            var scene = DemoScene.Build(telemetry, playerThemes);
            var commands = new CommandRunner(scene, Console.Out);
            commands.Wait(0.3f);
            using var input = script != null ? new StreamReader(script) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (!commands.Execute(line)) break;
            }
            // Unity writes PlayerPrefs to disk when the player quits, then destroys the scene's objects.
            PlayerPrefs.Save();
            StandInPlayerLoop.Reset();
            return 0;
        }
    }
}
