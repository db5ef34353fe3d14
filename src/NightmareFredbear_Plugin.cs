/*
 * Entry point for the plugin. Awake binds the config, registers the network events, applies the
 * Harmony patches, and creates a hidden object that persists across scenes and carries
 * FredDirector. That object also runs the asset-loading coroutine, and Awake then registers a chat
 * command that forces a spawn. The patches route the game's own systems into FredDirector: tier-3
 * enemy picks are swapped for tier 2, hurt colliders and gun shots deal damage, and investigate
 * noises are heard.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace NightmareFredbear;

/// <summary>
/// Backed by a byte so FredNet can send a state as a single byte.
/// </summary>
public enum FredState : byte { Hidden, Patrol, Look, Investigate, Aggro, Chase, Kill }

[BepInPlugin("ValneBex.NightmareFredbear", "NightmareFredbear", "0.5.0")]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "ValneBex.NightmareFredbear";
    public const string Name = "NightmareFredbear";
    public const string Version = "0.5.0";

    internal static ManualLogSource Log;
    internal static string Dir;

    internal static ConfigEntry<float> SpawnChance, SpawnDelay, Respawn, WalkSpeed, SprintSpeed,
        VisionRange, KillRange, LoseSight, Volume, LightIntensity, Scale;
    internal static ConfigEntry<bool> InstantKill, BlockTier3;
    internal static ConfigEntry<int> Health, GunDamage;

    void Awake()
    {
        Log = Logger;
        // Folder holding the plugin assembly.
        Dir = Path.GetDirectoryName(Info.Location);
        SpawnChance = Config.Bind("Spawn", "SpawnChance", 1f, new ConfigDescription("Chance per level that Nightmare Fredbear appears (host decides).", new AcceptableValueRange<float>(0f, 1f)));
        SpawnDelay = Config.Bind("Spawn", "SpawnDelaySeconds", 25f, "Seconds after the level starts before he appears.");
        WalkSpeed = Config.Bind("Movement", "SearchWalkSpeed", 1f, "Patrol speed in m/s.");
        SprintSpeed = Config.Bind("Movement", "SprintSpeed", 6f, "Chase speed in m/s. Should be faster than a sprinting player.");
        VisionRange = Config.Bind("Senses", "VisionRange", 14f, "How far he sees a standing player (crouch x0.6, crawl x0.35).");
        LoseSight = Config.Bind("Senses", "LoseSightSeconds", 6f, "Seconds without sight before he gives up the chase and searches the last known spot.");
        KillRange = Config.Bind("Kill", "KillRange", 1.1f, "Horizontal distance at which the kill starts.");
        InstantKill = Config.Bind("Kill", "InstantKill", true, "Off = kill animation plays but the player survives (testing).");
        BlockTier3 = Config.Bind("Spawn", "BlockVanillaTier3", true, "Vanilla tier-3 slots are filled with tier-2 monsters: Fredbear is the only heavy hitter.");
        Respawn = Config.Bind("Spawn", "RespawnSeconds", 180f, "Seconds until he returns after being killed.");
        // The range keeps Scale between 0.8 and 2.5, so the divisions by it in FredEntity never
        // see zero.
        Scale = Config.Bind("Model", "Scale", 1.5f, new ConfigDescription("Size multiplier (1 = 2.2 m tall). Speeds, reach and hitbox scale with it.", new AcceptableValueRange<float>(0.8f, 2.5f)));
        Health = Config.Bind("Combat", "Health", 500, "Hit points. Weapons, explosions and thrown objects hurt him.");
        GunDamage = Config.Bind("Combat", "GunDamagePerBullet", 40, "Damage per gun bullet that crosses his body.");
        Volume = Config.Bind("Effects", "Volume", 1f, new ConfigDescription("Volume of his sounds.", new AcceptableValueRange<float>(0f, 2f)));
        LightIntensity = Config.Bind("Effects", "RedLightIntensity", 1f, new ConfigDescription("Multiplier for the red search light.", new AcceptableValueRange<float>(0f, 3f)));

        FredNet.Register();
        // Patches every Harmony-annotated class in this assembly.
        new Harmony(Guid).PatchAll();

        var go = new GameObject(Name);
        DontDestroyOnLoad(go);
        // The hide flags keep it out of the hierarchy and out of saves, so one director lasts the
        // whole session.
        go.hideFlags = HideFlags.HideAndDontSave;
        var dir = go.AddComponent<FredDirector>();
        // Assets load on the director's coroutine, not during Awake.
        dir.StartCoroutine(FredAssets.Load());

        Commands.RegisterCommand(new DebugCommandHandler.ChatCommand("fredbear", "Spawn Nightmare Fredbear near the players now (host only).",
            (isConsole, args) => FredDirector.Instance?.ForceSpawn(), null, () => true, false));
        Log.LogInfo(Name + " " + Version + " loaded");
    }
}

// ---------------------------------------------------------------- Harmony ---

[HarmonyPatch(typeof(EnemyDirector), "PickEnemies")]
static class NoTier3Patch
{
    /// <summary>
    /// Runs before PickEnemies. When the list passed in is the tier-3 list and tier 2 has entries,
    /// the argument is swapped so that call picks from tier 2. An empty tier 2 leaves tier 3 in
    /// place.
    /// </summary>
    static void Prefix(EnemyDirector __instance, ref List<EnemySetup> _enemiesList)
    {
        if (Plugin.BlockTier3.Value && ReferenceEquals(_enemiesList, __instance.enemiesDifficulty3)
            && __instance.enemiesDifficulty2.Count > 0)
            _enemiesList = __instance.enemiesDifficulty2;
    }
}

// Hurt colliders that damage enemies and belong to no enemy hurt him too.
[HarmonyPatch(typeof(HurtCollider), "Update")]
static class HurtColliderPatch
{
    static void Postfix(HurtCollider __instance)
    {
        FredDirector fred = FredDirector.Instance;
        // Skips colliders that do not hurt enemies, have zero or negative damage, or belong to an
        // enemy.
        if (fred == null || !__instance.enemyLogic || __instance.enemyDamage <= 0 || __instance.enemyHost != null)
            return;
        Collider c = __instance.GetComponent<Collider>();
        // Without a Collider, a 0.6 m box at the object's position stands in for its bounds. The
        // collider's instance id goes with the damage.
        if (fred.HitTest(c != null ? c.bounds : new Bounds(__instance.transform.position, Vector3.one * 0.6f)))
            fred.Damage(__instance.enemyDamage, __instance.GetInstanceID());
    }
}

// Gun pipeline: the hit test runs from the gun to the point it aimed at
[HarmonyPatch(typeof(ItemGun), "ShootBullet")]
static class GunPatch
{
    /// <summary>
    /// Runs before each bullet is fired, testing the segment from the gun to the end point. A hit
    /// deals the configured per-bullet damage with id -1.
    /// </summary>
    static void Prefix(ItemGun __instance, Vector3 _endPosition)
    {
        FredDirector fred = FredDirector.Instance;
        if (fred != null && fred.ShotHits(__instance.transform.position, _endPosition))
            fred.Damage(Plugin.GunDamage.Value, -1);
    }
}

// Noises that make enemies investigate reach him too.
[HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.SetInvestigate))]
static class InvestigatePatch
{
    /// <summary>
    /// Passes every investigate position and radius on to the director unchanged.
    /// </summary>
    static void Postfix(Vector3 position, float radius)
        => FredDirector.Instance?.Hear(position, radius);
}
