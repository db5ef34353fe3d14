/*
 * Verifies what the plugin's Awake leaves behind, using the single shared load from PluginFixture.
 * The settings come from the config file the fixture writes, so they show that the file's values
 * override the defaults, out-of-range values are clamped, and missing keys fall back to defaults.
 * It also checks the Harmony patches on four game methods, the two networked event names, the
 * debug command and the director object.
 */
using System.Linq;
using HarmonyLib;
using REPOLib.Modules;
using Xunit;

namespace NightmareFredbear.Tests;

[Collection("Plugin")]
public class LoadTests(PluginFixture fixture)
{
    [Fact]
    public void AwakeBindsSettingsPatchesRegistersAndStartsTheDirector()
    {
        Assert.Contains("[Info:NightmareFredbear] NightmareFredbear 0.5.0 loaded", fixture.LoadLog);
        // The fixture's config file sets 3.
        Assert.Equal(3f, Plugin.SpawnDelay.Value);   // the file wins over 25
        Assert.Equal(2f, Plugin.Volume.Value);       // 5 clamped to the range 0..2
        Assert.Equal(180f, Plugin.Respawn.Value);    // not in the file: the default

        var targets = new[]
        {
            AccessTools.Method(typeof(EnemyDirector), "PickEnemies"), AccessTools.Method(typeof(HurtCollider), "Update"),
            AccessTools.Method(typeof(ItemGun), "ShootBullet"), AccessTools.Method(typeof(EnemyDirector), "SetInvestigate")
        };
        // Each of the four methods must list Plugin.Guid among its patch owners.
        Assert.All(targets, m => Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(m).Owners));
        // Names are sorted so that registration order does not matter.
        Assert.Equal(new[] { "NightmareFredbear_Kill_v1", "NightmareFredbear_State_v1" }, NetworkedEvent.Names.OrderBy(n => n));
        Assert.True(DebugCommandHandler.Commands.ContainsKey("fredbear"));
        Assert.NotNull(FredDirector.Instance);
        Assert.Equal(Plugin.Name, FredDirector.Instance.gameObject.name);
    }
}
