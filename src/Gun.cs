/*
 * A stationary machine gun driven through Valheim's doodad control. The gunner's client asks the
 * ZDO owner for the seat by RPC, and once granted it aims, fires at a settings-driven rate and
 * streams yaw, pitch, spent rounds, heat, jam and firing state back to the owner. The owner writes
 * those values into the ZDO, and every other client reads them to swivel the gun and echo tracers
 * and sound without dealing damage. Rounds are pooled line renderers that advance along a ray cast
 * at the moment of firing, and the hit is applied when the tracer reaches the ray's end. Heat
 * rises by one per shot, cools linearly after a delay, and drives steam, glow, burns and jams,
 * while a Harmony prefix on Player.SetControls turns attack input into the trigger.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Belvodex.Maxim;

/// <summary>
/// The gun itself. Stationary, aims and fires for whoever is at the grips.
///
/// Working it is the Valheim stationary-gun loop:
///   1. use it, you sit down at the seat. That is Player.StartDoodadControl, vanilla's own
///      contract: the gun is the IDoodadController, ApplyControlls hands it the look direction,
///      and the attack inputs are taken off Player.SetControls and turned into the trigger.
///   2. the swivel and barrel turn towards the crosshair every frame, and while the trigger
///      is held rounds go out at the configured rate.
///   3. you stand up and the gun is free for the next player.
///
/// Fired rounds are not objects. Rounds are pooled line segments drawn along the ray at
/// 300 m/s, damage happens where the ray ran out.
///
/// Heat. Steam from 300, burning the gunner's hands from 600, jammed for twenty seconds at 800.
/// The barrel starts cooling three seconds after the last shot.
/// </summary>
public class Gun : MonoBehaviour, IDoodadController
{
    /// <summary>
    /// ZDO long holding the seated gunner's player id; 0 means the gun is free.
    /// </summary>
    public const string UserKey = "bf_maxim_user";

    /// <summary>
    /// ZDO keys for the shared state. Heat time and jam end are stored as milliseconds in longs:
    /// OnState multiplies by 1000 and Seconds divides back.
    /// </summary>
    private const string YawKey = "bf_maxim_yaw";
    private const string PitchKey = "bf_maxim_pitch";
    private const string HeatKey = "bf_maxim_heat";
    private const string HeatTimeKey = "bf_maxim_heat_time";
    private const string JamKey = "bf_maxim_jam";
    private const string FiringKey = "bf_maxim_firing";
    private const string TakeRpc = "bf_maxim_take";
    private const string GrantRpc = "bf_maxim_grant";
    private const string ReleaseRpc = "bf_maxim_release";
    private const string StateRpc = "bf_maxim_state";
    public const string LoadShowRpc = "bf_maxim_load_show";
    /// <summary>
    /// Load animation timing: the strip slides 0.25 m in over 0.6 s, then the crank turns for two
    /// TurnSeconds, so a load lasts 1.4 s.
    /// </summary>
    private const float StripTravel = 0.25f;
    private const float SlideSeconds = 0.6f;
    private const float TurnSeconds = 0.4f;

    /// <summary>
    /// Pitch limits in degrees (20 up, 15 down) and the manned turn rate in degrees per second.
    /// </summary>
    private const float Up = 20f;
    private const float Down = 15f;
    private const float TurnSpeed = 240f;
    private const float Range = 250f;
    private const float RoundSpeed = 300f;
    private const float TracerLength = 9f;
    /// <summary>
    /// Half-width in degrees of the random yaw and pitch offset per shot; MovingSpread replaces it
    /// while the body moves.
    /// </summary>
    private const float Spread = 0.8f;
    private const float MovingSpread = 4f;
    /// <summary>
    /// Heat units, one per shot. Without cooling, 800 straight shots jam the gun.
    /// </summary>
    public const float SteamFrom = 300f;
    public const float BurnFrom = 600f;
    public const float JamAt = 800f;
    private const float JamSeconds = 20f;
    /// <summary>
    /// Cooling begins 3 s after the last shot at 25 per second, so 800 heat is gone 3 + 32 = 35 s
    /// after the last shot.
    /// </summary>
    private const float CoolAfter = 3f;
    private const float CoolPerSecond = 25f;

    /// <summary>
    /// Layers used by both the crosshair ray and the shot ray.
    /// </summary>
    public static readonly int Mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
        "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle", "tree");

    public Transform m_swivel;
    public Transform m_barrel;
    public Transform m_muzzle;
    public Transform m_seat;
    public Transform m_grips;
    public Light m_flash;
    public Light m_glow;
    public ParticleSystem m_steam;
    public AudioSource[] m_voices;
    public AudioSource m_tail;
    public AudioSource m_mech;
    public AudioClip m_beltSound;
    public AudioClip m_cockSound;
    public Transform m_crank;
    public Transform m_strip;
    public Transform m_box;

    private ZNetView m_nview;
    private Rigidbody m_body;
    private Feed m_feed;

    /// <summary>
    /// Gunner-side state. m_heat is the heat as of m_heatTime, m_jamUntil is in server seconds, and
    /// m_spent counts rounds fired since the last Send.
    /// </summary>
    private bool m_manned;
    private bool m_trigger;
    private Vector3 m_look;
    private float m_yaw;
    private float m_pitch;
    private float m_shotTimer;
    private int m_spent;
    private float m_heat;
    private double m_heatTime;
    private double m_jamUntil;
    private float m_nextSend;
    private bool m_wasFiring;
    private float m_flashOff;
    private int m_voice;
    private float m_burnMessage;
    private float m_loadWait;
    private float m_nextLog;
    /// <summary>
    /// -1 is the not-loading sentinel that Loading tests.
    /// </summary>
    private float m_loadStart = -1f;

    // Rounds loaded at the moment of take. Rounds the feed gains while the gun is manned are
    // added on top of what is left.
    private int m_rounds;
    /// <summary>
    /// Feed count seen last frame. Only rises are added to m_rounds, so the owner subtracting spent
    /// rounds from the feed is not counted a second time.
    /// </summary>
    private int m_lastSeen;
    /// <summary>
    /// Cock sounds already played in the current load, 0 to 2.
    /// </summary>
    private int m_cockCount;
    /// <summary>
    /// Tracer pool, capped at 48 entries by Free.
    /// </summary>
    private readonly System.Collections.Generic.List<Round> m_flying = new System.Collections.Generic.List<Round>();
    private Vector3 m_target;

    /// <summary>
    /// The gun the local player is seated at; set in OnGrant and cleared in Leave.
    /// </summary>
    public static Gun? Manned { get; private set; }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_feed = GetComponentInChildren<Feed>(true);
        // Without a ZNetView or ZDO, the component disables itself before registering RPCs, so
        // Update never runs.
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            enabled = false;
            return;
        }
        m_nview.Register<long>(TakeRpc, OnTake);
        m_nview.Register<bool>(GrantRpc, OnGrant);
        m_nview.Register<long>(ReleaseRpc, OnRelease);
        m_nview.Register<ZPackage>(StateRpc, OnState);
        m_nview.Register(LoadShowRpc, OnLoadShow);
    }

    /// <summary>True while the belt is being pulled in and the crank turned.</summary>
    public bool Loading => m_loadStart >= 0f;

    /// <summary>
    /// Tool tier given to non-character hits in Strike; 100 is set high so tier requirements are
    /// met.
    /// </summary>
    private const int AnyTier = 100;
    /// <summary>
    /// Chance per landed round on bare heightmap to dent the terrain.
    /// </summary>
    private const float DentChance = 0.17f;

    /// <summary>
    /// Starts the load animation on this client. Resetting the counter lets both cock sounds play
    /// again.
    /// </summary>
    private void OnLoadShow(long sender)
    {
        m_loadStart = Time.time;
        m_mech.PlayOneShot(m_beltSound);
        m_cockCount = 0;
    }

    private void Show()
    {
        // Elapsed time is only meaningful while Loading; otherwise m_loadStart is -1.
        float elapsed = Time.time - m_loadStart;
        // While manned, the local m_rounds also counts, so the strip stays visible as long as the
        // gunner still has rounds.
        bool loaded = Loaded > 0 || (m_manned && m_rounds > 0);
        if (Loading)
        {
            float pulled = Mathf.Clamp01(elapsed / SlideSeconds);
            // SmoothStep eases the slide. At 0.3 s, pulled is 0.5, so x = 0.105 + 0.25 × 0.5 =
            // 0.23; at 0.6 s the strip rests at 0.105.
            m_strip.localPosition = new Vector3(0.105f + StripTravel * (1f - Mathf.SmoothStep(0f, 1f, pulled)), 0.1f, -0.07f);
            float turned = Mathf.Clamp01((elapsed - SlideSeconds) / (TurnSeconds * 2f));
            // From 0.6 s to 1.4 s the crank eases through -720 degrees, two full turns.
            m_crank.localRotation = Quaternion.Euler(-720f * Mathf.SmoothStep(0f, 1f, turned), 0f, 0f);
            // Cocks fall at 0.8 s and 1.2 s. Starting from m_cockCount plays each exactly once,
            // even when one long frame passes both times.
            for (int i = m_cockCount; i < 2 && elapsed >= SlideSeconds + i * TurnSeconds + 0.2f; i++)
            {
                m_mech.PlayOneShot(m_cockSound);
                m_cockCount = i + 1;
            }
            // At 1.4 s loading ends and the crank snaps back to identity, which matches -720
            // degrees visually.
            if (elapsed >= SlideSeconds + TurnSeconds * 2f)
            {
                m_loadStart = -1f;
                m_crank.localRotation = Quaternion.identity;
            }
        }
        bool visible = loaded || Loading;
        // SetActive runs only when visibility changes.
        if (m_strip.gameObject.activeSelf != visible)
        {
            m_strip.gameObject.SetActive(visible);
            m_box.gameObject.SetActive(visible);
        }
    }

    /// <summary>Loads the gun from the user's inventory through the feed.</summary>
    public void LoadFrom(Humanoid user)
    {
        if (m_feed != null)
            m_feed.Load(user);
    }

    #region Rounds

    private Round? Free()
    {
        // Reuses an idle round first; the pool only grows when all rounds are in flight.
        Round? round = m_flying.FirstOrDefault(r => !r.active);
        if (round != null)
            return round;
        if (Pieces.TracerMaterial == null || m_flying.Count >= 48)
            return null;

        var go = new GameObject("round");
        go.transform.SetParent(transform, false);
        // Each round is a wide outer streak plus a thin core, which falls back to the tracer
        // material when no core material exists.
        LineRenderer line = Streak(go, Pieces.TracerMaterial, 0.26f);
        var coreGo = new GameObject("core");
        coreGo.transform.SetParent(go.transform, false);
        LineRenderer core = Streak(coreGo, Pieces.TracerCoreMaterial ?? Pieces.TracerMaterial, 0.07f);
        Light light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.5f, 0.15f);
        light.range = 5f;
        light.intensity = 3f;
        light.shadows = LightShadows.None;
        // The light stays off until Launch activates the round.
        light.enabled = false;

        round = new Round { line = line, core = core, light = light };
        m_flying.Add(round);
        return round;
    }

    private static LineRenderer Streak(GameObject go, Material material, float width)
    {
        // A two-point world-space line tapering from the given width to zero and fading to
        // transparent, so point 0 is the bright, wide tip.
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.startWidth = width;
        line.endWidth = 0f;
        line.material = material;
        line.startColor = Color.white;
        line.endColor = new Color(1f, 1f, 1f, 0f);
        line.numCapVertices = 2;
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.enabled = false;
        return line;
    }

    private void Launch(Vector3 from, Vector3 dir, float distance, bool strike, bool spark, RaycastHit hit)
    {
        Round? round = Free();
        // With no round available, a striking shot lands at once without a tracer, so the damage
        // is still dealt.
        if (round == null)
        {
            if (strike)
                Land(hit.collider, hit.point, hit.normal, dir, true);
            return;
        }
        round.from = from;
        round.dir = dir;
        round.distance = distance;
        round.flown = 0f;
        round.strike = strike;
        round.spark = spark;
        // The hit is stored on the round and applied by Fly when the tracer arrives.
        round.collider = hit.collider;
        round.point = hit.point;
        round.normal = hit.normal;
        round.active = true;
        round.line.enabled = true;
        round.core.enabled = true;
        round.light.enabled = true;
    }

    private void Fly(float dt)
    {
        foreach (Round round in m_flying)
        {
            if (!round.active)
                continue;
            // At 300 m/s, a 0.02 s frame moves the tip 6 m, so a full 250 m flight takes about
            // 0.83 s.
            round.flown += RoundSpeed * dt;
            // The tip stops at the hit distance, and the tail trails TracerLength behind it,
            // clamped at the muzzle.
            float head = Mathf.Min(round.flown, round.distance);
            Vector3 tip = round.from + round.dir * head;
            round.line.SetPosition(0, tip);
            round.line.SetPosition(1, round.from + round.dir * Mathf.Max(0f, head - TracerLength));
            round.core.SetPosition(0, tip);
            // The core trails only 0.45 of the length, about 4 m.
            round.core.SetPosition(1, round.from + round.dir * Mathf.Max(0f, head - TracerLength * 0.45f));
            round.light.transform.position = tip;
            if (round.flown >= round.distance)
            {
                // spark decides whether an effect spawns on arrival; strike, passed on, decides
                // whether damage is dealt.
                if (round.spark)
                    Land(round.collider, round.point, round.normal, round.dir, round.strike);
                round.active = false;
                round.line.enabled = false;
                round.core.enabled = false;
                round.light.enabled = false;
            }
        }
    }

    private void Land(Collider collider, Vector3 point, Vector3 normal, Vector3 dir, bool strike)
    {
        // Damage is attributed to the local player, and only for rounds the local gunner fired
        // with strike set.
        if (strike && collider != null)
            Strike(Player.m_localPlayer, collider, point, dir);
        // The hit effect faces along the surface normal.
        Pieces.HitEffects?.Create(point, Quaternion.LookRotation(normal));
    }

    #endregion

    private void OnDestroy()
    {
        // When the gun is destroyed under its local gunner, the player is detached from both the
        // doodad and the seat.
        if (m_manned && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.StopDoodadControl();
            Player.m_localPlayer.AttachStop();
        }
        Leave();
    }

    /// <summary>Server time in seconds, or local time when there is no network.</summary>
    private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    /// <summary>
    /// Cooling starts CoolAfter seconds after `since` and never goes below 0. Heat 500 set 10 s ago
    /// gives 500 - (10 - 3) × 25 = 325.
    /// </summary>
    private float HeatNow(float heat, double since)
        => Mathf.Max(0f, heat - Mathf.Max(0f, (float)(Now - since) - CoolAfter) * CoolPerSecond);

    /// <summary>
    /// The gunner reads its local snapshot; everyone else reads the ZDO values the owner stored.
    /// </summary>
    public float Heat => m_manned
        ? HeatNow(m_heat, m_heatTime)
        : HeatNow(m_nview.GetZDO().GetFloat(HeatKey, 0f), Seconds(HeatTimeKey));
    /// <summary>
    /// Positive while jammed; negative once the jam has passed or was never set.
    /// </summary>
    public float JamLeft => (float)((m_manned ? m_jamUntil : Seconds(JamKey)) - Now);
    /// <summary>infinite ammo is reported as unlimited here</summary>
    public int Rounds => Settings.InfiniteAmmo ? int.MaxValue : m_manned ? m_rounds : Loaded;

    /// <summary>
    /// 0 when the gun has no Feed child.
    /// </summary>
    private int Loaded => m_feed != null ? m_feed.Loaded : 0;

    /// <summary>
    /// Converts the stored milliseconds back to seconds.
    /// </summary>
    private double Seconds(string key) => m_nview.GetZDO().GetLong(key, 0L) / 1000.0;

    /// <summary>The current gunner's player id, 0 for nobody.</summary>
    public long User => m_nview.IsValid() ? m_nview.GetZDO().GetLong(UserKey, 0L) : 0L;

    /// <summary>
    /// Called when a player uses the gun.
    /// </summary>
    public void Take(Humanoid character)
    {
        var player = character as Player;
        if (player == null || !m_nview.IsValid())
            return;

        // Using the gun again while already seated here stands the player up.
        if (m_manned)
        {
            player.StopDoodadControl();
            return;
        }
        // ZNetView.InvokeRPC without a target goes to the ZDO owner, who decides in OnTake.
        m_nview.InvokeRPC(TakeRpc, player.GetPlayerID());
    }

    private void OnTake(long sender, long playerID)
    {
        // Only the owner arbitrates the seat, so two simultaneous requests are settled in one
        // place.
        if (!m_nview.IsOwner())
            return;
        long holder = User;
        // Granted when the seat is free, already held by this player, or held by an id that no
        // longer resolves to a loaded Player.
        bool granted = holder == 0 || holder == playerID || Player.GetPlayer(holder) == null;
        if (granted)
            m_nview.GetZDO().Set(UserKey, playerID);
        // The reply goes back to the requesting peer only.
        m_nview.InvokeRPC(sender, GrantRpc, granted);
    }

    private void OnGrant(long sender, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
            return;
        if (!granted)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }

        // On grant, the gunner copies the shared ZDO state into local fields and is the source of
        // that state until it stands up.
        ZDO zdo = m_nview.GetZDO();
        m_heat = zdo.GetFloat(HeatKey, 0f);
        m_heatTime = Seconds(HeatTimeKey);
        m_jamUntil = Seconds(JamKey);
        m_rounds = Loaded;
        // Setting m_lastSeen to the current count means only rounds loaded after this point are
        // added on top.
        m_lastSeen = m_rounds;
        m_yaw = zdo.GetFloat(YawKey, 0f);
        m_pitch = zdo.GetFloat(PitchKey, 0f);
        m_spent = 0;
        m_manned = true;
        Manned = this;
        player.StartDoodadControl(this);
        // Seats the player crouching at m_seat, offset slightly up and back.
        player.AttachStart(m_seat, gameObject, true, false, false, "crouching", new Vector3(0f, 0.1f, -0.3f));
        m_hud = MaximHud.Show(this);
        MaximPlugin.Log.LogInfo($"maxim gun taken, {Rounds} rounds, heat {Heat:0}");
    }

    private void OnRelease(long sender, long playerID)
    {
        // The holder check means a release from anyone but the current gunner leaves the seat
        // alone; clearing FiringKey stops the echo on other clients.
        if (m_nview.IsOwner() && User == playerID)
        {
            m_nview.GetZDO().Set(UserKey, 0L);
            m_nview.GetZDO().Set(FiringKey, false);
        }
    }

    /// <summary>
    /// Called through IDoodadController when the player stops controlling the gun.
    /// </summary>
    public void OnUseStop(Player player)
    {
        if (!m_manned)
            return;
        // The forced Send flushes the last spent rounds and firing=false before the release
        // reaches the owner.
        Send(true, firing: false);
        if (m_nview.IsValid())
            m_nview.InvokeRPC(ReleaseRpc, player.GetPlayerID());
        player.AttachStop();
        Leave();
    }

    private void Leave()
    {
        // The tail ends a burst, so it plays only when one was running, and once.
        if (m_manned && m_wasFiring)
            StopSound();
        m_wasFiring = false;
        m_manned = false;
        m_trigger = false;
        if (Manned == this)
            Manned = null;
        if (m_hud != null)
        {
            Destroy(m_hud.gameObject);
            m_hud = null;
        }
    }

    #region Operating

    /// <summary>
    /// Only the look direction is used; movement, run and block input are ignored while seated.
    /// </summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        => m_look = lookDir;

    /// <summary>
    /// The barrel is reported as the controlled component and the grips as the control position.
    /// </summary>
    public Component GetControlledComponent() => m_barrel;

    public Vector3 GetPosition() => m_grips.position;

    public bool IsValid() => this != null && m_nview != null && m_nview.IsValid();

    public void SetTrigger(bool down) => m_trigger = down;

    private MaximHud? m_hud;

    #endregion

    private void Update()
    {
        if (!m_nview.IsValid())
            return;

        if (m_manned)
        {
            // Feed gains while seated are added to m_rounds; decreases are ignored because Shot
            // already counted them.
            int rounds = Loaded;
            if (rounds > m_lastSeen)
                m_rounds += rounds - m_lastSeen;
            m_lastSeen = rounds;
            Aim();
            Fire(Time.deltaTime);
            // m_wasFiring has just been updated by Fire, so the owner learns within about 0.1 s
            // that a burst started or ended.
            Send(false, m_wasFiring);
        }
        else
        {
            ZDO zdo = m_nview.GetZDO();
            // Non-gunners ease towards the ZDO angles at 480 degrees per second, twice the manned
            // rate, smoothing the 0.1 s updates.
            m_yaw = Mathf.MoveTowardsAngle(m_yaw, zdo.GetFloat(YawKey, 0f), 480f * Time.deltaTime);
            m_pitch = Mathf.MoveTowardsAngle(m_pitch, zdo.GetFloat(PitchKey, 0f), 480f * Time.deltaTime);
            Echo(zdo.GetBool(FiringKey, false), Time.deltaTime);
        }
        // Fly and Show run manned or not, so tracers already in the air finish after the gunner
        // stands up.
        Fly(Time.deltaTime);
        Show();

        // The swivel takes only yaw; the barrel takes yaw plus pitch, negated so positive pitch
        // raises it.
        m_swivel.localRotation = Quaternion.Euler(0f, m_yaw, 0f);
        m_barrel.localRotation = Quaternion.Euler(-m_pitch, m_yaw, 0f);
        Looks(Heat);
    }

    private Vector3 Target()
    {
        // The crosshair target is the first camera-ray hit that is neither the gun nor the local
        // player; with no camera it is a point Range metres along the look or muzzle direction.
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        if (cam == null)
            return m_muzzle.position + (m_look == Vector3.zero ? m_muzzle.forward : m_look.normalized) * Range;
        Player player = Player.m_localPlayer;
        foreach (var hit in Physics.RaycastAll(cam.position, cam.forward, Range, Mask).OrderBy(h => h.distance))
        {
            if (hit.collider.transform.IsChildOf(transform))
                continue;
            if (player != null && hit.collider.transform.IsChildOf(player.transform))
                continue;
            return hit.point;
        }
        return cam.position + cam.forward * Range;
    }

    private void Aim()
    {
        m_target = Target();
        // The gun follows the camera's forward direction, not the target point, so yaw and pitch
        // track the view.
        Vector3 want = GameCamera.instance != null ? GameCamera.instance.transform.forward : m_look;
        if (want == Vector3.zero)
            return;
        // Working in the gun's local space keeps yaw and pitch correct however the gun is placed.
        // A local direction of (1, 0, 1) gives a yaw of 45 degrees.
        Vector3 local = transform.InverseTransformDirection(want.normalized);
        float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
        // Pitch comes from asin(y) and is clamped to -15..20 degrees.
        float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg, -Down, Up);
        // The aim log is throttled to once every 2 s.
        if (Time.time > m_nextLog)
        {
            m_nextLog = Time.time + 2f;
            MaximPlugin.Log.LogInfo($"maxim aim: look {yaw:0} {Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg:0}, gun {m_yaw:0} {m_pitch:0}, target {Vector3.Distance(m_muzzle.position, m_target):0} m away");
        }
        // Turns at most 240 degrees per second (4 degrees a frame at 60 fps); Repeat keeps yaw in
        // [-180, 180).
        m_yaw = Mathf.Repeat(Mathf.MoveTowardsAngle(m_yaw, yaw, TurnSpeed * Time.deltaTime) + 180f, 360f) - 180f;
        m_pitch = Mathf.MoveTowards(m_pitch, pitch, TurnSpeed * Time.deltaTime);
    }

    private void Fire(float dt)
    {
        bool jammed = JamLeft > 0f;
        // Firing needs the trigger, rounds, no jam and no load in progress.
        bool firing = m_trigger && Rounds > 0 && !jammed && !Loading;
        // The empty-gun message repeats at most every 2 s while the trigger is held.
        if (m_trigger && !jammed && !Loading && Rounds == 0 && Player.m_localPlayer != null && Time.time > m_loadWait)
        {
            m_loadWait = Time.time + 2f;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "No rounds. Load a belt at the slot on the right of the gun");
        }

        if (!firing)
        {
            m_shotTimer = 0f;
            if (m_wasFiring)
            {
                StopSound();
                m_wasFiring = false;
            }
            return;
        }
        // A new burst starts its timer at a full interval, so the first round leaves on the same
        // frame.
        if (!m_wasFiring)
        {
            m_wasFiring = true;
            m_shotTimer = 60f / Settings.RoundsPerMinute;
        }

        // At 600 rounds per minute the interval is 0.1 s, so a 0.25 s frame fires two rounds and
        // carries 0.05 s over.
        float interval = 60f / Settings.RoundsPerMinute;
        m_shotTimer += dt;
        // Rounds and jam are rechecked per shot, so a jam caused mid-frame stops the burst at
        // once.
        while (m_shotTimer >= interval && Rounds > 0 && JamLeft <= 0f)
        {
            m_shotTimer -= interval;
            Shot();
        }
    }

    /// <summary>
    /// One round. It leaves the muzzle towards the crosshair target when the barrel points
    /// within three degrees of it, otherwise straight along the barrel, inside a random cone
    /// that is wider while the gun moves. The first collider along the ray that is not the gun,
    /// not the gunner and a valid target ends the round; the tracer flies there and the hit is
    /// dealt when it arrives.
    /// </summary>
    private void Shot()
    {
        Player? player = Player.m_localPlayer;
        if (!Settings.InfiniteAmmo)
        {
            m_rounds--;
            m_spent++;
        }
        // Cooling is applied before adding this shot's unit, and the snapshot time moves to now.
        float heat = HeatNow(m_heat, m_heatTime) + 1f;
        m_heat = heat;
        m_heatTime = Now;
        // The wider 4-degree cone applies while the rigidbody moves faster than 0.3 m/s.
        float spread = m_body != null && m_body.linearVelocity.magnitude > 0.3f ? MovingSpread : Spread;
        Vector3 toTarget = (m_target - m_muzzle.position).normalized;
        Vector3 forward = Vector3.Angle(toTarget, m_muzzle.forward) < 3f ? toTarget : m_muzzle.forward;
        // Random pitch and yaw offsets in degrees, applied about the chosen direction.
        Vector3 aim = Quaternion.Euler(Random.Range(-spread, spread), Random.Range(-spread, spread), 0f) * forward;
        bool hit = false;
        RaycastHit end = default;
        foreach (var found in Physics.RaycastAll(m_muzzle.position, aim, Range, Mask).OrderBy(h => h.distance))
        {
            if (found.collider.transform.IsChildOf(transform))
                continue;
            if (player != null && found.collider.transform.IsChildOf(player.transform))
                continue;
            if (!Hits(player, found.collider))
                continue;
            end = found;
            hit = true;
            break;
        }

        // A hit sets both strike and spark; a miss flies the full 250 m with no effect.
        Launch(m_muzzle.position, aim, hit ? end.distance : Range, hit, hit, end);
        Flash();
        // Burn rolls its own chance on every shot at or above 600.
        if (heat >= BurnFrom)
            Burn(player, heat);
        if (heat >= JamAt)
        {
            // Once set, JamLeft turns positive and the loop in Fire stops before another round.
            m_jamUntil = Now + JamSeconds;
            if (player != null)
                player.Message(MessageHud.MessageType.Center, $"The gun jammed from the heat, {JamSeconds:0} s");
            MaximPlugin.Log.LogInfo($"maxim gun jammed at heat {heat:0}");
        }
    }

    private static bool Hits(Player player, Collider collider)
    {
        // Non-characters always count as hits, and with no local player everything does.
        Character ch = collider.GetComponentInParent<Character>();
        if (ch == null || player == null)
            return true;
        // The gunner and the dead are passed through, and the ray continues to the next collider.
        if (ReferenceEquals(ch, player) || ch.IsDead())
            return false;
        // Enemies by faction, characters whose AI can be aggravated, or anyone while the gunner
        // has PvP on.
        return BaseAI.IsEnemy(player, ch) || ch.GetBaseAI() != null && ch.GetBaseAI().IsAggravatable() || player.IsPVPEnabled();
    }

    /// <summary>
    /// Damage where a round lands: pierce for characters, plain damage at any tool tier for
    /// everything else. Bare terrain now and then gets a dent instead.
    /// </summary>
    private static void Strike(Player player, Collider collider, Vector3 point, Vector3 dir)
    {
        IDestructible target = collider.GetComponentInParent<IDestructible>();
        if (target == null)
        {
            // A collider with a Heightmap is bare terrain; 17% of such rounds dent it.
            if (collider.GetComponent<Heightmap>() != null && Random.value < DentChance)
                Pieces.Dent(point, player);
            return;
        }

        var hit = new HitData();
        if (target is Character)
        {
            // Characters take pierce damage.
            hit.m_damage.m_pierce = Settings.Damage;
        }
        else
        {
            // Everything else takes untyped damage with a high tool tier and the current world
            // level.
            hit.m_damage.m_damage = Settings.Damage;
            hit.m_toolTier = AnyTier;
            hit.m_itemWorldLevel = (byte)Game.m_worldLevel;
        }
        hit.m_point = point;
        hit.m_dir = dir;
        hit.m_pushForce = 2f;
        hit.m_ranged = true;
        hit.m_dodgeable = false;
        hit.m_blockable = true;
        hit.m_hitCollider = collider;
        if (player != null)
            hit.SetAttacker(player);
        target.Damage(hit);
    }

    /// <summary>Past BurnFrom the grips burn the gunner now and then, more often the hotter it runs.</summary>
    private void Burn(Player player, float heat)
    {
        if (player == null)
            return;
        // The chance is 2% at 600 heat and rises to 15% at 800. At 700 it is 0.02 + 0.13 × 0.5 =
        // 0.085.
        float chance = 0.02f + 0.13f * Mathf.Clamp01((heat - BurnFrom) / 200f);
        if (Random.value > chance)
            return;
        var hit = new HitData();
        // Each burn deals 4 fire damage; the message repeats at most every 3 s.
        hit.m_damage.m_fire = 4f;
        hit.m_point = player.GetCenterPoint();
        player.Damage(hit);
        if (Time.time > m_burnMessage)
        {
            m_burnMessage = Time.time + 3f;
            player.Message(MessageHud.MessageType.Center, "The gun is too hot, it burns your hands");
        }
    }

    #region Network

    private void Send(bool force, bool firing)
    {
        // Throttled to one package per 0.1 s unless forced.
        if (!force && Time.time < m_nextSend)
            return;
        m_nextSend = Time.time + 0.1f;
        var pkg = new ZPackage();
        // The write order must match the reads in OnState: two floats, an int, a float, two
        // doubles and a bool.
        pkg.Write(m_yaw);
        pkg.Write(m_pitch);
        pkg.Write(m_spent);
        pkg.Write(m_heat);
        pkg.Write(m_heatTime);
        pkg.Write(m_jamUntil);
        pkg.Write(firing);
        m_nview.InvokeRPC(StateRpc, pkg);
        // Resetting after each send means the owner subtracts every round exactly once.
        m_spent = 0;
    }

    private void OnState(long sender, ZPackage pkg)
    {
        // Only the owner writes the ZDO; other receivers drop the package.
        if (!m_nview.IsOwner())
            return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(YawKey, pkg.ReadSingle());
        zdo.Set(PitchKey, pkg.ReadSingle());
        int spent = pkg.ReadInt();
        // Spent rounds come off the feed count in the ZDO, clamped at 0.
        zdo.Set(Feed.RoundsKey, Mathf.Max(0, zdo.GetInt(Feed.RoundsKey, 0) - spent));
        zdo.Set(HeatKey, pkg.ReadSingle());
        // Server seconds are stored as milliseconds in longs, matching Seconds.
        zdo.Set(HeatTimeKey, (long)(pkg.ReadDouble() * 1000.0));
        zdo.Set(JamKey, (long)(pkg.ReadDouble() * 1000.0));
        zdo.Set(FiringKey, pkg.ReadBool());
    }

    /// <summary>Tracers and sound for a gun someone else is firing; nothing is damaged from here.</summary>
    private void Echo(bool firing, float dt)
    {
        if (!firing)
        {
            if (m_wasFiring)
            {
                StopSound();
                m_wasFiring = false;
            }
            return;
        }
        // Same timing as Fire, so remote bursts run at the configured rate.
        if (!m_wasFiring)
        {
            m_wasFiring = true;
            m_shotTimer = 60f / Settings.RoundsPerMinute;
        }

        m_shotTimer += dt;
        float interval = 60f / Settings.RoundsPerMinute;
        while (m_shotTimer >= interval)
        {
            m_shotTimer -= interval;
            // Remote rounds use the fixed spread along the muzzle, which follows the ZDO-eased yaw
            // and pitch.
            Vector3 dir = Quaternion.Euler(Random.Range(-Spread, Spread), Random.Range(-Spread, Spread), 0f) * m_muzzle.forward;
            bool hit = Physics.Raycast(m_muzzle.position, dir, out RaycastHit end, Range, Mask);
            // Remote rounds never strike; a hit only spawns the landing effect.
            Launch(m_muzzle.position, dir, hit ? end.distance : Range, false, hit, end);
            Flash();
        }
    }

    #endregion

    #region Looks

    private void Flash()
    {
        if (m_flash != null)
        {
            // The muzzle flash light stays on for 35 ms; Looks turns it off.
            m_flash.enabled = true;
            m_flashOff = Time.time + 0.035f;
        }
        if (m_voices != null && m_voices.Length != 0)
        {
            // Voices are used in turn so overlapping shots don't cut each other off, with pitch
            // jitter between 0.93 and 1.04.
            AudioSource voice = m_voices[m_voice++ % m_voices.Length];
            voice.pitch = Random.Range(0.93f, 1.04f);
            voice.Play();
        }
    }

    private void StopSound()
    {
        if (m_tail != null)
            m_tail.Play();
    }

    private void Looks(float heat)
    {
        if (m_flash != null && m_flash.enabled && Time.time > m_flashOff)
            m_flash.enabled = false;
        if (m_steam != null)
        {
            ParticleSystem.EmissionModule emission = m_steam.emission;
            // Steam is off below 300, goes from 1 to 6 per second up to 600, then from 15 to 40 up
            // to 800; Lerp clamps above that.
            float rate = heat < SteamFrom ? 0f
                : heat < BurnFrom ? Mathf.Lerp(1f, 6f, (heat - SteamFrom) / 300f)
                : Mathf.Lerp(15f, 40f, (heat - BurnFrom) / 200f);
            emission.rateOverTime = rate;
        }
        if (m_glow != null)
        {
            // The glow starts at 650 heat and reaches full intensity (2.5) at 800. At 725 it is
            // 0.5, giving 1.25.
            float glow = Mathf.Clamp01((heat - 650f) / 150f);
            m_glow.enabled = glow > 0f;
            m_glow.intensity = glow * 2.5f;
        }
    }

    #endregion

    /// <summary>
    /// Pooled tracer state. strike gates damage, spark gates the landing effect, and active marks
    /// the round in flight.
    /// </summary>
    private class Round
    {
        public LineRenderer line;
        public LineRenderer core;
        public Light light;
        public Vector3 from;
        public Vector3 dir;
        public float distance;
        public float flown;
        public bool strike;
        public bool spark;
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public bool active;
    }

    /// <summary>The local gunner's attack buttons pull the trigger and do nothing else while seated.</summary>
    [HarmonyPatch(typeof(Player), "SetControls")]
    private static class TriggerFromAttack
    {
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            // Acts only for the local player while seated at a Gun.
            if (__instance != Player.m_localPlayer || !(__instance.GetDoodadController() is Gun gun))
                return;
            // The trigger follows primary attack, attack hold or the HUD fire button.
            gun.SetTrigger(attack || attackHold || gun.m_hud != null && gun.m_hud.FireHeld);
            // All attack flags are cleared so the player's own weapon does nothing while seated.
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
        }
    }
}
