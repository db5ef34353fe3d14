/*
 * Drives one spawned monster instance. Create clones the template, and Awake indexes every child
 * transform by name with its rest pose, adds audio sources, a red spot light and a point light on
 * the head, and a kinematic trigger capsule. Each LateUpdate first eases a remote copy toward the
 * network pose and smooths a velocity estimate that steers body facing. Unless Hidden, it then
 * picks a clip from State and speed, samples its keyframes into the bones, fires timed sound keys,
 * turns the head and layers a flinch. Play snapshots the current pose so each clip change
 * cross-fades from it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NightmareFredbear;

sealed class FredEntity : MonoBehaviour
{
    /// <summary>
    /// KillClips and ImpactTime are indexed together by KillIndex, and each impact time equals that
    /// clip's bite or slam cue in Events, e.g. 1.5333333 for Kill_Bite.
    /// </summary>
    public static readonly string[] KillClips = { "Kill_Bite", "Kill_Slam" };
    public static readonly float[] ImpactTime = { 1.5333333f, 1.6666666f };

    public const float ScreamTime = 1.2f;
    /// <summary>
    /// Ground speeds the walk and sprint clips match at scale 1. ChooseClip divides the measured
    /// speed by these times Plugin.Scale to get the playback rate.
    /// </summary>
    const float WalkNative = 0.78f;
    const float SprintNative = 3.96f;

    /// <summary>
    /// When null, HeadLook eases the head back to the sampled clip pose.
    /// </summary>
    public Vector3? LookAt;
    /// <summary>
    /// When set, LateUpdate follows NetPos and NetRot and skips the velocity-based turning.
    /// </summary>
    public bool Remote;
    public Vector3 NetPos;
    public Quaternion NetRot = Quaternion.identity;
    /// <summary>
    /// Smoothed in LateUpdate from frame-to-frame position change, not read from a physics body.
    /// </summary>
    public Vector3 Velocity;
    public int KillIndex;

    public FredState State { get; private set; } = FredState.Patrol;

    readonly Dictionary<string, Transform> _bones = new();
    /// <summary>
    /// Rest positions per bone. Sample writes these back every frame before applying tracks.
    /// </summary>
    readonly Dictionary<Transform, Vector3> _restPos = new();
    readonly Dictionary<Transform, Quaternion> _restRot = new();
    readonly Dictionary<Transform, Quaternion> _snapRot = new();    // pose when clip changed
    readonly Dictionary<Transform, Vector3> _snapPos = new();
    Transform _head;
    Vector3 _faceLocal;
    Renderer[] _renderers;
    FredClip _clip;
    /// <summary>
    /// _prevT starts at -1 after each Play, so cues near the start of a clip still fire on the
    /// first sample.
    /// </summary>
    float _time, _prevT;
    /// <summary>
    /// _fade runs from 0 to 1 over _fadeDur seconds and drives the blend out of the snapshot pose.
    /// </summary>
    float _fade = 1f, _fadeDur = 0.2f;
    float _speed = 1f;
    /// <summary>
    /// Smoothed world-space head offset, kept between frames so the head turns gradually.
    /// </summary>
    Quaternion _look = Quaternion.identity;
    Vector3 _lastPos;
    AudioSource _voice, _feet, _hum, _run;
    Light _spot, _glow;
    /// <summary>
    /// Base light intensity, ramped toward a per-state target in Lights.
    /// </summary>
    float _light;
    /// <summary>
    /// Seconds left of the current flinch, counting down from 0.35.
    /// </summary>
    float _flinch;

    /// <summary>
    /// Sound cues per clip, as (clip time in seconds, FredAssets key, volume). FireEvents plays
    /// each cue once when the sampled time crosses it.
    /// </summary>
    static readonly Dictionary<string, (float t, string key, float vol)[]> Events = new()
    {
        ["Search_Walk"] = new[] {
                (0.033333335f, "step", 0.8f), (0.6666667f, "step", 0.8f) },
        ["Spotted_Scream"] = new[] {
                (0.2f, "spotted", 1.4f) },
        ["Search_LookAround"] = new[] {
                (0.5f, "servo", 0.6f), (1.6666666f, "servo", 0.6f), (2.5f, "servo", 0.6f),
                (3.6666667f, "servo", 0.6f), (4.4f, "servo", 0.6f) },
        ["Kill_Bite"] = new[] {
                (0.46666667f, "growl", 1.0f), (1.5333333f, "bite", 1.2f), (1.5333333f, "slam", 0.6f),
                (1.9333333f, "crunch", 1.2f) },
        ["Kill_Slam"] = new[] {
                (0.4f, "growl", 1.0f), (0.6666667f, "aggro", 1.0f), (1.6666666f, "slam", 1.3f),
                (2.0666666f, "crunch", 1.2f) }
    };


    /// <summary>
    /// Starts a 0.35 s spine tilt about the body's right axis. LateUpdate shrinks it linearly from
    /// 28 degrees to zero.
    /// </summary>
    public void Flinch() { _flinch = 0.35f; }

    public static FredEntity Create(Vector3 pos, Quaternion rot)
    {
        // The clone is scaled by Plugin.Scale. Speeds in ChooseClip are divided by the same factor
        // so the clips keep pace.
        GameObject go = Object.Instantiate(FredAssets.Template, pos, rot);
        go.transform.localScale = Vector3.one * Plugin.Scale.Value;
        go.name = "NightmareFredbear(Instance)";
        // The object is made active before AddComponent, so the new component's Awake runs
        // immediately, before Create returns.
        go.SetActive(true);
        return go.AddComponent<FredEntity>();
    }

    void Awake()
    {
        // Inactive children are included. If two bones share a name, the later one wins the _bones
        // entry.
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
        {
            if (t == transform) continue;
            _bones[t.name] = t;
            _restPos[t] = t.localPosition;
            _restRot[t] = t.localRotation;
        }
        // Falls back to the root when the head bone is missing, so head look and the lights still
        // have a parent.
        _head = _bones.TryGetValue("Head_jnt_06", out Transform h) ? h : transform;
        // The body's forward at spawn, expressed in the head's local frame. Rotating it by the
        // live head rotation later gives where the face points.
        _faceLocal = Quaternion.Inverse(_head.rotation) * transform.forward;
        _renderers = GetComponentsInChildren<Renderer>(true);
        _voice = NewSource(gameObject, 3f, 30f);
        _feet = NewSource(gameObject, 1.5f, 18f);
        _hum = NewSource(gameObject, 1f, 8f);
        _hum.loop = true;
        _hum.clip = FredAssets.Random("hum");
        // The hum starts silent and only if a clip was found. LateUpdate raises its volume.
        if (_hum.clip != null) { _hum.volume = 0f; _hum.Play(); }
        _run = NewSource(gameObject, 2f, 22f);
        _run.loop = true;
        _run.clip = FredAssets.Random("run");
        // The run loop is not started here; LateUpdate plays it only while chasing and moving.
        _run.volume = 0f;
        // Red search light on the face direction, plus a point glow on the eyes
        GameObject spot = new("FredSpot");
        spot.transform.SetParent(_head, false);
        spot.transform.localPosition = _faceLocal * 0.2f;
        spot.transform.localRotation = Quaternion.LookRotation(_faceLocal, Quaternion.Inverse(_head.rotation) * transform.up);
        _spot = spot.AddComponent<Light>();
        _spot.type = LightType.Spot;
        _spot.color = new Color(1f, 0.06f, 0.04f);
        _spot.range = 13f; _spot.spotAngle = 62f; _spot.innerSpotAngle = 25f;
        _spot.shadows = LightShadows.None;
        _spot.intensity = 0f;
        GameObject glow = new("FredGlow");
        glow.transform.SetParent(_head, false);
        glow.transform.localPosition = _faceLocal * 0.25f;
        _glow = glow.AddComponent<Light>();
        _glow.type = LightType.Point;
        _glow.color = new Color(1f, 0.1f, 0.05f);
        _glow.range = 2.5f;
        _glow.shadows = LightShadows.None;
        _glow.intensity = 0f;

        // Layer 2 is Unity's built-in Ignore Raycast layer.
        gameObject.layer = 2;
        CapsuleCollider c = gameObject.AddComponent<CapsuleCollider>();
        c.isTrigger = true;
        // With center 1.1 and height 2.2, the capsule spans from the feet to 2.2 local units up,
        // and it grows with the object's scale.
        c.radius = 0.45f; c.height = 2.2f; c.center = Vector3.up * 1.1f;
        Rigidbody rb = gameObject.AddComponent<Rigidbody>();
        rb.isKinematic = true; rb.useGravity = false;    // he moves himself, no physics touches it
        _lastPos = transform.position;
        // Starts on the idle clip with no fade; ChooseClip takes over from the first unhidden
        // frame.
        Play("Search_LookAround", 0f);
    }

    void OnTriggerEnter(Collider other)
    {
        Rigidbody rb = other.attachedRigidbody;
        // Skips bodies that are missing or kinematic and anything belonging to a player.
        if (rb == null || rb.isKinematic || other.GetComponentInParent<PlayerAvatar>() != null) return;
        float speed = rb.linearVelocity.magnitude;
        if (speed < 4f) return;     // slow bumps do not hurt him
        // Damage is mass times speed times 3, rounded and clamped to 5..100. For example, 2 kg at
        // 5 m/s gives 30. The body's instance id is passed with it.
        FredDirector.Instance?.Damage(
            Mathf.Clamp(Mathf.RoundToInt(rb.mass * speed * 3f), 5, 100), rb.GetInstanceID());
    }

    static AudioSource NewSource(GameObject go, float min, float max)
    {
        AudioSource a = go.AddComponent<AudioSource>();
        a.spatialBlend = 1f;
        a.rolloffMode = AudioRolloffMode.Linear;    // louder up close, gone by max dist
        a.minDistance = min; a.maxDistance = max;
        a.dopplerLevel = 0f;
        a.playOnAwake = false;
        return a;
    }

    /// <summary>
    /// Repeating the current state does nothing. Only Hidden turns the renderers off; every other
    /// state shows them.
    /// </summary>
    public void SetState(FredState s)
    {
        if (s == State) return;
        State = s;
        foreach (Renderer r in _renderers) r.enabled = s != FredState.Hidden;
    }

    public void StartKill(int index)
    {
        // Only indexes 0 and 1 exist in KillClips, so out-of-range values clamp to them.
        KillIndex = Mathf.Clamp(index, 0, 1);
        SetState(FredState.Kill);
        // Clearing _clip stops Play from ignoring a kill clip that is already current, so the kill
        // always restarts from time 0.
        _clip = null;
        Play(KillClips[KillIndex], 0.08f);
    }

    // Steps belong to the floor and the voice to the head
    public void PlayKey(string key, float vol)
    {
        // Missing sounds are skipped silently. Pitch varies per shot between 0.92 and 1.06, and
        // the volume is scaled by the config Volume.
        AudioClip clip = FredAssets.Random(key);
        if (clip == null) return;
        AudioSource src = key == "step" || key == "stomp" ? _feet : _voice;
        src.pitch = UnityEngine.Random.Range(0.92f, 1.06f);
        src.PlayOneShot(clip, vol * Plugin.Volume.Value);
    }

    public void Play(string name, float fade)
    {
        // Unknown names and the clip already playing are ignored, so ChooseClip can call this
        // every frame without restarting anything.
        if (!FredAssets.Clips.TryGetValue(name, out FredClip c) || c == _clip) return;
        // snapshot the current pose as the fade start
        foreach (KeyValuePair<Transform, Quaternion> k in _restRot)
        {
            _snapRot[k.Key] = k.Key.localRotation;
            _snapPos[k.Key] = k.Key.localPosition;
        }
        _clip = c; _time = 0f; _prevT = -1f;
        // A fade of zero or less jumps straight to the clip pose; otherwise _fade climbs from 0.
        _fade = fade <= 0f ? 1f : 0f;
        // Floored at 0.01 so the per-frame step dt / _fadeDur in Sample stays finite.
        _fadeDur = Mathf.Max(fade, 0.01f);
    }

    void LateUpdate()
    {
        float dt = Time.deltaTime;
        // A paused frame has zero delta, and returning here avoids dividing by it in the velocity
        // estimate.
        if (dt <= 0f) return;

        // Remote puppet: ease toward what the host reported
        if (Remote)
        {
            // Frame-rate independent smoothing: at 60 fps, k = 1 - e^-0.2 ≈ 0.18 of the remaining
            // gap per frame.
            float k = 1f - Mathf.Exp(-12f * dt);
            // A gap above 5 m (25 squared) snaps instead of sliding.
            transform.position = (transform.position - NetPos).sqrMagnitude > 25f
                ? NetPos : Vector3.Lerp(transform.position, NetPos, k);
            transform.rotation = Quaternion.Slerp(transform.rotation, NetRot, k);
        }

        // The blend factor at 60 fps is about 0.125, so one-frame spikes in position are damped.
        Velocity = Vector3.Lerp(Velocity, (transform.position - _lastPos) / dt, 1f - Mathf.Exp(-8f * dt));
        _lastPos = transform.position;
        // the body faces where he steps
        Vector3 flatVel = new Vector3(Velocity.x, 0f, Velocity.z);
        // A squared speed of 0.04 means at least 0.2 m/s. In Kill and Aggro the body keeps its
        // current facing.
        if (!Remote && State != FredState.Kill && State != FredState.Aggro && flatVel.sqrMagnitude > 0.04f)
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(flatVel),
                1f - Mathf.Exp(-(State == FredState.Chase ? 10f : 4f) * dt));   // chase turns faster than the walk

        Lights(dt);
        // Chase loop only while actually moving: he does not sprint on the spot
        bool chasing = State == FredState.Chase && flatVel.sqrMagnitude > 0.25f;
        if (chasing && !_run.isPlaying && _run.clip != null) _run.Play();
        // The run loop fades in at 6 and out at 2 volume units per second, and the source stops
        // only once it is fully silent.
        _run.volume = Mathf.MoveTowards(_run.volume, chasing ? Plugin.Volume.Value : 0f, (chasing ? 6f : 2f) * dt);
        if (!chasing && _run.volume <= 0f && _run.isPlaying) _run.Stop();

        // Lights and the run loop above still update while hidden, so they fade out; only
        // animation and head look stop.
        if (State == FredState.Hidden) { _hum.volume = 0f; return; }

        // Order matters: Sample writes the clip pose first, then HeadLook and the flinch rotate on
        // top of it.
        ChooseClip();
        Sample(dt);
        HeadLook(dt);
        if (_flinch > 0f)    // layered after the head look
        {
            _flinch -= dt;
            if (_bones.TryGetValue("Spine_jnt_04", out Transform sp))
                sp.rotation = Quaternion.AngleAxis(-28f * _flinch / 0.35f, transform.right) * sp.rotation;
        }
        // The hum drops to 0.15 during Chase and Kill and sits at 0.4 otherwise, both scaled by
        // Volume, changing by at most 1 per second.
        _hum.volume = Mathf.MoveTowards(_hum.volume, (State == FredState.Chase || State == FredState.Kill ? 0.15f : 0.4f) * Plugin.Volume.Value, dt);
    }

    /// <summary>
    /// Chase at 6 m/s with scale 1.5 gives a rate of 6 / (3.96 × 1.5) ≈ 1.01. A walk at 1 m/s gives
    /// 1 / (0.78 × 1.5) ≈ 0.85.
    /// </summary>
    void ChooseClip()
    {
        Vector3 flatVel = new Vector3(Velocity.x, 0f, Velocity.z);
        float moveSpeed = flatVel.magnitude;
        switch (State)
        {
            // Keeps the clip StartKill chose; Play is not called here.
            case FredState.Kill:
                _speed = 1f;                            // clip as authored
                break;

            case FredState.Aggro:
                Play("Spotted_Scream", 0.1f);
                _speed = 1f;
                break;

            case FredState.Chase:
                if (moveSpeed > 0.5f)
                {
                    Play("Sprint", 0.12f);
                    _speed = Mathf.Clamp(moveSpeed / (SprintNative * Plugin.Scale.Value), 0.6f, 1.9f);  // the clip is scaled too
                }
                else
                {
                    Play("Search_LookAround", 0.3f);
                    _speed = 1f;
                }
                break;

            default:
                if (moveSpeed > 0.25f)
                {
                    Play("Search_Walk", 0.3f);
                    _speed = Mathf.Clamp(moveSpeed / (WalkNative * Plugin.Scale.Value), 0.5f, 1.9f);
                }
                else
                {
                    Play("Search_LookAround", 0.4f);
                    _speed = 1f;
                }
                break;
        }
    }

    void Sample(float dt)
    {
        // Nothing is sampled until a clip has been played.
        if (_clip == null) return;
        _time += dt * _speed;
        // Looping clips wrap with Repeat; others hold on the last frame.
        float t = _clip.Loop ? Mathf.Repeat(_time, _clip.Length) : Mathf.Min(_time, _clip.Length);
        FireEvents(_prevT, t);
        _prevT = t;
        _fade = Mathf.Min(1f, _fade + dt / _fadeDur);
        float e = Mathf.SmoothStep(0f, 1f, _fade);
        // Positions return to rest before tracks apply, so bones with no position track keep their
        // rest offset.
        foreach (KeyValuePair<Transform, Vector3> k in _restPos)
            k.Key.localPosition = k.Value;
        foreach (FredClip.Track tr in _clip.Tracks)
        {
            if (!_bones.TryGetValue(tr.Bone, out Transform bone)) continue;
            // BinarySearch returns the complement of the insertion point when t lies between keys,
            // and ~i - 1 is then the key before t. With Times {0, 0.5, 1} and t = 0.7 it returns
            // ~2, so i = 1, j = 2 and f = 0.4.
            int i = System.Array.BinarySearch(tr.Times, t);
            if (i < 0) i = ~i - 1;
            // A t before the first key gives -1, which clamps to 0. At the last key j equals i and
            // f is 0.
            i = Mathf.Clamp(i, 0, tr.Times.Length - 1);
            int j = Mathf.Min(i + 1, tr.Times.Length - 1);
            float f = j == i ? 0f : Mathf.Clamp01((t - tr.Times[i]) / (tr.Times[j] - tr.Times[i]));
            if (tr.Rotation) bone.localRotation = Quaternion.Slerp(tr.Rot[i], tr.Rot[j], f);
            else bone.localPosition = Vector3.Lerp(tr.Pos[i], tr.Pos[j], f);
        }
        // SmoothStep eases the blend from the snapshot at both ends.
        if (e < 1f)
            // fade from the snapshot into the clip pose
            foreach (KeyValuePair<Transform, Quaternion> k in _snapRot)
            {
                k.Key.localRotation = Quaternion.Slerp(k.Value, k.Key.localRotation, e);
                k.Key.localPosition = Vector3.Lerp(_snapPos[k.Key], k.Key.localPosition, e);
            }
    }

    void FireEvents(float from, float to)
    {
        // Below 0.3× playback no cues fire, and clips with no Events entry are skipped.
        if (_speed < 0.3f || !Events.TryGetValue(_clip.Name, out var list)) return;    // audio only at realistic speed
        foreach (var (time, key, vol) in list)
            if (to >= from ? time > from && time <= to : time > from || time <= to)   // wraps on loops
                PlayKey(key, vol);
    }

    // Turn the head toward LookAt, at most 60 degrees, not during a kill.
    void HeadLook(float dt)
    {
        Quaternion target = Quaternion.identity;
        if (LookAt != null && State != FredState.Kill)
        {
            // World-space rotation from the current face direction to the target.
            target = Quaternion.FromToRotation(_head.rotation * _faceLocal, LookAt.Value - _head.position);
            target.ToAngleAxis(out float angle, out Vector3 axis);
            // ToAngleAxis can report angles above 180; this folds them onto the shorter turn.
            if (angle > 180f) angle = 360f - angle;     // take the short way round
            // Slerping by 60/angle caps the turn. A 90 degree target becomes 60.
            if (angle > 60f) target = Quaternion.Slerp(Quaternion.identity, target, 60f / angle);
        }
        _look = Quaternion.Slerp(_look, target, 1f - Mathf.Exp(-6f * dt));
        // _look pre-multiplies the freshly sampled head rotation, easing toward the target at rate
        // 6.
        _head.rotation = _look * _head.rotation;
    }

    void Lights(float dt)
    {
        // Target intensities are 0 when hidden, 3.5 calm, 6.5 in Chase or Aggro and 9 in Kill,
        // approached at 12 per second.
        float want = State == FredState.Hidden ? 0f
            : State == FredState.Kill ? 9f
            : State == FredState.Chase || State == FredState.Aggro ? 6.5f : 3.5f;
        _light = Mathf.MoveTowards(_light, want, 12f * dt);
        // In Chase, Perlin noise keeps the spot between 85% and 100% brightness; the glow does not
        // flicker.
        float flicker = State == FredState.Chase ? 0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 9f, 0f) : 1f;
        _spot.intensity = _light * flicker * Plugin.LightIntensity.Value;
        _glow.intensity = _light * 0.35f * Plugin.LightIntensity.Value;
        // Both lights switch off once the base intensity falls to 0.01 or below.
        _spot.enabled = _glow.enabled = _light > 0.01f;
    }

    // A point just in front of the face, recomputed every frame from the live head.
    public Vector3 FacePosition => _head.position + _head.rotation * _faceLocal * 0.15f;
    /// <summary>
    /// The head bone origin, or the root when the head bone was not found.
    /// </summary>
    public Vector3 EyePosition => _head.position;
}
