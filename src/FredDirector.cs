/*
 * Runs one host-driven monster per generated level. Update runs on every client, but only the host
 * thinks. HostTick rolls the spawn once, then drives a state machine (Hidden, Patrol, Look,
 * Investigate, Aggro, Chase, Kill) over a NavMeshAgent and a scripted jump arc. It broadcasts
 * state, pose and target through FredNet every 0.1 s and on each state change. Clients only mirror
 * what they receive through ClientState and PlayKill. A per-player detection meter, noises passed
 * to Hear and hits passed to Damage can all pull him into Aggro. A new LevelGenerator instance
 * wipes all of this state through ResetLevel.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace NightmareFredbear;

internal sealed class FredDirector : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so it refers to whichever director awoke last.
    /// </summary>
    public static FredDirector Instance;

    /// <summary>
    /// World positions of level points outside the truck and start room, rebuilt by ResetLevel;
    /// spawn spots and patrol goals are drawn only from these.
    /// </summary>
    private readonly List<Vector3> _points = new();
    /// <summary>
    /// Detection meter per player, keyed by photon view id; a value of 1 or more makes Sense enter
    /// Aggro. It is cleared on level reset, on spawn and after a kill.
    /// </summary>
    private readonly Dictionary<int, float> _meter = new();
    /// <summary>
    /// Resolved to an avatar by LookPoint every frame; -1 means no target.
    /// </summary>
    private int _netTarget = -1; // network-reported target view id (client side)
    /// <summary>
    /// Value is the Time.time at which a hit from that source last counted.
    /// </summary>
    private readonly Dictionary<int, float> _hitCd = new(); // damage source cooldowns

    private FredEntity _e;
    private NavMeshAgent _agent;
    private LevelGenerator _level;

    /// <summary>
    /// _rolled means the spawn chance has been drawn this level. _hasGoal says whether _goal is
    /// current, and Enter clears it.
    /// </summary>
    private bool _rolled, _active, _hasGoal;
    private float _levelTime, _stateTime, _sendTimer, _moveTimer;
    /// <summary>
    /// While _grace is positive, Sense and Hear ignore everything; a finished kill sets it to 5
    /// seconds.
    /// </summary>
    private float _noSight, _grace, _stuckTimer;
    private PlayerAvatar _target;
    private Vector3 _goal, _lastSeen, _stuckPos;
    private int _hp;
    private float _respawn;
    private float _stagger;
    /// <summary>
    /// _target (a survivor) and _prey (a monster) are set together with the other one cleared.
    /// _killPrey is a monster still waiting for its delayed hurt.
    /// </summary>
    private Enemy _prey, _killPrey;
    /// <summary>
    /// Seconds into the Kill state at which _killPrey is hurt, read from FredEntity.ImpactTime.
    /// </summary>
    private float _killImpact;

    // Playful movement: jumping and jumping down
    private bool _jumping, _offMesh;
    /// <summary>
    /// _jT is normalised jump progress from 0 to 1, _jDur the jump length in seconds, and _jH the
    /// arc's peak height. _offTimer counts seconds spent gliding off the navmesh during a chase.
    /// </summary>
    private float _jT, _jDur, _jH, _offTimer;
    /// <summary>
    /// _jumpCd is set to 2 s by every jump. _stuck counts chase seconds in which the flat distance
    /// did not shrink.
    /// </summary>
    private float _jumpCd, _stuck;
    private Vector3 _jFrom, _jTo;
    /// <summary>
    /// Smallest flat distance to the target reached in the current run-up; MaxValue restarts the
    /// progress tracking.
    /// </summary>
    private float _lastFlat = float.MaxValue;

    /// <summary>
    /// Harmony field references that read non-public fields of game types by name, each built once
    /// for the class.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsDisabled =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> DeadSet =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsSprinting =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isSprinting");
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsCrouching =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isCrouching");
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsCrawling =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isCrawling");
    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerVoiceChat> Voice =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerVoiceChat>("voiceChat");
    private static readonly AccessTools.FieldRef<PlayerVoiceChat, float> Loudness =
        AccessTools.FieldRefAccess<PlayerVoiceChat, float>("clipLoudness");
    private static readonly AccessTools.FieldRef<LevelPoint, bool> InStartRoom =
        AccessTools.FieldRefAccess<LevelPoint, bool>("inStartRoom");
    private static readonly AccessTools.FieldRef<EnemyParent, bool> EpSpawned =
        AccessTools.FieldRefAccess<EnemyParent, bool>("Spawned");
    private static readonly AccessTools.FieldRef<EnemyParent, Enemy> EpEnemy =
        AccessTools.FieldRefAccess<EnemyParent, Enemy>("Enemy");
    private static readonly AccessTools.FieldRef<Enemy, EnemyParent> EParent =
        AccessTools.FieldRefAccess<Enemy, EnemyParent>("EnemyParent");
    private static readonly AccessTools.FieldRef<Enemy, EnemyHealth> EHealth =
        AccessTools.FieldRefAccess<Enemy, EnemyHealth>("Health");
    private static readonly AccessTools.FieldRef<Enemy, bool> EHasHealth =
        AccessTools.FieldRefAccess<Enemy, bool>("HasHealth");
    private static readonly AccessTools.FieldRef<EnemyHealth, bool> EDead =
        AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");

    /// <summary>
    /// Adds the HideTriggers layer, so player raycasts that collide with triggers are blocked by
    /// hiding volumes.
    /// </summary>
    private static int VisionMask => SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("HideTriggers");
    private static bool InLevel => SemiFunc.RunIsLevel() && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;

    private void Awake() => Instance = this;

    /// <summary>
    /// The entity is destroyed whenever no generated level is running, and is reset when the level
    /// changes.
    /// </summary>
    private void Update()
    {
        // Nothing runs until the asset template has been loaded.
        if (FredAssets.Template == null) return;

        LevelGenerator lg = LevelGenerator.Instance;
        if (lg == null || !InLevel)
        {
            if (_e != null) Object.Destroy(_e.gameObject);
            _e = null; _level = null;
            return;
        }
        // A different generator instance means a new level, so all per-level state is wiped.
        if (lg != _level) ResetLevel(lg);
        // The look target is written before his LateUpdate reads it, on host and clients alike.
        if (_e != null) _e.LookAt = LookPoint();

        if (FredNet.IsHost) HostTick(Time.deltaTime);
    }

    private void ResetLevel(LevelGenerator lg)
    {
        _level = lg;
        if (_e != null) Object.Destroy(_e.gameObject);
        // Clearing _rolled lets HostTick draw the spawn chance again for this level.
        _e = null; _agent = null; _target = null; _prey = _killPrey = null;
        _jumping = _offMesh = false;
        _rolled = _active = false;
        _levelTime = _grace = _stagger = 0f;
        _meter.Clear(); _hitCd.Clear();

        _points.Clear();
        foreach (LevelPoint p in SemiFunc.LevelPointsGetAll())
        {
            // Truck and start-room points are skipped, as are null entries.
            if (p == null || p.Truck || InStartRoom(p)) continue;
            _points.Add(p.transform.position);
        }
    }

    // ---------- player helpers ----------

    public static List<PlayerAvatar> Alive()
    {
        // Returns players that are neither disabled nor marked dead; the result may be empty.
        var list = new List<PlayerAvatar>();
        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
        {
            if (p == null) continue;
            if (IsDisabled(p) || DeadSet(p)) continue;
            list.Add(p);
        }
        return list;
    }

    private static Vector3 Head(PlayerAvatar p)
    {
        // For the local player the camera position is used as the head; everyone else is
        // approximated at 1.5 m above the root.
        if (p == SemiFunc.PlayerAvatarLocal() && SemiFunc.MainCamera() != null)
            return SemiFunc.MainCamera().transform.position;
        return p.transform.position + Vector3.up * 1.5f;
    }

    /// <summary>
    /// Gives -1 for a null avatar or a missing view, which is the same value the network uses for
    /// "no target".
    /// </summary>
    private static int ViewId(PlayerAvatar p) => p != null && p.photonView != null ? p.photonView.ViewID : -1;

    /// <summary>Where Fredbear looks, set in every client's Update and read in his LateUpdate.</summary>
    private Vector3? LookPoint()
    {
        // A look point exists only in Aggro and Chase; in every other state he is given no look
        // target.
        if (_e == null || (_e.State != FredState.Aggro && _e.State != FredState.Chase)) return null;
        // With no survivor targeted, the host looks at the centre of the monster prey.
        if (FredNet.IsHost && _target == null && PreyValid) return PreyCenter();
        // Clients resolve the networked view id each frame, so a player who is not found yields no
        // look target.
        PlayerAvatar t = FredNet.IsHost ? _target : (_netTarget >= 0 ? SemiFunc.PlayerAvatarGetFromPhotonID(_netTarget) : null);
        return t != null ? Head(t) : null;
    }

    // ---------- client side ----------

    public void ClientState(FredState s, Vector3 pos, Quaternion rot, int target)
    {
        // Any packet that arrives outside a generated level is dropped.
        if (FredAssets.Template == null || !InLevel) return;
        _netTarget = target;
        if (_e == null)
        {
            // No entity is created for a Hidden packet, so clients only build one when he is
            // actually visible.
            if (s == FredState.Hidden) return;
            _e = FredEntity.Create(pos, rot);
        }
        _e.Remote = true;
        _e.NetPos = pos;
        _e.NetRot = rot;
        // The kill animation is started by FredNet's kill event once per broadcast.
        if (s != FredState.Kill) _e.SetState(s);
    }

    /// <summary>Host only, for debugging the spawn.</summary>
    public void ForceSpawn()
    {
        // Marks the roll as done and succeeded, so HostTick will not roll again and replace him.
        if (!FredNet.IsHost || _level == null) return;
        _rolled = _active = true;
        Spawn(nearPlayer: true);
    }

    // ---------- host side ----------

    private void HostTick(float dt)
    {
        _levelTime += dt;

        // The chance is rolled once per level. For example, SpawnChance 0.3 spawns him in about
        // 30% of levels.
        if (!_rolled && _levelTime > Plugin.SpawnDelay.Value)
        {
            _rolled = true;
            _active = UnityEngine.Random.value < Plugin.SpawnChance.Value;
            if (_active) Spawn(false);
        }

        // Until a spawn succeeds, the host does not think or broadcast.
        if (_e == null) return;

        Think(dt);

        // Enter and the kill paths call Broadcast directly, and each call restarts this 0.1 s
        // countdown.
        _sendTimer -= dt;
        if (_sendTimer <= 0f) Broadcast();
    }

    private void Broadcast()
    {
        _sendTimer = 0.1f;
        FredNet.SendState(_e.State, _e.transform.position, _e.transform.rotation, ViewId(_target));
    }

    /// <summary>
    /// Restarts the state clock and drops the current goal. Hear sets _hasGoal back to true after
    /// calling this.
    /// </summary>
    private void Enter(FredState s)
    {
        // Logged before SetState, so the message shows both the old and the new state.
        Plugin.Log.LogDebug($"Fredbear {_e.State} -> {s}");
        _stateTime = 0f;
        _hasGoal = false;
        _e.SetState(s);
        Broadcast();
    }

    private void Spawn(bool nearPlayer)
    {
        List<PlayerAvatar> alive = Alive();
        // Returns without changing _rolled. A Hidden respawn therefore tries again on the next
        // frame.
        if (alive.Count == 0 || _points.Count == 0) return;

        // A forced spawn starts near a survivor so they actually see it; the others start far away.
        Vector3 spot = Vector3.zero;
        bool found = false;

        if (nearPlayer)
        {
            // Up to 40 random points are tried; one is accepted only if its nearest survivor is
            // between 8 and 22 m away and it lies within 3 m of the navmesh.
            for (int a = 0; a < 40 && !found; a++)
            {
                Vector3 p = _points[UnityEngine.Random.Range(0, _points.Count)];
                float dist = float.MaxValue;
                foreach (PlayerAvatar pl in alive) dist = Mathf.Min(dist, Vector3.Distance(p, pl.transform.position));
                if (dist < 8f || dist > 22f) continue;
                if (!NavMesh.SamplePosition(p, out NavMeshHit hit, 3f, NavMesh.AllAreas)) continue;
                spot = hit.position;
                found = true;
            }
        }
        else
        {
            // Keeps the point whose nearest survivor is farthest. For example, nearest distances
            // of 10, 30 and 25 pick the 30 m point. A point that cannot be sampled onto the
            // navmesh is skipped without raising the bar.
            float best = -1f;
            foreach (Vector3 p in _points)
            {
                float dist = float.MaxValue;
                foreach (PlayerAvatar pl in alive) dist = Mathf.Min(dist, Vector3.Distance(p, pl.transform.position));
                if (dist <= best) continue;
                if (!NavMesh.SamplePosition(p, out NavMeshHit hit, 3f, NavMesh.AllAreas)) continue;
                best = dist;
                spot = hit.position;
                found = true;
            }
        }

        // Clearing _rolled and setting the level clock 5 s short of the delay re-rolls both the
        // spawn chance and the spot 5 seconds later.
        if (!found)
        {
            Plugin.Log.LogWarning("No spawn point found, retry later");
            _rolled = false;
            _levelTime = Plugin.SpawnDelay.Value - 5f;
            return;
        }

        // He faces the first living player. The tiny forward offset keeps the direction non-zero
        // when that player stands right over the spot.
        Quaternion rot = Quaternion.LookRotation(Flat(alive[0].transform.position - spot).normalized + Vector3.forward * 0.001f);

        if (_e != null) Object.Destroy(_e.gameObject);

        // Copies the agent type from any agent already in the scene, so he paths on the same baked
        // navmesh.
        NavMeshAgent templateAgent = Object.FindAnyObjectByType<NavMeshAgent>();
        _e = FredEntity.Create(spot, rot);
        _e.gameObject.SetActive(false); // configure the agent before it is enabled
        _agent = _e.gameObject.AddComponent<NavMeshAgent>();
        if (templateAgent != null) _agent.agentTypeID = templateAgent.agentTypeID;
        _agent.radius = 0.4f / Plugin.Scale.Value;
        _agent.height = 2.2f;
        _agent.stoppingDistance = 0.3f;
        _agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
        // Rotation stays with Face and the entity, and avoidance is off, so the agent only
        // supplies movement along the path.
        _agent.updateRotation = false;
        _agent.acceleration = 25f;
        _agent.angularSpeed = 360f;
        _e.gameObject.SetActive(true);
        _agent.Warp(spot);

        _meter.Clear();
        _target = null;
        _prey = _killPrey = null;
        _jumping = _offMesh = false;
        // Health is refilled on every spawn, including respawns from Hidden.
        _hp = Plugin.Health.Value;
        Enter(FredState.Patrol);
        Plugin.Log.LogInfo($"Nightmare Fredbear appeared at {spot}");
    }

    private void Think(float dt)
    {
        // While a jump is in the air, JumpStep alone moves him and no state logic runs.
        if (_jumping) { JumpStep(dt); return; }
        // Off the navmesh outside a chase or kill, he leaps straight down. During a chase,
        // ChaseMove glides instead. Once the leap starts, the rest of the frame waits for it.
        if (_offMesh && _e.State != FredState.Chase && _e.State != FredState.Kill) { JumpDown(_e.transform.position); if (_jumping) return; }

        _stateTime += dt;
        _grace -= dt;

        // A hit freezes him for 0.35 s in any state except Kill and Hidden. _stateTime and _grace
        // keep advancing during the freeze.
        if (_stagger > 0f && _e.State != FredState.Kill && _e.State != FredState.Hidden)
        {
            _stagger -= dt;
            Stop();
            return;
        }

        switch (_e.State)
        {
            case FredState.Hidden:
                // He waits out _respawn and then reappears at the spot farthest from the
                // survivors.
                _respawn -= dt;
                if (_respawn <= 0f) Spawn(false);
                break;

            case FredState.Patrol:
                if (!_hasGoal)
                {
                    _goal = PatrolGoal();
                    _hasGoal = true;
                    _stuckTimer = 0f;
                    _stuckPos = _e.transform.position;
                }
                MoveTo(_goal, Plugin.WalkSpeed.Value);
                _stuckTimer += dt;
                // Every 4 s, moving less than 0.5 m (squared 0.25) counts as stuck, and a new goal
                // is chosen on the next frame.
                if (_stuckTimer > 4f)
                {
                    if ((_e.transform.position - _stuckPos).sqrMagnitude < 0.25f) _hasGoal = false;
                    _stuckTimer = 0f;
                    _stuckPos = _e.transform.position;
                }
                if (_hasGoal && Arrived())
                {
                    // On arrival he looks around three times out of four; otherwise he picks a
                    // fresh goal.
                    if (UnityEngine.Random.value < 0.75f) Enter(FredState.Look); else _hasGoal = false;
                }
                Sense(dt);
                break;

            case FredState.Look:
                Stop();
                // He stands and scans for 5 seconds, with the wider 85° cone that Sees and
                // SeesMonster use in this state.
                if (_stateTime > 5f) Enter(FredState.Patrol);
                Sense(dt);
                break;

            case FredState.Investigate:
                MoveTo(_goal, Plugin.WalkSpeed.Value * 1.5f);
                // Investigates at 1.5 times walking speed and gives up after 20 s even if the spot
                // was not reached.
                if (Arrived() || _stateTime > 20f) Enter(FredState.Look);
                Sense(dt);
                break;

            case FredState.Aggro:
                Stop();
                if (!HasTarget) { _target = null; _prey = null; Enter(FredState.Patrol); break; }
                // The blend 1 - e^(-12 dt) makes turning independent of frame rate. At 60 fps it
                // closes about 18% of the remaining angle per frame.
                Face(TargetPos, 1f - Mathf.Exp(-12f * dt));
                // Sight loss and progress start counting fresh for each chase.
                if (_stateTime > FredEntity.ScreamTime) { _noSight = 0f; _lastFlat = float.MaxValue; Enter(FredState.Chase); }
                break;

            case FredState.Chase:
            {
                // When the target is gone he walks to where it was last seen, leaping down first
                // if he is stranded off the navmesh.
                if (!HasTarget) { _goal = _lastSeen; _target = null; _prey = null; if (_offMesh) JumpDown(_e.transform.position); Enter(FredState.Investigate); break; }
                if (_prey != null) Sense(dt); // keep reading the meter so a hider cannot stop the chase
                if (_e.State != FredState.Chase) break; // the meter switched focus to a survivor
                Vector3 tp = TargetPos;
                ChaseMove(tp, dt);
                bool seen = _target != null ? Sees(_target, out _) : SeesMonster(_prey);
                if (seen) { _lastSeen = tp; _noSight = 0f; }
                else _noSight += dt;
                // LoseSight is measured in seconds without sight, and any sighting resets it to
                // zero.
                if (_noSight > Plugin.LoseSight.Value)
                {
                    _goal = _lastSeen; _target = null; _prey = null;
                    if (_offMesh) JumpDown(_e.transform.position);
                    Enter(FredState.Investigate);
                    break;
                }
                if (!_jumping)
                {
                    Vector3 diff = tp - _e.transform.position;
                    // A kill needs the target within 1.6 × Scale vertically and KillRange × Scale
                    // horizontally. With Scale 1 and KillRange 1.5, a player 1.2 m away and 0.5 m
                    // higher is caught.
                    if (Mathf.Abs(diff.y) < 1.6f * Plugin.Scale.Value && Flat(diff).magnitude < Plugin.KillRange.Value * Plugin.Scale.Value)
                    {
                        if (_target != null) Kill(_target); else KillMonster(_prey);
                    }
                }
                break;
            }

            case FredState.Kill:
                Stop();
                // A monster kill lands at the clip's impact time, and only if the monster is still
                // alive then.
                if (_killPrey != null && _stateTime >= _killImpact)
                {
                    if (Alive(_killPrey)) EHealth(_killPrey).Hurt(99999, _e.transform.forward);
                    _killPrey = null;
                }
                // The Kill state lasts the chosen clip's length plus 0.4 s. After that he clears
                // the meters and ignores everything for 5 s.
                if (_stateTime > FredAssets.Clips[FredEntity.KillClips[_e.KillIndex]].Length + 0.4f)
                {
                    _target = null; _prey = null;
                    _meter.Clear();
                    _grace = 5f;
                    Enter(FredState.Patrol);
                }
                break;
        }
    }

    private Vector3 PatrolGoal()
    {
        // Up to 20 tries for a point 6 to 45 m away that lies near the navmesh. The fallback
        // returns a raw point without sampling it.
        for (int a = 0; a < 20; a++)
        {
            Vector3 p = _points[UnityEngine.Random.Range(0, _points.Count)];
            float d = Vector3.Distance(p, _e.transform.position);
            if (d > 6f && d < 45f && NavMesh.SamplePosition(p, out NavMeshHit hit, 3f, NavMesh.AllAreas)) return hit.position;
        }
        return _points[UnityEngine.Random.Range(0, _points.Count)];
    }

    // ---------- senses and killing ----------

    private bool Sees(PlayerAvatar p, out float rate)
    {
        // rate is how much the meter gains per second while the player is seen; it stays 0 when
        // they are not.
        rate = 0f;
        bool crawling = IsCrawling(p);
        bool crouching = IsCrouching(p);

        // Posture shrinks the range. With VisionRange 20 he sees a standing player at 20 m, a
        // crouching one at 12 m and a crawling one at 7 m.
        float range = Plugin.VisionRange.Value * (crawling ? 0.35f : crouching ? 0.6f : 1f);
        // Within this distance the cone check is skipped and the player is spotted at once.
        float fullRange = crawling ? 1f : crouching ? 1.6f : 2.6f;

        // Eyes at head height; a curled-up or cowering target is harder to spot.
        Vector3 eye = _e.EyePosition;
        Vector3 toTarget = (crawling ? p.transform.position + Vector3.up * 0.3f
                          : crouching ? p.transform.position + Vector3.up * 0.8f : Head(p)) - eye;
        float dist = toTarget.magnitude;
        if (dist > range) return false;

        // The search cone opens up while he is calmly looking around and even more during a chase.
        float cone = _e.State == FredState.Look ? 85f : _e.State == FredState.Chase ? 120f : 60f;
        // Vector3.Angle gives a half-angle, so 60° means a 120° wide cone. The angle is taken
        // against the flattened direction, so height difference does not count.
        if (dist > fullRange && Vector3.Angle(_e.transform.forward, Flat(toTarget)) > cone) return false;
        // The ray also hits triggers, so a hiding volume in between blocks sight; the first thing
        // hit must belong to the player being checked.
        if (Physics.Raycast(eye, toTarget / dist, out RaycastHit hit, dist, VisionMask, QueryTriggerInteraction.Collide)
            && hit.transform.GetComponentInParent<PlayerAvatar>() != p) return false;

        // Standing in the cone, the meter fills in 0.5 s. Crouching takes 2.5 s and crawling 5 s.
        // The 99 rate inside fullRange fills it within one frame.
        rate = dist <= fullRange ? 99f : crawling ? 0.2f : crouching ? 0.4f : 2f;
        return true;
    }

    private void Sense(float dt)
    {
        if (_grace > 0f) return;

        PlayerAvatar best = null;
        float bestMeter = 0f;
        foreach (PlayerAvatar p in Alive())
        {
            int id = ViewId(p);
            // A player with no entry starts at 0.
            _meter.TryGetValue(id, out float m);
            float dist = Vector3.Distance(p.transform.position, _e.transform.position);

            // Out of sight, the meter drains by 0.5 per second and never goes below 0.
            if (Sees(p, out float rate)) m += rate * dt;
            else m = Mathf.Max(0f, m - 0.5f * dt);

            // Sprinting within 7 m, or voice louder than 0.2 within 6 m, fills the meter outright.
            if (IsSprinting(p) && dist < 7f) m = 1f;
            PlayerVoiceChat vc = Voice(p);
            if (vc != null && Loudness(vc) > 0.2f && dist < 6f) m = 1f;

            _meter[id] = m;
            // The highest meter wins; on a tie, the player listed earlier keeps the spot.
            if (m > bestMeter) { bestMeter = m; best = p; }
        }

        if (best != null && bestMeter >= 1f)
        {
            _target = best;
            _prey = null;
            _lastSeen = best.transform.position;
            Enter(FredState.Aggro);
            return;
        }

        // Survivors outrank everything, but an idle Fredbear still notices a monster passing through.
        if (_e.State == FredState.Chase) return;
        Enemy prey = null;
        float closest = float.MaxValue;
        foreach (Enemy m in Monsters())
        {
            // Picks the closest monster he can see.
            if (!SeesMonster(m)) continue;
            float d = Vector3.Distance(Center(m), _e.transform.position);
            if (d < closest) { closest = d; prey = m; }
        }
        if (prey != null)
        {
            _target = null;
            _prey = prey;
            _lastSeen = Center(prey);
            Enter(FredState.Aggro);
        }
    }

    /// <summary>Loud things nearby draw his attention. Host only.</summary>
    public void Hear(Vector3 pos, float radius)
    {
        if (!FredNet.IsHost || _e == null || _grace > 0f) return;
        // Noises only matter while he is idle or investigating, never during Aggro, Chase, Kill or
        // Hidden.
        if (_e.State != FredState.Patrol && _e.State != FredState.Look && _e.State != FredState.Investigate) return;
        float dist = Vector3.Distance(pos, _e.transform.position);
        // The hearing limit is 1.5 × max(radius, 4). A radius of 2 is heard within 6 m, and a
        // radius of 10 within 15 m.
        float limit = Mathf.Max(radius, 4f) * 1.5f;
        if (dist > limit) return;

        // A big noise right on top of him (a wrecked shovel, a gun shot) gets his attention directly.
        if (radius >= 8f && dist < radius)
        {
            // The survivor closest to the noise, and within 4 m of it, is treated as its source.
            PlayerAvatar nearest = null;
            float best = 4f;
            foreach (PlayerAvatar p in Alive())
            {
                float d = Vector3.Distance(p.transform.position, pos);
                if (d < best) { best = d; nearest = p; }
            }
            if (nearest != null)
            {
                _target = nearest; _prey = null;
                _lastSeen = nearest.transform.position;
                Enter(FredState.Aggro);
                return;
            }
        }

        // The investigation goal snaps to navmesh within 3 m; otherwise the raw noise position is
        // used.
        _goal = NavMesh.SamplePosition(pos, out NavMeshHit hit, 3f, NavMesh.AllAreas) ? hit.position : pos;
        Enter(FredState.Investigate);
        // This must come after Enter, which clears the flag.
        _hasGoal = true;
    }

    /// <summary>
    /// A monster counts as alive only while it is active, has health, has a spawned parent and is
    /// not flagged dead.
    /// </summary>
    private static bool Alive(Enemy m) =>
        m != null && m.gameObject.activeInHierarchy && EHasHealth(m) && EParent(m) != null
        && EpSpawned(EParent(m)) && EHealth(m) != null && !EDead(EHealth(m));

    private static List<Enemy> Monsters()
    {
        var list = new List<Enemy>();
        EnemyDirector ed = EnemyDirector.instance;
        // Without an enemy director or spawn list, there are no monsters to consider.
        if (ed == null || ed.enemiesSpawned == null) return list;
        foreach (EnemyParent ep in ed.enemiesSpawned)
            if (ep != null && EpSpawned(ep) && Alive(EpEnemy(ep))) list.Add(EpEnemy(ep));
        return list;
    }

    private static Vector3 Center(Enemy m) => m.CenterTransform != null ? m.CenterTransform.position : m.transform.position;

    private bool PreyValid => Alive(_prey);
    private Vector3 PreyCenter() => Center(_prey);

    /// <summary>
    /// A survivor target takes priority; otherwise the monster prey decides whether there is
    /// anything to chase.
    /// </summary>
    private bool HasTarget => _target != null ? Valid(_target) : PreyValid;

    /// <summary>Aims at the floor under a monster so he strikes downward at it.</summary>
    private Vector3 TargetPos
    {
        get
        {
            // For a survivor, this is the avatar's root position.
            if (_target != null) return _target.transform.position;
            Vector3 c = PreyCenter();
            // A 3 m ray down from the monster's centre finds the floor below it; if nothing is
            // hit, the centre itself is used.
            return Physics.Raycast(c, Vector3.down, out RaycastHit hit, 3f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)
                ? hit.point : c;
        }
    }

    /// <summary>Fredbear sees a monster from head height, but needs line of sight.</summary>
    private bool SeesMonster(Enemy m)
    {
        Vector3 eye = _e.EyePosition;
        Vector3 to = Center(m) - eye;
        float dist = to.magnitude;
        // Unlike Sees, this range is multiplied by Scale.
        if (dist > Plugin.VisionRange.Value * Plugin.Scale.Value) return false;
        // Within 3 m, the 70° cone (85° while looking) is ignored.
        if (dist > 3f && Vector3.Angle(_e.transform.forward, Flat(to)) > (_e.State == FredState.Look ? 85f : 70f)) return false;
        // Triggers are ignored here, so hiding volumes do not block sight of monsters. A clear ray
        // or a first hit on the same enemy counts as seen.
        return !Physics.Raycast(eye, to / dist, out RaycastHit hit, dist, VisionMask, QueryTriggerInteraction.Ignore)
               || hit.transform.GetComponentInParent<EnemyParent>() == EParent(m);
    }

    /// <summary>Literally mauls a monster to death.</summary>
    private void KillMonster(Enemy m)
    {
        Stop();
        // The clip index is drawn at random; it also sets the impact time for the delayed hurt.
        int idx = UnityEngine.Random.Range(0, FredEntity.KillClips.Length);
        Quaternion rot = Quaternion.LookRotation(Flat(Center(m) - _e.transform.position).normalized + _e.transform.forward * 0.001f);
        _e.transform.rotation = rot;
        // Enter is not called here, so the clock is zeroed directly. The Kill case times the
        // impact and the clip end from it.
        _stateTime = 0f;

        _killPrey = m;
        _killImpact = FredEntity.ImpactTime[idx];
        // A victim id of -1 tells every client that no player body is hurt.
        FredNet.SendKill(-1, idx, _e.transform.position, rot);
        PlayKill(-1, idx, _e.transform.position, rot);
        Broadcast();
    }

    // ---------- playful jumping ----------

    private void StartJump(Vector3 to, float height)
    {
        // The agent is switched off so it does not fight the scripted arc; landing turns it back
        // on.
        if (_agent != null) _agent.enabled = false;
        _jFrom = _e.transform.position;
        _jTo = to;
        _jH = height;
        // Duration grows with distance. A 10 m jump lasts 0.45 + 0.6 = 1.05 s.
        _jDur = 0.45f + Vector3.Distance(_jFrom, to) * 0.06f;
        _jT = 0f;
        _jumping = true;
        _jumpCd = 2f;
        _e.PlayKey("growl", 0.8f);
    }

    private void JumpStep(float dt)
    {
        _jT += dt / _jDur;
        float t = Mathf.Clamp01(_jT);
        // The term 4h·t(1-t) peaks at h when t = 0.5. With _jH 0.8, he rises 0.8 m above the
        // straight line at mid-jump.
        _e.transform.position = Vector3.Lerp(_jFrom, _jTo, t) + Vector3.up * (4f * _jH * t * (1f - t));
        if (t < 1f) return;

        _jumping = false;
        _e.PlayKey("slam", 0.5f);
        // Landing within 0.6 × Scale of the navmesh puts the agent back on it. Any other landing
        // leaves him off-mesh, and Think or ChaseMove then bring him down.
        if (NavMesh.SamplePosition(_e.transform.position, out NavMeshHit hit, 0.6f * Plugin.Scale.Value, NavMesh.AllAreas))
        {
            _offMesh = false;
            _agent.enabled = true;
            _agent.Warp(hit.position);
        }
        else
        {
            _offMesh = true; // landed off the navmesh; ride it down to the floor
            _offTimer = 0f;
        }
    }

    /// <summary>Leaps off an edge down to where the navmesh is, then carries on. Host only.</summary>
    private void JumpDown(Vector3 near)
    {
        // It first tries within 4 m of the given point, then within 8 m of himself. If both fail,
        // nothing happens and _offMesh stays as it was.
        if (NavMesh.SamplePosition(near, out NavMeshHit hit, 4f, NavMesh.AllAreas)
            || NavMesh.SamplePosition(_e.transform.position, out hit, 8f, NavMesh.AllAreas))
        {
            _offMesh = false;
            StartJump(hit.position, 0.6f);
        }
    }

    private void ChaseMove(Vector3 tp, float dt)
    {
        float scale = Plugin.Scale.Value;
        Vector3 myPos = _e.transform.position;

        if (_offMesh)
        {
            // Off the navmesh: glide straight at the target and keep him on the floor.
            _offTimer += dt;
            Vector3 d = Flat(tp - myPos);
            // Glides at 60% of sprint speed and never overshoots the target's flat position.
            Vector3 next = myPos + d.normalized * Mathf.Min(d.magnitude, Plugin.SprintSpeed.Value * 0.6f * dt);
            // He leaps down when the target is more than 0.7 × Scale below him, after 5 s of
            // gliding, or when no floor lies within 2.5 m below the next step (probed from 1 m
            // above it).
            if (tp.y < myPos.y - 0.7f * scale || _offTimer > 5f
                || !Physics.Raycast(next + Vector3.up, Vector3.down, out RaycastHit floor, 2.5f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            {
                JumpDown(tp);
                return;
            }
            // Snaps to the floor found by the probe so the glide follows the ground.
            next.y = floor.point.y;
            _e.transform.position = next;
            Face(tp, 1f - Mathf.Exp(-10f * dt));
            return;
        }

        MoveTo(tp, Plugin.SprintSpeed.Value);

        _jumpCd -= dt;
        float dy = tp.y - myPos.y;
        float flatDist = Flat(tp - myPos).magnitude;

        // _stuck counts up unless the flat distance beats the best so far by more than 5 cm.
        _stuck = flatDist < _lastFlat - 0.05f ? 0f : _stuck + dt;
        _lastFlat = Mathf.Min(_lastFlat, flatDist);

        // Leap up at a player who is on a table or stairs he cannot reach on foot.
        bool stalled = _agent != null && _agent.enabled && !_agent.pathPending && _agent.remainingDistance < 1.2f;
        // Example at Scale 1: a player 1.5 m higher and 3 m away, with the cooldown done, while
        // stalled. A ray cast down 2 m from 0.6 m above the player finds the surface, and the arc
        // height is 0.8 + 1.5 × 0.4 = 1.4 m.
        if (_jumpCd <= 0f && dy > 0.8f * scale && dy < 4.5f * scale && flatDist < 6f * scale
            && (stalled || _stuck > 0.8f)
            && Physics.Raycast(tp + Vector3.up * 0.6f, Vector3.down, out RaycastHit top, 2f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
        {
            // Progress tracking starts over after each jump.
            _lastFlat = float.MaxValue;
            _stuck = 0f;
            StartJump(top.point, 0.8f * scale + dy * 0.4f);
        }
    }

    // ---------- combat, called by guns and punches ----------

    public bool HitTest(Bounds b)
    {
        if (_e == null || _e.State == FredState.Hidden) return false;
        float s = Plugin.Scale.Value;
        // A box 1.2 × 2.2 × 1.2 scaled by Scale, centred 1.1 × Scale above his root.
        Bounds body = new(_e.transform.position + Vector3.up * 1.1f * s, new Vector3(1.2f, 2.2f, 1.2f) * s);
        return body.Intersects(b);
    }

    /// <summary>True when a shot from a to b passes close enough to his body to count.</summary>
    public bool ShotHits(Vector3 a, Vector3 b)
    {
        if (_e == null || _e.State == FredState.Hidden) return false;
        float s = Plugin.Scale.Value;
        Vector3 feet = _e.transform.position + Vector3.up * 0.2f * s;
        Vector3 head = _e.transform.position + Vector3.up * 2.1f * s;
        // The shot is sampled every 0.2 m, with the step count clamped to 1..400. A 10 m shot
        // takes 51 samples, and shots longer than 80 m are sampled more sparsely.
        int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(a, b) / 0.2f), 1, 400);
        for (int i = 0; i <= steps; i++)
        {
            Vector3 p = Vector3.Lerp(a, b, i / (float)steps);
            // Projecting onto the up axis gives the point on his vertical centre line at the
            // sample's height. Clamping keeps it between feet and head, and a hit needs the sample
            // within 0.5 × Scale of it.
            Vector3 closest = feet + Vector3.Project(p - feet, Vector3.up);
            closest.y = Mathf.Clamp(closest.y, feet.y, head.y);
            if ((p - closest).sqrMagnitude < 0.25f * s * s) return true;
        }
        return false;
    }

    public void Damage(int amount, int sourceId)
    {
        // Only the host applies damage, and never while he is Hidden.
        if (!FredNet.IsHost || _e == null || _e.State == FredState.Hidden) return;

        // Every client can land a shot; only count a source once per half second.
        if (sourceId >= 0)
        {
            // Each source counts at most once per 0.5 s. A negative sourceId is never throttled.
            if (_hitCd.TryGetValue(sourceId, out float last) && Time.time - last < 0.5f) return;
            _hitCd[sourceId] = Time.time;
        }

        _hp -= amount;
        Plugin.Log.LogInfo($"Fredbear hit for {amount}, HP left {_hp}");
        _e.PlayKey("growl", 1f);
        if (_e.State != FredState.Kill)
        {
            // A kill animation is not interrupted by flinching.
            _e.Flinch();
            _stagger = 0.35f;
        }

        // At zero health he vanishes into Hidden, and the Hidden case spawns him again after
        // Respawn seconds.
        if (_hp <= 0)
        {
            Stop();
            _e.PlayKey("crunch", 1.3f);
            _target = null;
            _respawn = Plugin.Respawn.Value;
            Enter(FredState.Hidden);
            return;
        }

        // A hit while idle makes him turn on the closest survivor, however far away.
        if (_e.State == FredState.Patrol || _e.State == FredState.Look || _e.State == FredState.Investigate)
        {
            PlayerAvatar nearest = null;
            float best = float.MaxValue;
            foreach (PlayerAvatar p in Alive())
            {
                float d = Vector3.Distance(p.transform.position, _e.transform.position);
                if (d < best) { best = d; nearest = p; }
            }
            if (nearest != null)
            {
                _target = nearest; _prey = null;
                _lastSeen = nearest.transform.position;
                Enter(FredState.Aggro);
            }
        }
    }

    private void Kill(PlayerAvatar victim)
    {
        Stop();
        int idx = UnityEngine.Random.Range(0, FredEntity.KillClips.Length);
        Quaternion rot = Quaternion.LookRotation(Flat(victim.transform.position - _e.transform.position).normalized + _e.transform.forward * 0.001f);
        _e.transform.rotation = rot;
        _stateTime = 0f;

        // The host sends the kill to clients and also plays it itself. The Kill case then waits
        // out the clip.
        int victimId = ViewId(victim);
        FredNet.SendKill(victimId, idx, _e.transform.position, rot);
        PlayKill(victimId, idx, _e.transform.position, rot);
        Broadcast();
    }

    /// <summary>Runs the kill animation locally and hurts the victim; called on every client and the host.</summary>
    public void PlayKill(int victimId, int idx, Vector3 pos, Quaternion rot)
    {
        if (_e == null)
        {
            if (FredAssets.Template == null) return;
            // Remote is set only on clients, so the host keeps moving its own copy.
            _e = FredEntity.Create(pos, rot); // first kill message arrived ahead of the state packet
            _e.Remote = !FredNet.IsHost;
        }
        _e.transform.SetPositionAndRotation(pos, rot);
        _e.NetPos = pos;
        _e.NetRot = rot;
        _e.StartKill(idx);

        // Every client hurts its own body locally.
        PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
        // Offline, any non-negative id means the local player. Online, the id is resolved, and
        // each client hurts only its own avatar.
        PlayerAvatar victim = victimId >= 0 ? (FredNet.Online ? SemiFunc.PlayerAvatarGetFromPhotonID(victimId) : me) : null;
        if (victim != null && victim == me) StartCoroutine(LocalDeath(victim, idx));
    }

    /// <summary>Camera jerk, a short scream and, if configured, a quick death for this client.</summary>
    private IEnumerator LocalDeath(PlayerAvatar me, int idx)
    {
        float impact = FredEntity.ImpactTime[idx];
        // Input stays disabled until 0.3 s after the impact.
        PlayerController.instance?.InputDisable(impact + 0.3f);
        CameraGlitch.Instance?.PlayLong();

        // The audio source on the director is reused across kills and plays non-spatial.
        if (!TryGetComponent<AudioSource>(out var audioSource)) audioSource = gameObject.AddComponent<AudioSource>();
        audioSource.spatialBlend = 0f;
        AudioClip scream = FredAssets.Random("scream");
        if (scream != null) audioSource.PlayOneShot(scream, 0.9f * Plugin.Volume.Value);

        for (float t = 0f; t < impact; t += Time.deltaTime)
        {
            // The camera is pulled to his face each frame until impact. This stops early if the
            // entity is gone, the player is already dead or he has left the Kill state.
            if (_e == null || DeadSet(me) || _e.State != FredState.Kill) yield break;
            CameraAim.Instance?.AimTargetSet(_e.FacePosition, 0.15f, 25f, _e.gameObject, 900);
            yield return null;
        }

        SemiFunc.CameraShake(10f, 1.2f);
        // The fatal hurt is applied only when InstantKill is enabled.
        if (Plugin.InstantKill.Value && !DeadSet(me))
            me.playerHealth.Hurt(9999, false, -1, false);
    }

    private bool Valid(PlayerAvatar p) => p != null && !IsDisabled(p) && !DeadSet(p);

    private void MoveTo(Vector3 p, float speed)
    {
        if (_agent == null) return;
        if (!_agent.enabled) _agent.enabled = true;
        // An agent that is off the navmesh is warped to the nearest point within 4 m. If none
        // exists, he does not move this frame.
        if (!_agent.isOnNavMesh)
        {
            if (NavMesh.SamplePosition(_e.transform.position, out NavMeshHit hit, 4f, NavMesh.AllAreas))
                _agent.Warp(hit.position);
            else
                return;
        }
        _agent.isStopped = false;
        _agent.speed = speed;
        _moveTimer -= Time.deltaTime;
        // Paths are requested at most every 0.25 s, unless the destination has moved more than 1
        // m.
        if (_moveTimer <= 0f || (_agent.destination - p).sqrMagnitude > 1f)
        {
            _moveTimer = 0.25f;
            _agent.SetDestination(p);
        }
    }

    private void Stop()
    {
        if (_agent != null && _agent.enabled && _agent.isOnNavMesh) _agent.isStopped = true;
    }

    /// <summary>
    /// A missing, disabled or off-mesh agent counts as arrived, which lets Patrol and Investigate
    /// move on.
    /// </summary>
    private bool Arrived() => _agent == null || !_agent.enabled || !_agent.isOnNavMesh
                             || (!_agent.pathPending && _agent.remainingDistance < 0.8f);

    private void Face(Vector3 p, float t)
    {
        Vector3 d = Flat(p - _e.transform.position);
        // Targets within 0.1 m on the flat are ignored, so LookRotation is never given a near-zero
        // vector.
        if (d.sqrMagnitude > 0.01f)
            _e.transform.rotation = Quaternion.Slerp(_e.transform.rotation, Quaternion.LookRotation(d), t);
    }

    /// <summary>
    /// Drops the vertical component, so angles and distances are measured on the ground plane.
    /// </summary>
    private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
}
