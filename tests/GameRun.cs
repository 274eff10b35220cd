using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace InvisibleHolsters.Tests
{
    /// <summary>
    /// One run of the stand-in game (Game.dll beside the tests) in a new folder: the mod is loaded
    /// as MelonLoader loads it, then the commands, split at ';', are typed on standard input.
    /// </summary>
    internal sealed class GameRun
    {
        public readonly string Output;
        private readonly string _folder;

        /// <param name="config">Written to the preferences file before the start.</param>
        /// <param name="afterStart">Called with the folder once the mod has started, before the commands.</param>
        public GameRun(string commands, string config = null, Action<string> afterStart = null)
        {
            _folder = Directory.CreateTempSubdirectory().FullName;
            if (config != null) WriteConfig(_folder, config);
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Game.dll"))
            {
                WorkingDirectory = _folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using var game = Process.Start(start);
            var output = new StringBuilder();
            if (afterStart != null)
            {
                for (string line; (line = game.StandardOutput.ReadLine()) != null;)
                {
                    output.AppendLine(line);
                    if (line.Contains("BoneMenu integration initialized")) break;
                }
                afterStart(_folder);
            }
            game.StandardInput.Write(string.Join("\n", commands.Split(';').Select(c => c.Trim())) + "\n");
            game.StandardInput.Close();
            output.Append(game.StandardOutput.ReadToEnd());
            game.WaitForExit();
            Output = output.ToString();
        }

        public static void WriteConfig(string folder, string config)
        {
            Directory.CreateDirectory(Path.Combine(folder, "UserData"));
            File.WriteAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg"), "[HolsterHider]\n" + config + "\n");
        }

        public string Saved => File.ReadAllText(Path.Combine(_folder, "UserData", "MelonPreferences.cfg"));

        /// <summary>
        /// The rig's block of each `show`, in order: every line's last word ("shown", "hidden" or
        /// "nothing") under the rest of the line, e.g. "slot 0" or "left hand holds magazine".
        /// </summary>
        public List<Dictionary<string, string>> Shows(string rig = "player")
        {
            var shows = new List<Dictionary<string, string>>();
            Dictionary<string, string> block = null;
            foreach (var line in Output.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                if (!line.StartsWith("  ")) block = null;
                if (line == "rig " + rig || line == "rig " + rig + " (local)") shows.Add(block = new Dictionary<string, string>());
                else if (block != null) block[line[2..line.LastIndexOf(' ')]] = line[(line.LastIndexOf(' ') + 1)..];
            }
            return shows;
        }
    }
}
