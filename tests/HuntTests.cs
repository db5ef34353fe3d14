using UnityEngine;
using Xunit;

namespace NightmareFredbear.Tests;

[Collection("Plugin")]
public class HuntTests
{
    static readonly Vector3 Spot = new(0f, 0f, 10f);

    static float Until(FredState s, float max) => World.RunUntil(() => World.Fred.State == s, max);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HeSeesAStandingPlayerAggrosChasesAndKills(bool instantKill)
    {
        Plugin.InstantKill.Value = instantKill;
        try
        {
            PlayerAvatar player = World.Spawn(Spot);
            Assert.InRange(Until(FredState.Aggro, 1f), 0.3f, 0.7f);   // the meter fills in 0.5 s
            Assert.InRange(Until(FredState.Chase, 2f), 1.1f, 1.3f);
            Assert.NotEqual(float.MaxValue, Until(FredState.Kill, 3f));
            World.RunUntil(() => player.deadSet, 2f);
            Assert.Equal(instantKill, player.deadSet);
            Assert.Equal(instantKill ? 0 : 100, player.playerHealth.health);

            // The grace after a kill belongs to its level: in the next one he sees at once.
            Assert.NotEqual(float.MaxValue, Until(FredState.Patrol, 2f));
            World.Spawn(Spot);
            Assert.InRange(Until(FredState.Aggro, 1f), 0.3f, 0.7f);
        }
        finally { Plugin.InstantKill.Value = true; }
    }

    [Fact]
    public void AWallBlocksSight()
    {
        PlayerAvatar player = World.Spawn(Spot);
        World.Wall(player, new Vector3(0f, 2f, 5f), new Vector3(6f, 4f, 0.5f));
        Assert.Equal(float.MaxValue, Until(FredState.Aggro, 3f));
    }

    [Fact]
    public void ACrouchingPlayerIsSeenOnlyAtTheShorterRange()
    {
        PlayerAvatar player = World.Spawn(Spot);
        player.isCrouching = true;   // 14 m x 0.6 = 8.4 m
        player.transform.position = new Vector3(0f, 0f, 1f);
        Assert.Equal(float.MaxValue, Until(FredState.Aggro, 3f));
        player.transform.position = new Vector3(0f, 0f, 5f);
        Assert.InRange(Until(FredState.Aggro, 4f), 2f, 3f);   // the meter fills in 2.5 s
    }

    [Fact]
    public void SprintingCloseBehindHimAggrosAtOnce()
    {
        PlayerAvatar player = World.Spawn(Spot);
        player.transform.position = new Vector3(0f, 0f, 15f);   // 5 m behind, out of his view
        Assert.Equal(float.MaxValue, Until(FredState.Aggro, 1f));
        player.isSprinting = true;
        Assert.InRange(Until(FredState.Aggro, 1f), 0f, 0.05f);
    }

    [Fact]
    public void LosingSightForLoseSightSecondsSendsHimToSearchTheLastSeenSpot()
    {
        PlayerAvatar player = World.Spawn(Spot);
        Until(FredState.Chase, 3f);
        // Out of sight and reach, high above a spot away from where he last saw the player.
        player.transform.position = new Vector3(10f, 20f, 0f);
        Assert.InRange(Until(FredState.Investigate, 8f), Plugin.LoseSight.Value, Plugin.LoseSight.Value + 0.1f);
        World.RunUntil(() => World.Fred.State != FredState.Investigate, 15f);
        Assert.InRange(Vector3.Distance(World.Fred.transform.position, Vector3.zero), 0f, 1f);
    }

    [Fact]
    public void ALaterChaseLeapsOntoALedgeOnlyWhenItStalls()
    {
        World.Spawn(Spot);
        Assert.NotEqual(float.MaxValue, Until(FredState.Kill, 5f));   // the first chase ends beside the player
        // The next level's player stands on a 3 m box, 8 m away on the flat.
        PlayerAvatar player = World.Spawn(Spot, new Vector3(0f, 3f, 2f));
        World.Wall(player, new Vector3(0f, 1.5f, 2f), new Vector3(1f, 3f, 1f));
        Until(FredState.Chase, 3f);
        // Closing in counts as progress; he leaps once the path stalls within 1.2 m.
        Assert.NotEqual(float.MaxValue, World.RunUntil(() => World.Fred.transform.position.y > 0.01f, 3f));
        Vector3 gap = World.Fred.transform.position - player.transform.position;
        gap.y = 0f;
        Assert.InRange(gap.magnitude, 1f, 1.3f);
    }

    [Fact]
    public void HeChasesASpawnedMonsterAndHurtsItAtTheImpactTime()
    {
        // The player is far behind the monster, out of his sight.
        PlayerAvatar player = World.Spawn(Spot, new Vector3(0f, 0f, -40f));
        EnemyDirector director = World.Add<EnemyDirector>(player, Vector3.zero);
        Enemy monster = World.Add<Enemy>(player, new Vector3(0f, 0f, 4f));
        EnemyParent parent = monster.gameObject.AddComponent<EnemyParent>();
        (parent.Spawned, parent.Enemy) = (true, monster);
        (monster.EnemyParent, monster.Health, monster.HasHealth) = (parent, monster.gameObject.AddComponent<EnemyHealth>(), true);
        director.enemiesSpawned.Add(parent);

        Assert.NotEqual(float.MaxValue, Until(FredState.Aggro, 1f));
        Assert.NotEqual(float.MaxValue, Until(FredState.Kill, 5f));
        float impact = FredEntity.ImpactTime[World.Fred.KillIndex];
        Assert.InRange(World.RunUntil(() => monster.Health.dead, 3f), impact, impact + 0.05f);
    }
}
