using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The tests share Harmony's patches and the game's statics, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalrovo.ValheimSkipIntro.Tests
{
    /// <summary>
    /// Each test loads the plugin and drives the stand-in game the way the example does, in a
    /// folder of its own so that each reads its own config file.
    /// </summary>
    public sealed class SkipIntroPluginTests : IDisposable
    {
        /// <summary>
        /// RunGame's six values when nothing is skipped: intro played, FirstStartup, _showLogos and
        /// the three logos.
        /// </summary>
        private const string Unpatched = "True True True True True True";

        /// <summary>
        /// Static because Harmony calls the static postfix; the wrapper resets it when first
        /// stepped and sets it in its finally.
        /// </summary>
        private static bool _otherModCoroutineDisposed;

        private readonly Harmony _otherMod = new Harmony("other.mod");
        private readonly StringWriter _log = new StringWriter();
        private SkipIntroPlugin _plugin;

        public SkipIntroPluginTests()
        {
            // The plugin's config path is relative, BepInEx/config under the current directory, so
            // each test reads and writes its own file.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            Console.SetOut(_log);
            // The static survives between tests, so an instance from an earlier test would
            // otherwise still be set when Start runs.
            CinematicsManager.s_instance = null;
            // Another mod wraps the coroutine first, so the plugin's wrapper disposes this one.
            _otherMod.Patch(AccessTools.Method(typeof(SceneLoader), "LoadSceneAsync"),
                postfix: new HarmonyMethod(typeof(SkipIntroPluginTests), nameof(OtherModPostfix)) { priority = Priority.First });
        }

        public void Dispose()
        {
            _plugin?.SendMessage("OnDestroy");
            // Removes only the patches owned by "other.mod", leaving the plugin's to OnDestroy.
            _otherMod.UnpatchSelf();
        }

        /// <summary>
        /// Replacing __result through ref makes callers of LoadSceneAsync get the wrapper instead
        /// of the game's enumerator.
        /// </summary>
        private static void OtherModPostfix(ref IEnumerator __result) => __result = OtherModCoroutine(__result);

        private static IEnumerator OtherModCoroutine(IEnumerator original)
        {
            _otherModCoroutineDisposed = false;
            try
            {
                while (original.MoveNext()) yield return original.Current;
            }
            finally
            {
                // Runs both when the original finishes and when the wrapper is disposed while
                // suspended at yield return.
                _otherModCoroutineDisposed = true;
            }
        }

        private void Load(string config = null)
        {
            // Without a config the file is absent, so the plugin's bindings write their defaults
            // and use them.
            if (config != null)
            {
                Directory.CreateDirectory("BepInEx/config");
                File.WriteAllText("BepInEx/config/" + SkipIntroPlugin.PluginId + ".cfg", config);
            }
            _plugin = new SkipIntroPlugin();
            _plugin.SendMessage("Awake");
        }

        private static FejdStartup StartMenu()
        {
            FejdStartup startup = new FejdStartup { m_menuAnimator = new Animator() };
            startup.SendMessage("Start");
            return startup;
        }

        private static SceneLoader NewLoader() =>
            new SceneLoader { coffeeStainLogo = new GameObject(), ironGateLogo = new GameObject(), gameLogo = new GameObject() };

        private static string Logos(SceneLoader loader) =>
            loader._showLogos + " " + loader.coffeeStainLogo.activeSelf + " " + loader.ironGateLogo.activeSelf + " " + loader.gameLogo.activeSelf;

        /// <summary>
        /// Runs the game's startup once: whether the intro played, the menu's FirstStartup, then
        /// _showLogos and each logo after the first loading step.
        /// </summary>
        private string RunGame()
        {
            new CinematicsManager().SendMessage("Awake");
            _plugin?.SendMessage("Update");
            FejdStartup startup = StartMenu();
            SceneLoader loader = NewLoader();
            loader.StartLoading();
            loader.SendMessage("Update");
            loader.LoadSceneAsync().MoveNext();
            return startup.m_introPlayed + " " + startup.m_menuAnimator.GetBool("FirstStartup") + " " + Logos(loader);
        }

        [Fact]
        public void Load_PatchesEveryHookAndLogs()
        {
            Load();

            // Every hook the plugin relies on must list the plugin's id among its patch owners.
            foreach ((Type type, string name) in new[] { (typeof(FejdStartup), "Start"), (typeof(FejdStartup), "PlayIntroCinematic"),
                (typeof(SceneLoader), "StartLoading"), (typeof(SceneLoader), "Update"), (typeof(SceneLoader), "LoadSceneAsync"), (typeof(CinematicsManager), "Awake") })
                Assert.Contains(SkipIntroPlugin.PluginId, Harmony.GetPatchInfo(AccessTools.Method(type, name)).Owners);
            Assert.Contains("Valheim Skip Intro 0.4.1 loaded.", _log.ToString());
        }

        [Fact]
        public void IntroCinematic_IsSkippedFromEveryHook()
        {
            // An instance that woke before the plugin loaded must be cleared during loading; the
            // later checks cover the CinematicsManager.Awake hook, the plugin's Update and
            // FejdStartup.Start in turn.
            CinematicsManager early = new CinematicsManager();
            early.SendMessage("Awake");
            Load();
            Assert.False(early.m_introOnStartup);

            CinematicsManager manager = new CinematicsManager();
            manager.SendMessage("Awake");
            Assert.False(manager.m_introOnStartup);

            manager.m_introOnStartup = true;
            _plugin.SendMessage("Update");
            Assert.False(manager.m_introOnStartup);

            manager.m_introOnStartup = true;
            Assert.False(StartMenu().m_introPlayed);
            Assert.False(manager.m_introOnStartup);
        }

        [Fact]
        public void FirstStartupMenuIntro_IsSkippedAfterStartAndBeforePlayIntroCinematic()
        {
            Load();
            FejdStartup startup = StartMenu();
            Assert.False(startup.m_menuAnimator.GetBool("FirstStartup"));

            // The flags are set back to true so the PlayIntroCinematic hook alone must clear them.
            new CinematicsManager().SendMessage("Awake");
            CinematicsManager.s_instance.m_introOnStartup = true;
            startup.m_menuAnimator.SetBool("FirstStartup", true);
            startup.SendMessage("PlayIntroCinematic");
            Assert.False(startup.m_menuAnimator.GetBool("FirstStartup"));
            Assert.False(CinematicsManager.s_instance.m_introOnStartup);
        }

        [Fact]
        public void DeveloperLogos_StayHiddenThroughLoading()
        {
            Load();
            SceneLoader loader = NewLoader();
            loader.StartLoading();
            Assert.Equal("False False False False", Logos(loader));

            // Set back to true so that Update is checked without relying on StartLoading having
            // hidden the logos.
            loader._showLogos = true;
            loader.SendMessage("Update");
            Assert.Equal("False False False False", Logos(loader));

            IEnumerator loading = loader.LoadSceneAsync();
            int steps = 0;
            for (; loading.MoveNext(); steps++) Assert.False(loader.gameLogo.activeSelf);
            Assert.Equal(3, steps);

            // A coroutine stopped after one step and then disposed must leave the game logo hidden
            // even though it was shown in between, and must dispose the other mod's wrapper inside
            // it.
            IEnumerator stopped = loader.LoadSceneAsync();
            stopped.MoveNext();
            loader.gameLogo.SetActive(true);
            ((IDisposable)stopped).Dispose();
            Assert.False(loader.gameLogo.activeSelf);
            Assert.True(_otherModCoroutineDisposed);
        }

        [Fact]
        public void Disabled_SkipsNothing()
        {
            // Enabled under [General] is written as false before the plugin is constructed, so its
            // Awake reads the disabled setting.
            Load("[General]\nEnabled = false\n");
            Assert.Equal(Unpatched, RunGame());
        }

        [Fact]
        public void BatchMode_PluginStaysOutOfTheWay()
        {
            // The example runs as its own process because Application.isBatchMode reads the
            // process's command line, which a test cannot change in-process.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "-batchmode" })
            {
                RedirectStandardOutput = true
            };
            using Process example = Process.Start(start);
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();

            Assert.Equal(0, example.ExitCode);
            Assert.Contains("intro played True", output);
            // No False anywhere means every value stayed as the game set it, in both the loaded
            // and the unloaded run.
            Assert.DoesNotContain("False", output);
            Assert.DoesNotContain("0.4.1 loaded.", output);
        }

        [Fact]
        public void Unload_LeavesTheGameUnpatchedAndOtherModsPatches()
        {
            Load();
            _plugin.SendMessage("OnDestroy");
            // Cleared so that Dispose does not send OnDestroy a second time.
            _plugin = null;

            Assert.Null(SkipIntroPlugin.Instance);
            Assert.Equal(Unpatched, RunGame());
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(SceneLoader), "LoadSceneAsync"));
            Assert.DoesNotContain(SkipIntroPlugin.PluginId, patches.Owners);
            // Unloading removes only the plugin's own patches; the other owner's postfix on the
            // coroutine stays.
            Assert.Contains("other.mod", patches.Owners);
        }
    }
}
