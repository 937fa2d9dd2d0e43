// Does the host's part: loads the plugin as the loader does, drives the stand-in game as the
// game does, and prints what the plugin changed. Pass -batchmode to start as a dedicated server.
using System;
using System.Collections;
using Jalrovo.ValheimSkipIntro;
using UnityEngine;

// The plugin is constructed and sent Awake before any game object exists, so its Awake runs before
// CinematicsManager's Awake in RunGame.
SkipIntroPlugin plugin = new SkipIntroPlugin();
plugin.SendMessage("Awake");
RunGame(plugin);
plugin.SendMessage("OnDestroy");
Console.WriteLine("Plugin unloaded.");
// The second run has no plugin to send Update to, so its lines show what is left of the plugin's
// changes after OnDestroy.
RunGame(null);

// CinematicsManager's Awake runs first so that s_instance is already set when the plugin's Update
// and FejdStartup.Start read it; with a null plugin the ?. calls do nothing.
static void RunGame(SkipIntroPlugin plugin)
{
    CinematicsManager manager = new CinematicsManager();
    manager.SendMessage("Awake");
    plugin?.SendMessage("Update");
    FejdStartup startup = new FejdStartup { m_menuAnimator = new Animator() };
    startup.SendMessage("Start");
    plugin?.SendMessage("Update");
    Console.WriteLine("FejdStartup.Start: m_introOnStartup " + manager.m_introOnStartup + ", intro played " + startup.m_introPlayed
        + ", FirstStartup " + startup.m_menuAnimator.GetBool("FirstStartup"));

    SceneLoader loader = new SceneLoader { coffeeStainLogo = new GameObject(), ironGateLogo = new GameObject(), gameLogo = new GameObject() };
    loader.StartLoading();
    PrintLogos("SceneLoader.StartLoading", loader);
    for (int frame = 1; frame <= 2; frame++)
    {
        loader.SendMessage("Update");
        plugin?.SendMessage("Update");
        PrintLogos("SceneLoader.Update frame " + frame, loader);
    }

    IEnumerator loading = loader.LoadSceneAsync();
    for (int step = 1; loading.MoveNext(); step++) PrintLogos("LoadSceneAsync step " + step, loader);
    PrintLogos("LoadSceneAsync done", loader);
}

static void PrintLogos(string step, SceneLoader loader) =>
    Console.WriteLine(step + ": _showLogos " + loader._showLogos + ", coffeeStainLogo " + loader.coffeeStainLogo.activeSelf
        + ", ironGateLogo " + loader.ironGateLogo.activeSelf + ", gameLogo " + loader.gameLogo.activeSelf);
