using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using ObdaNia.Example;
using UnityEngine;
using Xunit;

// Harmony patches and PlacementState are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObdaNia.Tests
{
    // Each test gets a new world from the example's host, on the one plug-in it loaded, with the
    // console captured and its settings put back afterwards.
    public abstract class HostTest : IDisposable
    {
        protected static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.PluginGuid + ".cfg");
        protected static string LoadLog;
        private static readonly BaseUnityPlugin Loaded = Load();
        private readonly TextWriter _console = Console.Out;
        private readonly List<KeyValuePair<string, string>> _changed = new List<KeyValuePair<string, string>>();
        protected readonly StringWriter Output = new StringWriter();
        protected World World;

        private static BaseUnityPlugin Load()
        {
            // The tests start from the defaults, not from a file that an earlier run left.
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            BaseUnityPlugin plugin = World.LoadPlugin();
            Console.SetOut(console);
            LoadLog = log.ToString();
            return plugin;
        }

        protected HostTest()
        {
            Console.SetOut(Output);
            Rebuild();
            PlacementState.SetMode(PlacementState.RotY, false);
            PlacementState.Reset();
            PlacementState.PendingTilt = null;
            Do("frame 2");
        }

        // A new world: its player's Awake runs the conflict check again.
        protected void Rebuild()
        {
            World?.Dispose();
            World = new World(Loaded);
        }

        // Another mod's Harmony instance with a transpiler on the ghost update that changes nothing.
        protected static Harmony Foreign(string owner)
        {
            var harmony = new Harmony(owner);
            harmony.Patch(AccessTools.Method(typeof(Player), "UpdatePlacementGhost"), transpiler: new HarmonyMethod(typeof(HostTest), nameof(Unchanged)));
            return harmony;
        }

        private static IEnumerable<CodeInstruction> Unchanged(IEnumerable<CodeInstruction> code) => code;

        protected void Do(params string[] lines)
        {
            foreach (string line in lines) World.Do(line);
        }

        protected void Set(string path, string value) => _changed.Add(new KeyValuePair<string, string>(path, Loaded.Config.Set(path, value)));

        protected GameObject Ghost => PlayerFields.Ghost(World.Player);

        protected static void Near(float expected, float actual) => Assert.Equal(expected, actual, 0.01f);

        protected static void Near(Vector3 expected, Vector3 actual)
        {
            Near(expected.x, actual.x);
            Near(expected.y, actual.y);
            Near(expected.z, actual.z);
        }

        protected RectTransform Element(string path) => (RectTransform)World.Hud.m_rootObject.transform.Find(path);

        public void Dispose()
        {
            for (int i = _changed.Count - 1; i >= 0; i--) Loaded.Config.Set(_changed[i].Key, _changed[i].Value);
            foreach (string button in new[] { "LeftShift", "Backspace", "JoyAltKeys", "JoyRotate" }) ZInput.SetButton(button, false);
            ZInput.SetGamepad(false);
            ZInput.SetJoyRightStick(0f, 0f);
            World.Dispose();
            Console.SetOut(_console);
        }
    }
}
