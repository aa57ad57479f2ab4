// The program's start, doing the engine's part: it sets the data folders, starts the game server's stand-in,
// registers a builder for each scene, loads the first scene and runs the player loop until the game quits.
//   dotnet run --project host [-- --frames N] [--seconds S]
// Lines typed on standard input press that input action (Rewired stand-in) or click the visible button of that name.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int maxFrames = IntArg(args, "--frames", 0);
            double maxSeconds = IntArg(args, "--seconds", 0);
            Settings.Apply();
            using var server = Settings.StartServer();
            Scenes.RegisterAll();
            Prefabs.Register();

            var typed = new ConcurrentQueue<string>();
            var reader = new Thread(() => { string line; while ((line = Console.In.ReadLine()) != null) typed.Enqueue(line.Trim()); }) { IsBackground = true };
            reader.Start();

            ApplyInFrame(typed);
            EngineLoop.Start(RenraVoScene.StartingScene.ToString(), typeof(RenraVoScene).Assembly);
            var clock = Stopwatch.StartNew();
            double last = 0;
            for (int frame = 1; !EngineLoop.QuitRequested; frame++)
            {
                double now = clock.Elapsed.TotalSeconds;
                EngineLoop.Tick((float)(now - last));
                last = now;
                if ((maxFrames > 0 && frame >= maxFrames) || (maxSeconds > 0 && now >= maxSeconds)) break;
                int sleep = (int)(1000.0 / 60 - (clock.Elapsed.TotalSeconds - now) * 1000);
                if (sleep > 0) Thread.Sleep(sleep);
            }
            return EngineLoop.ExitCode;
        }

        /// <summary>Typed lines are input: the engine reads its input inside the frame (EarlyUpdate), on the main thread.</summary>
        public static void ApplyInFrame(ConcurrentQueue<string> typed)
        {
            PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
            int early = Array.FindIndex(loop.subSystemList, s => s.type == typeof(UnityEngine.PlayerLoop.EarlyUpdate));
            loop.subSystemList[early].updateDelegate = () => { while (typed.TryDequeue(out string line)) if (line.Length > 0) ConsoleInput.Apply(line); };
            PlayerLoop.SetPlayerLoop(loop);
        }

        static int IntArg(string[] args, string name, int fallback)
        {
            int i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int v) ? v : fallback;
        }
    }
}
