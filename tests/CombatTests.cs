/*
 * Checks how Fredbear takes damage and how a tier-three enemy pick is redirected. Hits runs an
 * action and captures the console output, then keeps the number from each "Fredbear hit for N"
 * line in logged order. This lets every damage check compare the whole sequence of hits. Throw
 * launches a small 2 kg body at him. Each test that changes a plugin setting restores it in a
 * finally block, because the other test classes in the "Plugin" collection share the same single
 * plugin load.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace NightmareFredbear.Tests;

[Collection("Plugin")]
public class CombatTests
{
    /// <summary>
    /// Spot is where he appears through World.Spawn. FarAway puts the player 50 m behind him, so he
    /// is not set off by seeing them.
    /// </summary>
    static readonly Vector3 Spot = new(0f, 0f, 10f), FarAway = new(0f, 0f, -40f);

    /// <summary>
    /// An empty array means no hit was registered.
    /// </summary>
    static string[] Hits(System.Action act) =>
        Regex.Matches(PluginFixture.Capture(act), @"Fredbear hit for (\d+)").Select(m => m.Groups[1].Value).ToArray();

    /// <summary>
    /// The body starts at z 8, 2 m short of Spot, and moves along +z toward him. Its momentum is
    /// mass 2 times speed, so the speed alone sets whether the impact counts.
    /// </summary>
    static Rigidbody Throw(PlayerAvatar level, float speed)
    {
        Rigidbody body = World.Add<Rigidbody>(level, new Vector3(0f, 1f, 8f));
        body.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        (body.mass, body.linearVelocity) = (2f, new Vector3(0f, 0f, speed));
        return body;
    }

    [Fact]
    public void GunsHurtCollidersAndThrownBodiesHurtHimAndAHitTurnsHimOnThePlayer()
    {
        PlayerAvatar player = World.Spawn(Spot, FarAway);
        player.isDisabled = true;   // nobody to turn on yet
        ItemGun gun = World.Add<ItemGun>(player, new Vector3(0f, 1.5f, 0f));
        Assert.Empty(Hits(() => gun.ShootBullet(new Vector3(3f, 1.5f, 20f), false)));   // 1.5 m beside him
        // The same shot aimed straight at him with the true flag logs one hit of 40.
        Assert.Equal(new[] { "40" }, Hits(() => gun.ShootBullet(new Vector3(0f, 1.5f, 20f), true)));

        HurtCollider enemyAttack = World.Add<HurtCollider>(player, Spot + Vector3.up);
        enemyAttack.gameObject.AddComponent<BoxCollider>();
        (enemyAttack.enemyLogic, enemyAttack.enemyDamage, enemyAttack.enemyHost) = (true, 10, World.Add<Enemy>(player, FarAway));
        Assert.Empty(Hits(() => Host.Run(0.2f)));
        enemyAttack.enemyHost = null;
        Assert.Equal(new[] { "10", "10" }, Hits(() => Host.Run(0.95f)));   // once per 0.5 s
        // The attack is destroyed here, or it would keep adding hits to the later runs.
        Object.Destroy(enemyAttack.gameObject);

        // At 3 m/s the body carries 6 of momentum and deals nothing. At 5 m/s it carries 10 and
        // deals 30.
        Throw(player, 3f);
        Assert.Empty(Hits(() => Host.Run(1f)));
        Throw(player, 5f);
        Assert.Equal(new[] { "30" }, Hits(() => Host.Run(1f)));   // 2 kg x 5 m/s x 3

        // None of the earlier hits turned him on the player while the player was disabled. Once
        // the player is enabled, a single shot sets Aggro.
        Assert.NotEqual(FredState.Aggro, World.Fred.State);
        player.isDisabled = false;
        gun.ShootBullet(new Vector3(0f, 1.5f, 20f), true);
        Assert.Equal(FredState.Aggro, World.Fred.State);
    }

    [Fact]
    public void AtZeroHpHeHidesIgnoresHitsAndReturnsAfterRespawnSeconds()
    {
        (Plugin.Health.Value, Plugin.Respawn.Value) = (50, 2f);
        try
        {
            PlayerAvatar player = World.Spawn(Spot, FarAway);
            ItemGun gun = World.Add<ItemGun>(player, new Vector3(0f, 1.5f, 0f));
            gun.ShootBullet(new Vector3(0f, 1.5f, 20f), true);
            Assert.NotEqual(FredState.Hidden, World.Fred.State);
            gun.ShootBullet(new Vector3(0f, 1.5f, 20f), true);
            Assert.Equal(FredState.Hidden, World.Fred.State);
            Assert.Empty(Hits(() => gun.ShootBullet(new Vector3(0f, 1.5f, 20f), true)));
            Assert.InRange(World.RunUntil(() => World.Fred.State != FredState.Hidden, 3f), 1.9f, 2.1f);
        }
        finally { (Plugin.Health.Value, Plugin.Respawn.Value) = (500, 180f); }
    }

    /// <summary>
    /// The three cases are: blocked with one tier-two setup, which is picked instead; blocked with
    /// none, which keeps the tier-three setup; and not blocked, which keeps tier three.
    /// </summary>
    [Theory]
    [InlineData(true, 1, 2)]
    [InlineData(true, 0, 3)]
    [InlineData(false, 1, 3)]
    public void ATierThreePickComesFromTierTwoWhenBlocked(bool block, int tier2Count, int expectedTier)
    {
        Plugin.BlockTier3.Value = block;
        EnemyDirector director = new GameObject("EnemyDirector").AddComponent<EnemyDirector>();
        try
        {
            director.enemiesDifficulty2.AddRange(Enumerable.Range(0, tier2Count).Select(_ => new EnemySetup()));
            director.enemiesDifficulty3.Add(new EnemySetup());
            // PickEnemies is private, so it is called by reflection with the tier-three list.
            // Assert.Single then requires exactly one enemy in enemyList.
            AccessTools.Method(typeof(EnemyDirector), "PickEnemies").Invoke(director, new object[] { director.enemiesDifficulty3 });
            Assert.Contains(Assert.Single(director.enemyList), expectedTier == 2 ? director.enemiesDifficulty2 : director.enemiesDifficulty3);
        }
        finally { Plugin.BlockTier3.Value = true; Object.Destroy(director.gameObject); }
    }
}
