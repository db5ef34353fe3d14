// Stand-in for the host game's own classes that the plugin reaches: players, levels, monsters, the
// enemy director, hurt colliders, guns, chat commands and the SemiFunc helpers. Only what the plugin,
// the example and the tests call; fields read by name through Harmony keep their names and types.
// Camera and input effects have no effect here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => LevelGenerator.Instance != null;
    public static List<LevelPoint> LevelPointsGetAll() => Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None).ToList();
    public static List<PlayerAvatar> PlayerGetList() => Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).ToList();
    public static PlayerAvatar PlayerAvatarLocal() => PlayerGetList().FirstOrDefault(p => p.isLocal);
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int id) =>
        PlayerGetList().FirstOrDefault(p => p.photonView != null && p.photonView.ViewID == id);
    public static Camera MainCamera() => Camera.main;
    public static int LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default");
    public static void CameraShake(float strength, float duration) { }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    void Awake() => Instance = this;
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public bool inStartRoom;
}

public class PlayerAvatar : MonoBehaviour
{
    public bool isLocal, isDisabled, deadSet, isSprinting, isCrouching, isCrawling;
    public PhotonView photonView;
    public PlayerVoiceChat voiceChat;
    public PlayerHealth playerHealth;
}

public class PlayerVoiceChat : MonoBehaviour
{
    public float clipLoudness;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    /// <summary>Health falls by the damage; at 0 the player is dead.</summary>
    public void Hurt(int damage, bool savingGrace, int enemyIndex, bool hurtByOthers)
    {
        health = Math.Max(0, health - damage);
        if (health == 0) GetComponent<PlayerAvatar>().deadSet = true;
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public void InputDisable(float time) { }
}

public class CameraGlitch : MonoBehaviour
{
    public static CameraGlitch Instance;
    public void PlayLong() { }
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    public void AimTargetSet(Vector3 position, float time, float speed, GameObject obj, int priority) { }
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyHealth Health;
    public bool HasHealth;
    public Transform CenterTransform;
}

public class EnemyParent : MonoBehaviour
{
    public bool Spawned;
    public Enemy Enemy;
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public bool dead;

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        health = Math.Max(0, health - damage);
        dead = health == 0;
    }
}

/// <summary>Stands for a monster type that the director can spawn.</summary>
public class EnemySetup { }

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new();
    public List<EnemySetup> enemiesDifficulty2 = new(), enemiesDifficulty3 = new();
    /// <summary>The setups picked for this level.</summary>
    public List<EnemySetup> enemyList = new();

    void Awake() => instance = this;

    // Out of line, as the game's larger methods are, so the plugin's Harmony patches see every call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void PickEnemies(List<EnemySetup> _enemiesList) => enemyList.Add(_enemiesList[UnityEngine.Random.Range(0, _enemiesList.Count)]);

    // The stand-in's monsters have no senses of their own, so a noise reaches only the plugin's patch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInvestigate(Vector3 position, float radius) { }
}

public class HurtCollider : MonoBehaviour
{
    public bool enemyLogic;
    public int enemyDamage;
    public Enemy enemyHost;

    // Its hurting of the game's own players and monsters is not modelled; the plugin's patch adds his.
    void Update() { }
}

public class ItemGun : MonoBehaviour
{
    // Bullet effects are not modelled; the plugin's patch tests the shot against him.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootBullet(Vector3 _endPosition, bool _hit) { }
}

/// <summary>The game's chat commands: registered by name and run from a typed "/name args" line.</summary>
public static class DebugCommandHandler
{
    public static readonly Dictionary<string, ChatCommand> Commands = new();

    public sealed class ChatCommand
    {
        // Descriptions, suggestions and debug-only flags serve the game's chat box, which is not here.
        public ChatCommand(string name, string description, Action<bool, string[]> execute,
            Func<bool, string, string[], List<string>> suggest, Func<bool> isEnabled, bool debugOnly)
        {
            Name = name; Execute = execute; IsEnabled = isEnabled;
        }
        public string Name { get; }
        public Action<bool, string[]> Execute { get; }
        public Func<bool> IsEnabled { get; }
    }

    /// <summary>Runs a typed chat line; false when it names no enabled command.</summary>
    public static bool Run(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !words[0].StartsWith('/') || !Commands.TryGetValue(words[0][1..], out ChatCommand cmd) || !cmd.IsEnabled()) return false;
        cmd.Execute(false, words[1..]);
        return true;
    }
}
