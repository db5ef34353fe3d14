/*
 * Checks how Fredbear's state and kills travel between peers. Peer sets Photon's in-room and
 * master flags. As host, the plugin puts state and kill events into NetworkedEvent.Outbox. Feeding
 * those events to NetworkedEvent.Receive as a client drives a puppet Fredbear and can kill the
 * client's player. Each test resets the flags to offline in finally, so that later tests run
 * singleplayer.
 */
using System.Linq;
using Example;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace NightmareFredbear.Tests;

[Collection("Plugin")]
public class NetTests
{
    /// <summary>
    /// These match the names that LoadTests expects to be registered.
    /// </summary>
    const string State = "NightmareFredbear_State_v1", Kill = "NightmareFredbear_Kill_v1";
    static readonly Vector3 Spot = new(0f, 0f, 10f);

    static void Peer(bool inRoom, bool master) => (PhotonNetwork.InRoom, PhotonNetwork.IsMasterClient) = (inRoom, master);

    [Fact]
    public void TheHostsStateAndKillsReachAClientsPuppetAndKillItsPlayer()
    {
        PlayerAvatar hostPlayer = Host.BuildLevel(Vector3.zero, new[] { Spot });
        Engine.RunFrame(Host.Frame);   // the new level takes away a Fredbear left from another test
        // Cleared so that only the events from this test are inspected.
        NetworkedEvent.Outbox.Clear();
        try
        {
            // As master, the full spawn, chase and kill run on this side. The test runs until the
            // host's player is dead.
            Peer(true, true);
            Host.Run(Plugin.SpawnDelay.Value);
            World.RunUntil(() => hostPlayer.deadSet, 10f);
            // A state payload is the state byte, the position, the rotation and an int. In the
            // chase states that int is 1001, the same as the kill event's first entry; the patrol
            // payload in the next test uses -1.
            var states = NetworkedEvent.Outbox.Where(e => e.Name == State).Select(e => (object[])e.Content).ToList();
            object[] kill = (object[])NetworkedEvent.Outbox.Single(e => e.Name == Kill).Content;
            Assert.Contains(states, s => (byte)s[0] == (byte)FredState.Chase && (int)s[3] == 1001);
            Assert.Equal(1001, kill[0]);

            Peer(true, false);
            PlayerAvatar player = Host.BuildLevel(new Vector3(0f, 0f, -3f), new[] { Spot });
            Engine.RunFrame(Host.Frame);
            // On the client, the first state creates the puppet exactly at the sent position.
            NetworkedEvent.Receive(State, states[0]);
            FredEntity puppet = World.Fred;
            Assert.Equal(Spot, puppet.transform.position);
            // A later state 1 to 5 m away is chosen so that the easing toward it can be measured.
            object[] later = states.First(s => Vector3.Distance((Vector3)s[1], Spot) is > 1f and < 5f);
            NetworkedEvent.Receive(State, later);
            Engine.RunFrame(Host.Frame);
            Assert.InRange(Vector3.Distance(puppet.transform.position, Spot), 0.01f, 1f);   // eased, not moved at once
            // After 0.5 s the puppet is within 0.05 m of the sent position.
            Host.Run(0.5f);
            Assert.InRange(Vector3.Distance(puppet.transform.position, (Vector3)later[1]), 0f, 0.05f);

            // The kill event alone sets the puppet to Kill and kills the client's own player
            // within 2 s.
            NetworkedEvent.Receive(Kill, kill);
            Assert.Equal(FredState.Kill, puppet.State);
            Assert.NotEqual(float.MaxValue, World.RunUntil(() => player.deadSet, 2f));
        }
        finally { Peer(false, false); }
    }

    [Fact]
    public void SingleplayerSendsNothingAndShortOrHostBoundEventsAreDropped()
    {
        // Offline, 0.5 s with him present puts nothing in the outbox.
        NetworkedEvent.Outbox.Clear();
        World.Spawn(Spot, new Vector3(0f, 0f, -40f));
        Host.Run(0.5f);
        Assert.Empty(NetworkedEvent.Outbox);

        object[] state = { (byte)FredState.Patrol, new Vector3(5f, 0f, 5f), Quaternion.identity, -1 };
        try
        {
            // The master ignores incoming state, so no puppet is made.
            Peer(true, true);
            Host.BuildLevel(Vector3.zero, new[] { Spot });
            Engine.RunFrame(Host.Frame);
            NetworkedEvent.Receive(State, state);
            Assert.Null(World.Fred);

            Peer(true, false);
            // As a client, a three-element payload is dropped. The full four-element one creates
            // the puppet.
            NetworkedEvent.Receive(State, state[..3]);
            Assert.Null(World.Fred);
            NetworkedEvent.Receive(State, state);
            Assert.NotNull(World.Fred);
        }
        finally { Peer(false, false); }
    }
}
