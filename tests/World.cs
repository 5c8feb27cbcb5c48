using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Example;
using ModMenu;
using ShipMedbay;
using UnityEngine;
using Xunit;

// The tests share the plug-in's and the stand-ins' statics, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A fresh world each test: the example's ship with the plug-ins loaded, its output captured.</summary>
    internal class World : IDisposable
    {
        private static int _port = 20000 + Environment.ProcessId % 20000;
        private readonly TextWriter _console = Console.Out;
        public readonly StringWriter Out = new StringWriter();
        public Ship Ship;
        public int Port = _port++;

        public World(bool menu = true, bool hull = true, bool host = true, string config = null)
        {
            Console.SetOut(Out);
            Engine.Reset();
            Chainloader.PluginInfos.Clear();
            MenuApi.Rows.Clear();
            // A process loads the plug-in once; here each test loads it again.
            typeof(Hooks).GetField("_hull", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "medbay-tests", Guid.NewGuid().ToString("N"));
            if (config != null) { Directory.CreateDirectory(Paths.ConfigPath); File.WriteAllText(Cfg, config); }
            Ship = Ship.Build(host ? 0 : 1);
            Ship.Load(menu, hull);
            if (host) { Ship.Net.StartHost(Port); Wait(0.1f); }
        }

        public string Cfg => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        public StartOfRound Round => Ship.Round;
        public GameNetcodeStuff.PlayerControllerB P(int i) => Ship.Players[i];
        public MedState S => Host.State;
        public Transform Pod => Ship.Pod;
        public InteractTrigger Console_ => Ship.Console;

        public static void Near(Vector3 want, Vector3 got) => Assert.True((want - got).magnitude < 1e-3f, $"{want} != {got}");

        /// <summary>Real time each frame takes, so that messages over the link arrive between frames.</summary>
        public int FrameMs;

        /// <summary>Frames of 20 ms, in simulated time.</summary>
        public void Wait(float seconds)
        {
            for (float t = 0; t < seconds; t += 0.02f) { Engine.Step(0.02f); if (FrameMs > 0) System.Threading.Thread.Sleep(FrameMs); }
        }

        public string Run(params string[] commands) => string.Join("\n", commands.Select(c => Ship.Run(c)));

        /// <summary>Bought, with its pod built and the ship landed.</summary>
        public World Ready()
        {
            Run("credits 1000", "buy", "phase land");
            Wait(1.1f);
            Assert.True(Medbay.Built);
            return this;
        }

        public void Dispose()
        {
            Engine.Reset();
            Console.SetOut(_console);
        }
    }
}
