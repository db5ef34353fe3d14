/*
 * Relays the monster from host to clients over two REPOLib networked events, one for state plus
 * pose and one for a kill start. Register must run before either Send method, since the sends use
 * the event objects it creates. Sends do nothing outside an online room. Receivers ignore events
 * on the host and payloads with fewer than four fields, then pass the unpacked values to
 * FredDirector.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

namespace NightmareFredbear;

// Host sends state + position; clients puppet from it.
static class FredNet
{
    static NetworkedEvent _state, _kill;

    public static bool Online => SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom;
    public static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    public static void Register()
    {
        _state = new NetworkedEvent("NightmareFredbear_State_v1",
            e => { if (IsHost) return;
                if (e.CustomData is not object[] d || d.Length < 4) return;
                // The casts rely on the field order SendState writes: state byte, position,
                // rotation, target.
                FredDirector.Instance?.ClientState((FredState)(byte)d[0], (Vector3)d[1], (Quaternion)d[2], (int)d[3]); });
        _kill = new NetworkedEvent("NightmareFredbear_Kill_v1",
            e => { if (IsHost) return;
                if (e.CustomData is not object[] d || d.Length < 4) return;
                // The field order matches SendKill: victim, index, position, rotation.
                FredDirector.Instance?.PlayKill((int)d[0], (int)d[1], (Vector3)d[2], (Quaternion)d[3]); });
    }

    public static void SendState(FredState s, Vector3 pos, Quaternion rot, int target)
    {
        if (!Online) return;
        _state.RaiseEvent(new object[] { (byte)s, pos, rot, target },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    public static void SendKill(int victim, int index, Vector3 pos, Quaternion rot)
    {
        if (!Online) return;
        _kill.RaiseEvent(new object[] { victim, index, pos, rot },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }
}
