/*
 * Drives a four-wheel car with WheelColliders whose physics runs only on the client that owns the
 * network object, while every client animates wheels, headlights and engine sound from shared ZDO
 * values. Interact seats the local player as driver (claiming ownership and writing the driver id)
 * or as a passenger; the game then feeds input through ApplyControlls, and FixedUpdate turns the
 * latest input into torque, brake and steering on the owner. The driver's client writes steering
 * and throttle to the ZDO at most every 0.1 s, and only when they change; other clients read them
 * back for wheel and engine visuals. The static s_driving marks the car this client drives, for
 * the speed readout in OnGUI.
 */
using SonsuzSandik.Vehicles;
using UnityEngine;
using UnityEngine.Audio;

namespace SonsuzSandik.Car;

/// <summary>
/// Sürüş modeli: 4 WheelCollider ile hareket eder, tekerlek modelleri görsel olarak collider'ları takip eder.
/// Fizik sadece sahibinde (ownership ile el değiştirir); direksiyon ve gaz ~10 Hz'de eşzamanlanır.
/// </summary>
public class CarController : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    /// <summary>
    /// ZDO keys hashed once: driver player id (0 means none), synced steering angle in degrees,
    /// absolute throttle 0..1, and the headlight toggle.
    /// </summary>
    private static readonly int s_driverKey = "renvora_car_driver".GetStableHashCode();
    private static readonly int s_steerKey = "renvora_car_steer".GetStableHashCode();
    private static readonly int s_throttleKey = "renvora_car_thr".GetStableHashCode();
    private static readonly int s_lightsKey = "renvora_car_lights".GetStableHashCode();

    /// <summary>
    /// WheelRadius sizes the colliders and also converts speed to visual spin; MaxSteer is the
    /// front-wheel angle in degrees at full input and standstill.
    /// </summary>
    private const float WheelRadius = 0.46f;
    private const float MaxSteer = 32f;

    private ZNetView m_nview;
    private Rigidbody m_body;
    private AudioSource m_engine;
    private AudioSource m_oneShot;
    private GameObject m_lights;
    private Transform[] m_seats;
    private Transform[] m_wheelPivots;
    private Transform[] m_wheelSpins;
    private Vector3[] m_wheelRest;
    private WheelCollider[] m_wheelColliders;

    /// <summary>
    /// m_spin is the visual wheel rotation in degrees, wrapped to 0..360; m_steer is the current
    /// front steer angle, slewed toward its target in FixedUpdate.
    /// </summary>
    private float m_spin;
    private float m_steer;
    private float m_lastSyncTime;
    /// <summary>
    /// Latest driver input from ApplyControlls; m_inputTime stamps it so FixedUpdate can ignore
    /// input older than 0.3 s.
    /// </summary>
    private float m_inThrottle;
    private float m_inSteer;
    private bool m_inBoost;
    private bool m_inHandbrake;
    private float m_inputTime;
    /// <summary>
    /// m_lastPos lets non-owners estimate velocity from frame-to-frame movement; m_lastVel and
    /// m_lastAngVel hold the body's motion as of the last FixedUpdate and are handed to the smash
    /// check in OnCollisionEnter.
    /// </summary>
    private Vector3 m_lastPos;
    private Vector3 m_lastVel;
    private Vector3 m_lastAngVel;
    private Collider[] m_colliders;
    private Transform m_cam;
    /// <summary>
    /// m_rpmSmooth is the smoothed engine pitch, starting at the idle value 0.8; m_speed is the
    /// smoothed signed forward speed in m/s used for spin, sound and the HUD.
    /// </summary>
    private float m_rpmSmooth = 0.8f;
    private float m_speed;

    /// <summary>Bu client'in şu an sürdüğü araba (HUD için).</summary>
    private static CarController s_driving;

    /// <summary>
    /// Motor torque scales with the CarPower setting, floored at 0.1: power 1 gives 3000, power 0
    /// or below gives 300.
    /// </summary>
    private static float Torque => 3000f * Mathf.Max(0.1f, Plugin.CarPower.Value);

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_lights = transform.Find("Headlights")?.gameObject;

        // Seat count comes from the children of "Seats", so CarPrefab.SeatPos needs at least that
        // many entries; index 0 is the driver seat everywhere else in this class.
        Transform seats = transform.Find("Seats");
        m_seats = new Transform[seats.childCount];
        for (int i = 0; i < m_seats.Length; i++)
        {
            m_seats[i] = seats.GetChild(i);
            m_seats[i].localPosition = CarPrefab.SeatPos[i] + new Vector3(0f, Plugin.SeatHeight.Value, Plugin.SeatForward.Value);
        }

        // Wheel order follows CarPrefab.WheelNames; later code treats indices 0 and 1 as steered
        // front wheels and pairs 0-1 and 2-3 for anti-roll. Rest positions are stored so visuals
        // can return to them.
        Transform wheels = transform.Find("Wheels");
        int wc = CarPrefab.WheelNames.Length;
        m_wheelPivots = new Transform[wc];
        m_wheelSpins = new Transform[wc];
        m_wheelRest = new Vector3[wc];
        for (int i = 0; i < wc; i++)
        {
            m_wheelPivots[i] = wheels.Find(CarPrefab.WheelNames[i]);
            m_wheelSpins[i] = m_wheelPivots[i].Find("Spin");
            m_wheelRest[i] = m_wheelPivots[i].localPosition;
        }

        // ZNetView/ZDO yoksa: sadece gövde, fizik yok
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            // A kinematic body is not simulated, and disabling the component stops Update,
            // FixedUpdate and OnGUI, leaving a static model.
            if (m_body) m_body.isKinematic = true;
            enabled = false;
            return;
        }

        // The engine loop reuses the prefab's AudioSource and starts silent; UpdateEngineSound
        // fades it in once there is a driver.
        m_engine = GetComponent<AudioSource>();
        m_engine.clip = CarAudio.Engine;
        m_engine.volume = 0f;
        // A second source plays horn and start one-shots with the engine's spatial settings, so
        // they can overlap the looping engine.
        m_oneShot = gameObject.AddComponent<AudioSource>();
        CopyAudio(m_engine, m_oneShot);
        m_oneShot.loop = false;

        // Ses oyun SFX bus'ından geçsin (tema müzik/sessizliğine uysun)
        AudioMixerGroup sfx = FindSfxMixer();
        if (sfx != null) { m_engine.outputAudioMixerGroup = sfx; m_oneShot.outputAudioMixerGroup = sfx; }

        // A low, slightly forward centre of mass makes the body harder to tip.
        m_body.centerOfMass = new Vector3(0f, 0.45f, 0.05f);
        m_body.excludeLayers = VehicleUtil.PassThroughLayers(true);
        CreateWheelColliders();
        // Collected after the wheel colliders exist so they are included in the list passed to
        // TrySmash.
        m_colliders = GetComponentsInChildren<Collider>(true);

        // CamPoint is given to AttachStart as the camera target and is moved each frame by
        // UpdateChaseCam.
        m_cam = new GameObject("CamPoint").transform;
        m_cam.SetParent(transform, false);

        // RPC handlers must be registered here before any client invokes them.
        m_nview.Register("renvora_car_horn", RPC_Horn);
        m_nview.Register("renvora_car_start", RPC_Start);
        m_nview.Register<long>("renvora_car_release", RPC_Release);
        // Seeds the position so the first non-owner velocity estimate is not measured from the
        // origin.
        m_lastPos = transform.position;
    }

    /// <summary>
    /// Copies only spatial and rolloff settings; clip, volume and loop are set by the caller. The
    /// copy reaches 1.5 times as far and has no doppler.
    /// </summary>
    private static void CopyAudio(AudioSource from, AudioSource to)
    {
        to.playOnAwake = false;
        to.spatialBlend = from.spatialBlend;
        to.rolloffMode = from.rolloffMode;
        to.minDistance = from.minDistance;
        to.maxDistance = from.maxDistance * 1.5f;
        to.dopplerLevel = 0f;
    }

    /// <summary>Oyunun SFX bus'ı — bilinen prefab'ların AudioSource'undan alınır, bulunamazsa ambient mixer.</summary>
    internal static AudioMixerGroup FindSfxMixer()
    {
        // Tries the three prefab names in order and returns the first AudioSource mixer group
        // found, then the ambient mixer; returns null when neither exists, and Awake then keeps
        // the default output.
        if (ZNetScene.instance == null) return null;
        foreach (string n in new[] { "sfx_build_hammer_wood", "sfx_chest_open", "sfx_door_open" })
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(n);
            AudioSource s = prefab ? prefab.GetComponentInChildren<AudioSource>(true) : null;
            if (s && s.outputAudioMixerGroup) return s.outputAudioMixerGroup;
        }
        return AudioMan.instance ? AudioMan.instance.m_ambientMixer : null;
    }

    /// <summary>
    /// Builds one WheelCollider per wheel on its own child object with the car's layer, 0.1 m above
    /// the visual rest position. Friction and spring settings are Unity structs, so each is copied
    /// out, edited and assigned back; editing the property directly would have no effect.
    /// </summary>
    private void CreateWheelColliders()
    {
        m_wheelColliders = new WheelCollider[m_wheelPivots.Length];
        for (int i = 0; i < m_wheelPivots.Length; i++)
        {
            var obj = new GameObject("WC_" + CarPrefab.WheelNames[i]) { layer = gameObject.layer };
            obj.transform.SetParent(transform, false);
            obj.transform.localPosition = m_wheelRest[i] + Vector3.up * 0.1f;
            var wc = obj.AddComponent<WheelCollider>();
            wc.mass = 25f;
            wc.radius = WheelRadius;
            wc.suspensionDistance = 0.22f;
            wc.forceAppPointDistance = 0.25f;
            wc.wheelDampingRate = 0.5f;
            var spring = wc.suspensionSpring;
            // 50000 spring and 5000 damper with the wheel resting at half of its 0.22 m travel.
            spring.spring = 50000f; spring.damper = 5000f; spring.targetPosition = 0.5f;
            wc.suspensionSpring = spring;
            var fwd = wc.forwardFriction;
            fwd.extremumSlip = 0.4f; fwd.extremumValue = 1f; fwd.asymptoteSlip = 0.8f; fwd.asymptoteValue = 0.6f; fwd.stiffness = 1.6f;
            wc.forwardFriction = fwd;
            var side = wc.sidewaysFriction;
            // Sideways stiffness 2 against forward 1.6 gives more lateral grip than longitudinal.
            side.extremumSlip = 0.25f; side.extremumValue = 1f; side.asymptoteSlip = 0.5f; side.asymptoteValue = 0.75f; side.stiffness = 2f;
            wc.sidewaysFriction = side;
            m_wheelColliders[i] = wc;
        }
    }

    private void OnDestroy()
    {
        // Clears the HUD pointer and releases the local player's doodad control if it still points
        // at this car.
        if (s_driving == this) s_driving = null;
        Player lp = Player.m_localPlayer;
        if (lp != null && lp.GetDoodadController() as UnityEngine.Object == this) lp.StopDoodadControl();
    }

    private long GetDriver()
    {
        // Returns 0 when the net view is not valid as well as when no driver is stored.
        return m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_driverKey, 0L) : 0L;
    }

    private bool IsLocalDriver()
    {
        // The local driver is whoever the game's doodad controller says, not the ZDO driver id.
        Player lp = Player.m_localPlayer;
        return lp != null && lp.GetDoodadController() as UnityEngine.Object == this;
    }

    private bool HaveValidDriver()
    {
        // A stored id counts only if that player is found and stands within 2.5 m of seat 0; an id
        // left by a player 3 m away or gone counts as no driver, so someone else can take over.
        long d = GetDriver();
        if (d == 0L) return false;
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p.GetPlayerID() == d)
                return Vector3.Distance(p.transform.position, m_seats[0].position) < 2.5f;
        }
        return false;
    }

    private bool SeatTaken(int i)
    {
        // Seat 0 is taken by a valid driver; any seat is also taken if any player is within 0.45 m
        // of it.
        if (i == 0 && HaveValidDriver()) return true;
        foreach (Player p in Player.GetAllPlayers())
        {
            if (Vector3.Distance(p.transform.position, m_seats[i].position) < 0.45f) return true;
        }
        return false;
    }

    /// <summary>
    /// Flipped when the car's up vector has y below 0.4, a tilt beyond roughly 66 degrees.
    /// </summary>
    private bool IsFlipped() => transform.up.y < 0.4f;

    // ---------------- Hoverable / Interactable ----------------
    public string GetHoverName()
    {
        return NameLocalized();
    }

    private static string NameLocalized()
    {
        return Localization.instance.Localize("$piece_renvora_car");
    }

    public string GetHoverText()
    {
        if (!m_nview || !m_nview.IsValid()) return "";
        string s = NameLocalized();
        // A flipped car offers only the righting action.
        if (IsFlipped())
            return s + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Arabayı çevir");
        s += Localization.instance.Localize(HaveValidDriver() ? "\n<color=#888888>Sürücü var</color>" : "\n[<color=yellow><b>$KEY_Use</b></color>] Sür");
        s += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Yolcu olarak bin");
        return s;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Held use is ignored; only the local player who is not already attached can interact.
        if (hold || !m_nview.IsValid()) return false;
        Player player = character as Player;
        if (player == null || player != Player.m_localPlayer || player.IsAttached()) return false;
        if (IsFlipped())
        {
            // Baştan aşağı yatmış: 1,2 m yukarı dikleştir
            m_nview.ClaimOwnership();
            transform.position += Vector3.up * 1.2f;
            transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            m_body.position = transform.position;
            m_body.rotation = transform.rotation;
            m_body.linearVelocity = Vector3.zero;
            m_body.angularVelocity = Vector3.zero;
            return true;
        }
        // Passengers take the first free seat from 1 upward, never seat 0; true is returned even
        // when every seat is full.
        if (alt)
        {
            // Yolcu olarak bin (boş koltuk varsa)
            for (int i = 1; i < m_seats.Length; i++)
            {
                if (!SeatTaken(i)) { Sit(player, i); return true; }
            }
            player.Message(MessageHud.MessageType.Center, "Boş koltuk yok");
            return true;
        }
        // Refuses only when a different valid driver exists; a stale id or this player's own id
        // lets them take the wheel.
        if (HaveValidDriver() && GetDriver() != player.GetPlayerID())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return true;
        }
        // Ownership is claimed before the driver id is written, then the player starts control,
        // sits in seat 0, and every client plays the start sound.
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(s_driverKey, player.GetPlayerID());
        player.StartDoodadControl(this);
        Sit(player, 0);
        m_nview.InvokeRPC(ZNetView.Everybody, "renvora_car_start");
        s_driving = this;
        return true;
    }

    private void Sit(Player player, int seat)
    {
        // İnerken oyuncu koltuğun bulunduğu tarafa (sol/sağ) bırakılır; kamera CamPoint'e bağlanır
        Vector3 px = new Vector3(m_seats[seat].localPosition.x < 0 ? -1.7f : 1.7f, 0.2f, 0f);
        player.AttachStart(m_seats[seat], gameObject, true, false, true, "attach_chair", px, m_cam);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public float GetHoverOffset() => 0f;

    // ---------------- IDoodadController ----------------
    public void OnUseStop(Player player)
    {
        // Zeroes input so FixedUpdate stops driving. The owner clears the driver id itself;
        // otherwise the owner is asked by RPC, and the throttle key is reset so the engine sound
        // drops on other clients.
        if (s_driving == this) s_driving = null;
        m_inThrottle = m_inSteer = 0f;
        if (m_nview && m_nview.IsValid())
        {
            if (m_nview.IsOwner()) m_nview.GetZDO().Set(s_driverKey, 0L);
            else m_nview.InvokeRPC("renvora_car_release", player.GetPlayerID());
            m_nview.GetZDO().Set(s_throttleKey, 0f);
        }
        player.AttachStop();
    }

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        // Forward axis becomes throttle and sideways axis steering, both clamped to -1..1; run
        // means boost and block means handbrake.
        m_inThrottle = Mathf.Clamp(moveDir.z, -1f, 1f);
        m_inSteer = Mathf.Clamp(moveDir.x, -1f, 1f);
        m_inBoost = run;
        m_inHandbrake = block;
        m_inputTime = Time.time;
    }

    public Component GetControlledComponent() => this;
    // Kontroller uzaklık kontrolü için sürücü koltuğunun konumu
    public Vector3 GetPosition() => m_seats == null ? transform.position : m_seats[0].position;
    /// <summary>
    /// Unity's overloaded this != null makes this false once the object is destroyed.
    /// </summary>
    public bool IsValid() => this != null && m_nview != null && m_nview.IsValid();

    private void RPC_Release(long sender, long playerId)
    {
        // The id check keeps a late release from clearing a driver who took the car meanwhile.
        if (m_nview.IsOwner() && GetDriver() == playerId)
            m_nview.GetZDO().Set(s_driverKey, 0L);
    }

    private void RPC_Horn(long sender)
    {
        if (m_oneShot) m_oneShot.PlayOneShot(CarAudio.Horn, Plugin.CarVolume.Value);
    }

    private void RPC_Start(long sender)
    {
        if (m_oneShot) m_oneShot.PlayOneShot(CarAudio.Start, Plugin.CarVolume.Value * 0.9f);
    }

    // ---------------- Owner fizik ----------------
    private void FixedUpdate()
    {
        if (!m_nview.IsValid()) return;
        bool iOwn = m_nview.IsOwner();
        bool localDriver = IsLocalDriver();

        // Sürücü client sahip değilse sahipliği hemen al
        if (localDriver && !iOwn) { m_nview.ClaimOwnership(); iOwn = true; }
        // The body is kinematic exactly when this client is not the owner, so only one client
        // simulates; it is written only when the state changes.
        if (m_body.isKinematic == iOwn) m_body.isKinematic = !iOwn;
        if (!iOwn) return;

        // Input counts only if it arrived within 0.3 s; stale input is treated as zero throttle
        // and steering.
        bool drive = localDriver && Time.time - m_inputTime < 0.3f;
        float throttle = drive ? m_inThrottle : 0f;
        float steer = drive ? m_inSteer : 0f;
        // Handbrake is on whenever there is no local driver, or when the driver holds block with
        // fresh input.
        bool handbrake = !localDriver || (drive && m_inHandbrake);

        // fwd is signed forward speed in m/s; cap converts the km/h setting, so 90 km/h gives 25
        // m/s.
        float fwd = Vector3.Dot(m_body.linearVelocity, transform.forward);
        float cap = (m_inBoost ? Plugin.CarBoostSpeed.Value : Plugin.CarMaxSpeed.Value) / 3.6f;
        float torque = 0f, brake = 0f;
        // Throttle beyond the 0.05 deadzone brakes at 4000 per unit if rolling backward faster
        // than 0.6 m/s, else drives until fwd reaches cap; reverse mirrors this with 70% torque
        // down to -8 m/s (28.8 km/h).
        if (throttle > 0.05f)
        {
            if (fwd < -0.6f) brake = 4000f * throttle;           // reverse'deyken gaza düşerse fren
            else if (fwd < cap) torque = Torque * throttle * (m_inBoost ? 1.4f : 1f);
        }
        else if (throttle < -0.05f)
        {
            if (fwd > 0.6f) brake = 4000f * -throttle;           // ileri giderken geri verilirse fren
            else if (fwd > -8f) torque = Torque * 0.7f * throttle; // geri vites ~30 km/h
        }
        else if (localDriver) brake = 150f;                       // gaz bırakılınca hafif motor freni

        // Hızla küçülen direksiyon
        float speedAbs = Mathf.Clamp01(Mathf.Abs(fwd) / 30f);
        // Steering shrinks with speed: full 32 degrees at rest, 21.6 at 15 m/s, and 11.2 at 30 m/s
        // or more.
        float steerTarget = steer * MaxSteer * Mathf.Lerp(1f, 0.35f, speedAbs);
        // Slews at 120 degrees per second, so full lock from centre takes about 0.27 s.
        m_steer = Mathf.MoveTowards(m_steer, steerTarget, 120f * Time.fixedDeltaTime);

        // All four wheels get motor torque. Rear wheels get at least 6000 brake under a driver's
        // handbrake, and without a local driver all wheels are held at 20000.
        for (int i = 0; i < m_wheelColliders.Length; i++)
        {
            WheelCollider wc = m_wheelColliders[i];
            bool front = i < 2;
            bool rear = !front;
            wc.steerAngle = front ? m_steer : 0f;
            wc.motorTorque = torque;
            float b = brake;
            if (handbrake && rear) b = Mathf.Max(b, localDriver ? 6000f : 20000f);
            if (localDriver == false) b = 20000f; // sürücüsüzken araç yerinde kalır (eğimde de)
            wc.brakeTorque = b;
        }

        // Downforce grows with the square of forward speed: 20 m/s pushes down with 1200 N.
        m_body.AddForce(-transform.up * fwd * fwd * 3f); // downforce
        AntiRoll(0, 1);
        AntiRoll(2, 3);

        // Stored after forces are applied so a later collision sees the motion from before impact.
        m_lastVel = m_body.linearVelocity;
        m_lastAngVel = m_body.angularVelocity;

        // Eşzamanlama limitli: 10 Hz, sadece değişiklikte
        if (localDriver && Time.time - m_lastSyncTime > 0.1f)
        {
            m_lastSyncTime = Time.time;
            ZDO zdo = m_nview.GetZDO();
            if (Mathf.Abs(zdo.GetFloat(s_steerKey, 0f) - m_steer) > 0.5f) zdo.Set(s_steerKey, m_steer);
            float thr = Mathf.Abs(throttle);
            if (Mathf.Abs(zdo.GetFloat(s_throttleKey, 0f) - thr) > 0.1f) zdo.Set(s_throttleKey, thr);
        }
    }

    private void OnCollisionEnter(Collision c)
    {
        // Only the owner handles impacts, so one collision is processed once.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        VehicleUtil.TrySmash(c, m_body, m_colliders, m_lastVel, m_lastAngVel, 2f);
    }

    /// <summary>
    /// Computes each wheel's suspension extension as a fraction of travel (1 when airborne) and
    /// pushes the more extended side down and the other up, resisting body roll. Example: 0.6 left
    /// and 0.4 right gives force 1800 N; a wheel off the ground receives no force.
    /// </summary>
    private void AntiRoll(int l, int r)
    {
        WheelCollider wl = m_wheelColliders[l], wr = m_wheelColliders[r];
        float travelL = 1f, travelR = 1f;
        bool gl = wl.GetGroundHit(out WheelHit hl);
        if (gl) travelL = (-wl.transform.InverseTransformPoint(hl.point).y - wl.radius) / wl.suspensionDistance;
        bool gr = wr.GetGroundHit(out WheelHit hr);
        if (gr) travelR = (-wr.transform.InverseTransformPoint(hr.point).y - wr.radius) / wr.suspensionDistance;
        float force = (travelL - travelR) * 9000f;
        if (gl) m_body.AddForceAtPosition(wl.transform.up * -force, wl.transform.position);
        if (gr) m_body.AddForceAtPosition(wr.transform.up * +force, wr.transform.position);
    }

    // ---------------- Görsel + ses (her client) ----------------
    private void Update()
    {
        // Runs on every client and only reads shared state, apart from the driver's horn and light
        // keys.
        if (!m_nview.IsValid()) return;
        bool local = IsLocalDriver();
        if (local) s_driving = this;
        else if (s_driving == this) s_driving = null;

        // Horn and lights need the local driver and a player that currently takes input; toggling
        // lights claims ownership first so the ZDO write belongs to this client.
        if (local && Player.m_localPlayer.TakeInput())
        {
            if (ZInput.GetKeyDown(Plugin.HornKey.Value))
                m_nview.InvokeRPC(ZNetView.Everybody, "renvora_car_horn");
            if (ZInput.GetKeyDown(Plugin.LightsKey.Value))
            {
                if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
                ZDO z = m_nview.GetZDO();
                z.Set(s_lightsKey, !z.GetBool(s_lightsKey, false));
            }
        }
        if (m_lights)
        {
            // Every client reads the light flag, so headlights match on all clients.
            bool on = m_nview.GetZDO().GetBool(s_lightsKey, false);
            if (m_lights.activeSelf != on) m_lights.SetActive(on);
        }

        // The floor on dt avoids a divide by zero; owners read the body's velocity, others derive
        // it from movement since the last frame.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        Vector3 vel = m_nview.IsOwner() ? m_body.linearVelocity : (transform.position - m_lastPos) / dt;
        m_lastPos = transform.position;
        // Exponential smoothing at rate 8: at 60 fps each frame moves about 12.5% toward the new
        // forward speed.
        m_speed = Mathf.Lerp(m_speed, Vector3.Dot(vel, transform.forward), 1f - Mathf.Exp(-8f * dt));

        // Bu arabaya bindiysek takip kamerası
        Player lp = Player.m_localPlayer;
        // The chase camera runs for any occupant, driver or passenger, attached to a point under
        // this car.
        if (lp != null && lp.IsAttached() && lp.GetAttachPoint() != null &&
            lp.GetAttachPoint().IsChildOf(transform))
            VehicleUtil.UpdateChaseCam(m_cam, transform, new Vector3(0f, 1.6f, 0f), Plugin.CarCamDistance.Value);

        UpdateWheelVisuals(dt);
        UpdateEngineSound(dt);
    }

    private void UpdateWheelVisuals(float dt)
    {
        // Speed over radius gives rad/s, turned into degrees: 10 m/s is about 1245 degrees per
        // second.
        m_spin += m_speed / WheelRadius * Mathf.Rad2Deg * dt;
        m_spin %= 360f;
        // The driver or owner uses its own m_steer; other clients use the synced ZDO angle.
        float steer = IsLocalDriver() || m_nview.IsOwner() ? m_steer : m_nview.GetZDO().GetFloat(s_steerKey, 0f);
        // Wheel height follows the colliders' suspension only while this client simulates;
        // otherwise the wheels stay at rest height.
        bool own = m_nview.IsOwner() && !m_body.isKinematic;
        for (int i = 0; i < m_wheelPivots.Length; i++)
        {
            Transform p = m_wheelPivots[i];
            Vector3 pos = m_wheelRest[i];
            if (own && m_wheelColliders != null)
            {
                m_wheelColliders[i].GetWorldPose(out Vector3 wp, out _);
                pos.y = transform.InverseTransformPoint(wp).y;
            }
            p.localPosition = pos;
            // Pivots yaw only for the front pair; the Spin child rolls around its x axis.
            p.localRotation = Quaternion.Euler(0f, i < 2 ? steer : 0f, 0f);
            m_wheelSpins[i].localRotation = Quaternion.Euler(m_spin, 0f, 0f);
        }
    }

    private void UpdateEngineSound(float dt)
    {
        if (!m_engine) return;
        // The engine is heard only while a valid driver is seated.
        bool driven = HaveValidDriver();
        float throttle = IsLocalDriver() ? Mathf.Abs(m_inThrottle) : m_nview.GetZDO().GetFloat(s_throttleKey, 0f);
        float kmh = Mathf.Abs(m_speed) * 3.6f;
        // Vites benzetimi: 7 kademe, her kademede pitch 2.6'ya kadar yükselir, sonra düşer (vites değişimi)
        float[] bp = { 0f, 22f, 45f, 70f, 100f, 135f, 175f, 230f };
        // Picks the gear band containing the speed, capped at seven: 60 km/h is band 3 (45 to 70),
        // t = 0.6, so pitch target = lerp(1.1, 2.6, 0.6) = 2.0 plus 0.25 times throttle. Band 1
        // starts from 0.8 instead of 1.1.
        int g = 1;
        while (g < bp.Length - 1 && kmh > bp[g]) g++;
        float t = Mathf.InverseLerp(bp[g - 1], bp[g], kmh);
        float target = Mathf.Lerp(g == 1 ? 0.8f : 1.1f, 2.6f, t) + throttle * 0.25f;
        // Pitch eases toward the target, or toward idle 0.8 when no driver is present.
        m_rpmSmooth = Mathf.Lerp(m_rpmSmooth, driven ? target : 0.8f, 1f - Mathf.Exp(-6f * dt));
        // Volume is 45% base, plus up to 40% from throttle and 15% from speed up to 120 km/h,
        // times CarVolume; it fades at 1.5 per second.
        float targetVolume = driven ? Plugin.CarVolume.Value * (0.45f + 0.4f * throttle + 0.15f * Mathf.Clamp01(kmh / 120f)) : 0f;
        m_engine.volume = Mathf.MoveTowards(m_engine.volume, targetVolume, dt * 1.5f);
        m_engine.pitch = Mathf.Clamp(m_rpmSmooth, 0.5f, 3f);
        // The source plays or stops around a 0.001 volume threshold.
        if (m_engine.volume > 0.001f && !m_engine.isPlaying) m_engine.Play();
        else if (m_engine.volume <= 0.001f && m_engine.isPlaying) m_engine.Stop();
    }

    private void OnGUI()
    {
        // Hız göstergesi ve kontrol ipuçları
        if (s_driving != this || !IsLocalDriver()) return;
        // Font size follows screen height so the readout scales with resolution.
        var st = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(Screen.height / 28f), alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        int kmh = Mathf.RoundToInt(Mathf.Abs(m_speed) * 3.6f);
        var rect = new Rect(Screen.width / 2f - 150f, Screen.height * 0.82f, 300f, Screen.height / 18f);
        st.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
        // A dark copy offset by 2 pixels is drawn first as a shadow behind the coloured text.
        GUI.Label(new Rect(rect.x + 2, rect.y + 2, rect.width, rect.height), kmh + " km/h", st);
        st.normal.textColor = new Color(1f, 0.85f, 0.45f);
        GUI.Label(rect, kmh + " km/h", st);
        var st2 = new GUIStyle(st) { fontSize = Mathf.RoundToInt(Screen.height / 70f), fontStyle = FontStyle.Normal };
        st2.normal.textColor = new Color(1f, 1f, 1f, 0.75f);
        GUI.Label(new Rect(rect.x - 100f, rect.yMax - 4f, rect.width + 200f, 30f),
            $"Shift: turbo   Sağ tık: el freni   {Plugin.HornKey.Value}: korna   {Plugin.LightsKey.Value}: far   Space: in", st2);
    }
}
