/*
 * Serves as the BepInEx entry point: Awake binds four settings under the General section, creates
 * a kept object that carries AfterLifeManager, and applies every Harmony patch in the assembly.
 * One of those patches is the PlayerDeath postfix below, which passes each death to the manager.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MivaDor;

[BepInPlugin(Guid, "AfterLife", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Used both as the plug-in's GUID and as the Harmony instance id.
    /// </summary>
    internal const string Guid = "MivaDor.AfterLife";

    internal static ManualLogSource Log { get; private set; }
    internal static ConfigEntry<bool> Enabled { get; private set; }
    internal static ConfigEntry<int> MinimumPlayers { get; private set; }
    internal static ConfigEntry<float> MonsterLifetime { get; private set; }
    internal static ConfigEntry<float> MinimumSpawnDistance { get; private set; }

    private void Awake()
    {
        // The logger and the settings are set before the manager is added, so they are ready
        // before the manager's Awake runs.
        Log = Logger;
        Enabled = Config.Bind("General", "Enabled", true, "Whether the first player to die in a level possesses a monster.");
        MinimumPlayers = Config.Bind("General", "MinimumPlayers", 2, "Players needed in the room for a possession to start.");
        MonsterLifetime = Config.Bind("General", "MonsterLifetime", 60f, "Seconds the possession lasts.");
        MinimumSpawnDistance = Config.Bind("General", "MinimumSpawnDistance", 10f, "Metres the monster spawns at least from every living player.");

        var managerObject = new GameObject("MivaDor.AfterLifeManager");
        // The manager's object outlives scene loads, so one manager follows the whole run.
        DontDestroyOnLoad(managerObject);
        managerObject.AddComponent<AfterLifeManager>();
        // Scans this assembly for classes marked with HarmonyPatch, PlayerDeathPatch among them.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
    }

    internal static void Debug(string message)
    {
        Log.LogDebug(message);
    }
}

[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeath))]
internal static class PlayerDeathPatch
{
    /// <summary>
    /// Harmony calls this after PlayerDeath has returned, for every avatar that dies; __instance is
    /// the dying avatar, and the Instance check skips the call when the manager is missing or
    /// destroyed.
    /// </summary>
    private static void Postfix(PlayerAvatar __instance)
    {
        if (AfterLifeManager.Instance)
            AfterLifeManager.Instance.TryHandleFirstDeath(__instance);
    }
}
