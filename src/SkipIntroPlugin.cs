/*
 * Suppresses the game's startup intro cinematic, the first-start menu animation and the logo
 * screens shown while the first scene loads, and can hide the BepInEx console window. Awake binds
 * two config switches, checks by reflection that the targeted members exist, then applies the
 * Harmony patch classes one by one; if anything throws, its patches are removed and it stays
 * inactive. The patches reach the live plugin through the static Instance, and every helper they
 * call checks the Enabled switch. Update and several patches retry the same idempotent helpers,
 * because the cinematics manager and console can appear after Awake.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Jalrovo.ValheimSkipIntro
{
    [BepInPlugin(PluginId, "Valheim Skip Intro", PluginVersion)]
    [BepInProcess("valheim.exe")]
    public sealed class SkipIntroPlugin : BaseUnityPlugin
    {
        public const string PluginId = "jalrovo.valheim.skipintro";
        public const string PluginVersion = "0.4.1";

        /// <summary>
        /// Handle the nested patch classes use to reach config and helpers; it is set only after
        /// the batch-mode check and cleared in OnDestroy, and every patch checks it for null before
        /// use.
        /// </summary>
        internal static SkipIntroPlugin Instance;

        private ConfigEntry<bool> _enabled;
        private ConfigEntry<bool> _hideConsole;
        private Harmony _harmony;
        /// <summary>
        /// Set once the console window has been hidden, so later calls from Update skip the native
        /// calls entirely.
        /// </summary>
        private bool _consoleHidden;

        private const int HideWindowCommand = 0; // SW_HIDE

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr windowHandle, int command);

        private void Awake()
        {
            // Do nothing on the no-graphics dedicated server.
            if (Application.isBatchMode) return;

            Instance = this;
            _enabled = Config.Bind("General", "Enabled", true, "Skip Valheim's startup intro cinematic and first-start developer/menu intro.");
            _hideConsole = Config.Bind("General", "HideBepInExConsole", true, "Hide the BepInEx console window after this plugin loads (Windows only).");

            try
            {
                // Runs before the Harmony instance exists, so a missing member throws with nothing
                // patched yet; PlayIntroCinematic is not checked here because it is optional and
                // handled by TargetAvailable below.
                ValidateHooks();
                _harmony = new Harmony(PluginId);
                // If a later patch throws, the catch block unpatches the classes already applied
                // here.
                _harmony.CreateClassProcessor(typeof(SkipFirstStartupMenuIntro)).Patch();
                _harmony.CreateClassProcessor(typeof(SkipDeveloperLogos)).Patch();
                _harmony.CreateClassProcessor(typeof(KeepDeveloperLogosHidden)).Patch();
                _harmony.CreateClassProcessor(typeof(KeepStartupCoroutineLogoHidden)).Patch();
                _harmony.CreateClassProcessor(typeof(DisableCinematicIntroOnAwake)).Patch();

                // Patching this class is conditional so that game builds without
                // PlayIntroCinematic still get every other hook instead of failing into the catch
                // block.
                if (TargetAvailable(typeof(FejdStartup)))
                {
                    _harmony.CreateClassProcessor(typeof(SkipStartupIntro)).Patch();
                }
                else
                {
                    Logger.LogInfo("Legacy intro hook unavailable; using cinematic flag and menu Start hook.");
                }

                // Covers the case where the cinematics manager already exists before its Awake
                // postfix could fire.
                DisableStartupIntroIfReady();
                HideBepInExConsoleIfRequested();
                Logger.LogInfo("Valheim Skip Intro " + PluginVersion + " loaded.");
            }
            catch (Exception e)
            {
                // UnpatchSelf removes only patches owned by this plugin's Harmony id, rolling back
                // whatever was applied before the failure.
                if (_harmony != null) _harmony.UnpatchSelf();
                Logger.LogError("Valheim Skip Intro could not install its startup hook and remains inactive. " + e);
            }
        }

        /// <summary>
        /// Both helpers are cheap and repeatable, so polling them each frame catches a cinematics
        /// manager created later and a console that shows up after load.
        /// </summary>
        private void Update()
        {
            DisableStartupIntroIfReady();
            HideBepInExConsoleIfRequested();
        }

        private void HideBepInExConsoleIfRequested()
        {
            // The config entries are null when Awake returned early in batch mode, yet Update
            // still runs, so this check keeps it harmless there.
            if (_consoleHidden || _hideConsole == null || !_hideConsole.Value) return;
            // GetConsoleWindow and ShowWindow are Windows APIs, so other platforms return here.
            if (Application.platform != RuntimePlatform.WindowsPlayer) return;

            IntPtr consoleWindow = GetConsoleWindow();
            if (consoleWindow == IntPtr.Zero) return; // BepInEx is not using a console window.

            ShowWindow(consoleWindow, HideWindowCommand);
            _consoleHidden = true;
        }

        private void DisableStartupIntroIfReady()
        {
            // Null-checked because Update can reach this even when Awake returned before binding
            // the config.
            if (_enabled == null || !_enabled.Value) return;
            CinematicsManager manager = CinematicsManager.s_instance;
            if (manager != null) manager.m_introOnStartup = false;
        }

        private void DisableFirstStartupMenuIntro(FejdStartup startup)
        {
            // No null check on _enabled: this is reached only from patches, which exist only after
            // Awake bound it.
            if (!_enabled.Value || startup == null) return;
            if (startup.m_menuAnimator != null) startup.m_menuAnimator.SetBool("FirstStartup", false);
        }

        /// <summary>
        /// Looks for a parameterless instance method, public or not, and returns false when the
        /// game build lacks it.
        /// </summary>
        internal static bool TargetAvailable(Type startupType) =>
            startupType.GetMethod("PlayIntroCinematic", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;

        private static void ValidateHooks()
        {
            if (AccessTools.DeclaredMethod(typeof(FejdStartup), "Start", Type.EmptyTypes) == null)
                throw new MissingMethodException(typeof(FejdStartup).FullName, "Start");
            if (AccessTools.DeclaredMethod(typeof(SceneLoader), "LoadSceneAsync") == null)
                throw new MissingMethodException(typeof(SceneLoader).FullName, "LoadSceneAsync");
            if (AccessTools.Field(typeof(CinematicsManager), "m_introOnStartup") == null)
                throw new MissingFieldException(typeof(CinematicsManager).FullName, "m_introOnStartup");
            if (AccessTools.Field(typeof(FejdStartup), "m_menuAnimator") == null)
                throw new MissingFieldException(typeof(FejdStartup).FullName, "m_menuAnimator");
            if (AccessTools.DeclaredMethod(typeof(SceneLoader), "StartLoading") == null)
                throw new MissingMethodException(typeof(SceneLoader).FullName, "StartLoading");
            if (AccessTools.DeclaredMethod(typeof(SceneLoader), "Update") == null)
                throw new MissingMethodException(typeof(SceneLoader).FullName, "Update");
            if (AccessTools.Field(typeof(SceneLoader), "_showLogos") == null)
                throw new MissingFieldException(typeof(SceneLoader).FullName, "_showLogos");
            if (AccessTools.Field(typeof(SceneLoader), "coffeeStainLogo") == null)
                throw new MissingFieldException(typeof(SceneLoader).FullName, "coffeeStainLogo");
            if (AccessTools.Field(typeof(SceneLoader), "ironGateLogo") == null)
                throw new MissingFieldException(typeof(SceneLoader).FullName, "ironGateLogo");
            if (AccessTools.Field(typeof(SceneLoader), "gameLogo") == null)
                throw new MissingFieldException(typeof(SceneLoader).FullName, "gameLogo");
        }

        /// <summary>
        /// Clears the private _showLogos flag and deactivates the three logo objects; it runs
        /// around StartLoading and before every SceneLoader Update, so a logo switched back on is
        /// turned off again on the next frame.
        /// </summary>
        private void DisableSceneLoaderLogos(SceneLoader loader)
        {
            if (!_enabled.Value || loader == null) return;

            FieldInfo showLogos = AccessTools.Field(typeof(SceneLoader), "_showLogos");
            if (showLogos != null) showLogos.SetValue(loader, false);

            HideSceneLoaderObject(loader, "coffeeStainLogo");
            HideSceneLoaderObject(loader, "ironGateLogo");
            HideSceneLoaderObject(loader, "gameLogo");
        }

        private static void HideSceneLoaderObject(SceneLoader loader, string fieldName)
        {
            FieldInfo field = AccessTools.Field(typeof(SceneLoader), fieldName);
            // A missing field or a value that is not a GameObject yields null and is skipped.
            GameObject target = field == null ? null : field.GetValue(loader) as GameObject;
            if (target != null) target.SetActive(false);
        }

        private void OnDestroy()
        {
            // Removes all hooks so nothing calls into a destroyed plugin.
            if (_harmony != null) _harmony.UnpatchSelf();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// The prefix clears the cinematic flag before the menu starts; the postfix turns off the
        /// FirstStartup animator bool after Start has set up the menu.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "Start")]
        private static class SkipFirstStartupMenuIntro
        {
            private static void Prefix()
            {
                SkipIntroPlugin plugin = Instance;
                if (plugin != null)
                {
                    plugin.DisableStartupIntroIfReady();
                    plugin.HideBepInExConsoleIfRequested();
                }
            }

            private static void Postfix(FejdStartup __instance)
            {
                SkipIntroPlugin plugin = Instance;
                if (plugin != null) plugin.DisableFirstStartupMenuIntro(__instance);
            }
        }

        /// <summary>
        /// Hooked on both sides so logos are off before loading begins and again after StartLoading
        /// has run, in case it enabled them.
        /// </summary>
        [HarmonyPatch(typeof(SceneLoader), "StartLoading")]
        private static class SkipDeveloperLogos
        {
            private static void Prefix(SceneLoader __instance)
            {
                SkipIntroPlugin plugin = Instance;
                if (plugin != null) plugin.DisableSceneLoaderLogos(__instance);
            }

            private static void Postfix(SceneLoader __instance)
            {
                SkipIntroPlugin plugin = Instance;
                if (plugin != null) plugin.DisableSceneLoaderLogos(__instance);
            }
        }

        [HarmonyPatch(typeof(SceneLoader), "Update")]
        private static class KeepDeveloperLogosHidden
        {
            private static void Prefix(SceneLoader __instance)
            {
                SkipIntroPlugin plugin = Instance;
                if (plugin != null) plugin.DisableSceneLoaderLogos(__instance);
            }
        }

        [HarmonyPatch(typeof(SceneLoader), "LoadSceneAsync")]
        private static class KeepStartupCoroutineLogoHidden
        {
            /// <summary>
            /// ___gameLogo is Harmony's injection of the instance's private gameLogo field;
            /// replacing __result means the caller receives the wrapping coroutine instead of the
            /// original.
            /// </summary>
            private static void Postfix(ref IEnumerator __result, GameObject ___gameLogo)
            {
                SkipIntroPlugin plugin = Instance;
                if (plugin != null && plugin._enabled.Value && __result != null)
                    __result = HideAfterEachStep(__result, ___gameLogo);
            }

            /// <summary>
            /// If the original coroutine yields three times, gameLogo is deactivated before each of
            /// the three yields and once more in finally when the loop ends or the wrapper is
            /// disposed; each yielded value is passed on unchanged.
            /// </summary>
            private static IEnumerator HideAfterEachStep(IEnumerator original, GameObject gameLogo)
            {
                try
                {
                    while (original.MoveNext())
                    {
                        if (gameLogo != null) gameLogo.SetActive(false);
                        yield return original.Current;
                    }
                }
                finally
                {
                    if (gameLogo != null) gameLogo.SetActive(false);
                    (original as IDisposable)?.Dispose();
                }
            }
        }

        [HarmonyPatch(typeof(CinematicsManager), "Awake")]
        private static class DisableCinematicIntroOnAwake
        {
            /// <summary>
            /// Clears the flag right after the manager's Awake; it has effect only if s_instance is
            /// already set by then, otherwise the Update polling catches it.
            /// </summary>
            private static void Postfix()
            {
                SkipIntroPlugin plugin = Instance;
                if (plugin != null) plugin.DisableStartupIntroIfReady();
            }
        }

        /// <summary>
        /// Applied only when TargetAvailable found PlayIntroCinematic; the prefix clears the
        /// cinematic flag and the first-start menu bool just before the intro would play.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "PlayIntroCinematic")]
        private static class SkipStartupIntro
        {
            private static void Prefix(FejdStartup __instance)
            {
                SkipIntroPlugin plugin = Instance;
                if (plugin != null)
                {
                    plugin.DisableStartupIntroIfReady();
                    plugin.DisableFirstStartupMenuIntro(__instance);
                }
            }
        }
    }
}
