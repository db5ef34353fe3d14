/*
 * Checks when and where Fredbear appears in a level. Host.BuildLevel places the player and the
 * level points, Host.Run advances time, and World.Fred finds the spawned FredEntity. The tests
 * cover the spawn delay and the choice of point, the five-second retry, the /fredbear command that
 * only spawns on the host, and noises that send him to investigate.
 */
using System.Linq;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NightmareFredbear.Tests;

[Collection("Plugin")]
public class LevelTests
{
    [Fact]
    public void HeAppearsAfterTheDelayAtTheFarthestPointAndANewLevelResetsHim()
    {
        // The player stands at the origin, with level points at z 10, 30, 40 and 50.
        PlayerAvatar player = Host.BuildLevel(Vector3.zero, new[] { 10f, 30f, 40f, 50f }.Select(z => new Vector3(0f, 0f, z)));
        LevelPoint[] points = Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None);
        // Two points are marked as truck and start room. The expected spawn at z 30 then shows
        // that the points at z 40 and 50 are passed over and the farthest of the others is chosen.
        points[3].Truck = true;
        points[2].inStartRoom = true;
        // He is still absent 0.1 s before the delay ends. The next 0.2 s crosses it.
        Host.Run(Plugin.SpawnDelay.Value - 0.1f);
        Assert.Null(World.Fred);
        string log = PluginFixture.Capture(() => Host.Run(0.2f));
        Assert.Contains("Nightmare Fredbear appeared at (0.00, 0.00, 30.00)", log);
        Assert.NotNull(World.Fred);

        // Building a new level and running one frame removes the earlier Fredbear. The delay then
        // restarts, and he appears at the new level's only point, z 20.
        Host.BuildLevel(Vector3.zero, new[] { new Vector3(0f, 0f, 20f) });
        Engine.RunFrame(Host.Frame);
        Assert.Null(World.Fred);
        Host.Run(Plugin.SpawnDelay.Value);
        Assert.Equal(20f, World.Fred.transform.position.z, 0.1f);
    }

    [Fact]
    public void WithNoUsablePointTheSpawnIsTriedAgainFiveSecondsLater()
    {
        // The only point is 10 m above any floor, too far to reach the navmesh.
        Host.BuildLevel(Vector3.zero, new[] { new Vector3(0f, 10f, 20f) });
        // The first attempt comes just after the delay, and the next one follows 5 s later. Both
        // log the failure and leave no Fredbear.
        string first = PluginFixture.Capture(() => Host.Run(Plugin.SpawnDelay.Value + 0.1f));
        string again = PluginFixture.Capture(() => Host.Run(5f));
        Assert.Contains("No spawn point found, retry later", first);
        Assert.Contains("No spawn point found, retry later", again);
        Assert.Null(World.Fred);
    }

    [Fact]
    public void FredbearCommandSpawnsHimNearThePlayerOnlyOnTheHost()
    {
        // The grid is 81 points 6 m apart, from 0 to 48 m on x and z, around a player at (2, 0,
        // 2).
        var grid = Enumerable.Range(0, 9).SelectMany(x => Enumerable.Range(0, 9).Select(z => new Vector3(x * 6f, 0f, z * 6f)));
        PlayerAvatar player = Host.BuildLevel(new Vector3(2f, 0f, 2f), grid);
        Engine.RunFrame(Host.Frame);
        UnityEngine.Random.InitState(1);   // the 40 tries at a point 8 to 22 m away succeed
        // As a peer in a room without being master, the command still returns true but spawns
        // nothing.
        PhotonNetwork.InRoom = true;
        try { Assert.True(DebugCommandHandler.Run("/fredbear")); }
        finally { PhotonNetwork.InRoom = false; }
        Assert.Null(World.Fred);

        Assert.True(DebugCommandHandler.Run("/fredbear"));
        // Offline, the same command spawns him 8 to 22 m from the player.
        Assert.InRange(Vector3.Distance(World.Fred.transform.position, player.transform.position), 8f, 22f);
    }

    [Fact]
    public void ANoiseWithinReachSendsHimToInvestigateIt()
    {
        // He appears at z 30 with the player at z -20, 50 m away.
        PlayerAvatar player = World.Spawn(new Vector3(0f, 0f, 30f), new Vector3(0f, 0f, -20f));
        EnemyDirector director = World.Add<EnemyDirector>(player, Vector3.zero);
        FredState before = World.Fred.State;
        // The noise is 7 m from him, beyond the 6 m reach, so his state stays as it was. At 5 m
        // away it switches him to Investigate and he walks past x 4.
        director.SetInvestigate(new Vector3(7f, 0f, 30f), 2f);   // reach 6 m
        Assert.Equal(before, World.Fred.State);

        director.SetInvestigate(new Vector3(5f, 0f, 30f), 2f);
        Assert.Equal(FredState.Investigate, World.Fred.State);
        Assert.NotEqual(float.MaxValue, World.RunUntil(() => World.Fred.transform.position.x > 4f, 5f));

        // A big noise beside a player sends him after that player.
        player.transform.position = new Vector3(5f, 0f, 40f);
        // Now the noise has radius 10 and lies 2 m from the moved player, so it turns him to Aggro
        // instead.
        director.SetInvestigate(new Vector3(5f, 0f, 38f), 10f);
        Assert.Equal(FredState.Aggro, World.Fred.State);
    }
}
