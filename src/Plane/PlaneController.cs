/*
 * Drives a networked, flyable large aircraft. Awake builds the wheel colliders and audio and
 * registers two RPCs. FixedUpdate runs the flight physics only on the ZDO owner, while Update
 * tracks speed, ground state, landing lights, camera and engine sound on every client. Taking the
 * pilot seat claims ownership, writes the pilot's player ID into the ZDO and starts doodad
 * control, which feeds input through ApplyControlls into fields that FixedUpdate reads; throttle
 * and light state also travel through the ZDO so other clients hear the engine and see the lights.
 * PlaneLayout holds unscaled local geometry, and every use multiplies it by the scale factor.
 */
using SonsuzSandik.Car;
using SonsuzSandik.Vehicles;
using UnityEngine;
using UnityEngine.Audio;

namespace SonsuzSandik.Plane;

// 747 uçağı: iniş takımı, iniş farları, kabin ve koltuklar. İniş takımıyla
// pistte sürülebilir; hız kalkış eşiğine yaklaştıkça kaldırma artar.
// Havada pilot koltuğundan kalkamazsın; in ya da paraşütle atla.

public class PlaneController : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    /// <summary>
    /// Stable hashes of fixed strings, so every client derives the same ZDO keys for the pilot's
    /// player ID, the shared throttle and the landing-light flag.
    /// </summary>
    private static readonly int s_pilotKey = "renvora_747_pilot".GetStableHashCode();
    private static readonly int s_throttleKey = "renvora_747_thr".GetStableHashCode();
    private static readonly int s_lightsKey = "renvora_747_lights".GetStableHashCode();

    private ZNetView m_nview;
    private Rigidbody m_body;
    /// <summary>
    /// Seat transforms in child order under "Seats"; index 0 is treated as the pilot seat
    /// everywhere in this class.
    /// </summary>
    private Transform[] m_seats;
    private Transform m_cam;
    private GameObject m_landingLights;
    private AudioSource m_engine;
    private AudioSource m_oneShot;
    /// <summary>
    /// Order is nose gear, left main, right main; FixedUpdate steers only index 0.
    /// </summary>
    private WheelCollider[] m_wheels;
    private Collider[] m_colliders;
    /// <summary>
    /// Uniform size factor clamped to 0.3..1.2; every PlaneLayout position, radius and distance is
    /// multiplied by it.
    /// </summary>
    private float m_scale;
    private float m_throttle;
    /// <summary>
    /// Latest input from ApplyControlls; FixedUpdate ignores it once m_inputTime is more than 0.3 s
    /// old.
    /// </summary>
    private float m_inThrottleKey;
    private float m_inSteer;
    private bool m_inBoost;
    private bool m_inBrake;
    private float m_inputTime;
    /// <summary>
    /// Velocities captured at the end of each FixedUpdate, so OnCollisionEnter can pass the values
    /// from before the impact changed the body.
    /// </summary>
    private Vector3 m_lastVel;
    private Vector3 m_lastAngVel;
    /// <summary>
    /// Previous position, used by non-owners to estimate velocity from movement.
    /// </summary>
    private Vector3 m_lastPos;
    /// <summary>
    /// Smoothed forward speed in m/s, negative when rolling backwards.
    /// </summary>
    private float m_speed;
    private bool m_localWasInside;
    private bool m_localWasAttachedHere;
    private Transform m_tempAttach;
    /// <summary>
    /// The plane the local player is piloting; OnGUI draws the HUD only for this instance.
    /// </summary>
    private static PlaneController s_piloting;
    /// <summary>
    /// Set when leaving the pilot seat is refused, so Update can restart doodad control on the next
    /// frame.
    /// </summary>
    private bool m_regrab;
    /// <summary>
    /// Starts true so boarding is allowed before the first physics step has checked the wheels.
    /// </summary>
    private bool m_grounded = true;

    private float S => m_scale;

    private void Awake()
    {
        // A config value of 2 becomes 1.2, and 0.1 becomes 0.3.
        m_scale = Mathf.Clamp(Plugin.PlaneScale.Value, 0.3f, 1.2f);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        Transform seatsRoot = transform.Find("Seats");
        m_seats = new Transform[seatsRoot.childCount];
        for (int i = 0; i < m_seats.Length; ++i)
            m_seats[i] = seatsRoot.GetChild(i);
        m_cam = transform.Find("CamPoint");
        m_landingLights = transform.Find("LandingLights")?.gameObject;

        // Without a ZDO the body is frozen and the component disabled, so Update, FixedUpdate and
        // OnGUI do not run on that instance.
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            if (m_body) m_body.isKinematic = true;
            enabled = false;
            return;
        }

        m_colliders = GetComponentsInChildren<Collider>(true);
        // The scaled centre of mass sits on the centreline, 4.5 units up and 2 forward in layout
        // space.
        m_body.centerOfMass = PlaneLayout.CenterOfMass * S;
        m_body.excludeLayers = VehicleUtil.PassThroughLayers(false);

        m_engine = GetComponent<AudioSource>();
        m_engine.clip = PlaneAudio.Jet;
        // Starts silent; UpdateSound fades volume in and starts or stops playback.
        m_engine.volume = 0f;
        // Separate 3D source for one-shots, with linear falloff from 15 to 250 units and no
        // doppler shift.
        m_oneShot = gameObject.AddComponent<AudioSource>();
        m_oneShot.spatialBlend = 1f;
        m_oneShot.rolloffMode = AudioRolloffMode.Linear;
        m_oneShot.minDistance = 15f;
        m_oneShot.maxDistance = 250f;
        m_oneShot.dopplerLevel = 0f;
        // Routing through the mixer happens only when one is found; otherwise both sources keep
        // their default output.
        AudioMixerGroup mixer = CarController.FindSfxMixer();
        if (mixer)
        {
            m_engine.outputAudioMixerGroup = mixer;
            m_oneShot.outputAudioMixerGroup = mixer;
        }

        CreateWheels();

        // The release RPC lets a non-owner pilot clear the pilot key on the owner; the start RPC
        // plays the spool sound on every client.
        m_nview.Register<long>("renvora_747_release", RPC_Release);
        m_nview.Register("renvora_747_start", delegate(long _)
        {
            if (m_oneShot)
                m_oneShot.PlayOneShot(PlaneAudio.Spool, Plugin.CarVolume.Value);
        });
        // Seeds the position so the first non-owner velocity estimate is not measured from the
        // origin.
        m_lastPos = transform.position;
    }

    private void CreateWheels()
    {
        Vector3[] positions = new Vector3[]
        {
            PlaneLayout.NoseGear,
            PlaneLayout.MainGearL,
            PlaneLayout.MainGearR,
        };
        m_wheels = new WheelCollider[positions.Length];
        for (int i = 0; i < positions.Length; ++i)
        {
            GameObject obj = new GameObject("Gear" + i)
            {
                layer = gameObject.layer,
            };
            obj.transform.SetParent(transform, false);
            // Each gear sits 0.25 above its layout point before scaling; at S = 1 the nose gear
            // ends at local y 0.85.
            obj.transform.localPosition = (positions[i] + Vector3.up * 0.25f) * S;

            WheelCollider wc = obj.AddComponent<WheelCollider>();
            wc.mass = 200f;
            wc.radius = PlaneLayout.WheelRadius * S;
            // Radius and suspension travel scale with S; the force application point does not.
            wc.suspensionDistance = 0.5f * S;
            wc.forceAppPointDistance = 0.3f;
            var spring = wc.suspensionSpring;
            // A stiff spring and damper carry the heavy body, and targetPosition 0.5 makes it rest
            // at mid-travel.
            spring.spring = 400000f;
            spring.damper = 40000f;
            spring.targetPosition = 0.5f;
            wc.suspensionSpring = spring;
            var fwd = wc.forwardFriction;
            // Sideways grip is stiffer than forward grip, so the gear resists skidding more than
            // rolling.
            fwd.stiffness = 1.2f;
            wc.forwardFriction = fwd;
            var side = wc.sidewaysFriction;
            side.stiffness = 1.6f;
            wc.sidewaysFriction = side;
            m_wheels[i] = wc;
        }
    }

    private void OnDestroy()
    {
        // Clears the static HUD reference, stops the local player's control, and leaves
        // first-person mode if the player was standing in the cabin.
        if (s_piloting == this)
            s_piloting = null;
        Player localPlayer = Player.m_localPlayer;
        if (localPlayer != null && localPlayer.GetDoodadController() as Object == this)
            localPlayer.StopDoodadControl();
        if (m_localWasInside)
            FirstPerson.Active = false;
    }

    // ---------- pilot / koltuk ----------

    private long GetPilot()
    {
        // Returns 0 when the view is invalid or no pilot is recorded; 0 means no pilot.
        if (!m_nview || !m_nview.IsValid())
            return 0;
        return m_nview.GetZDO().GetLong(s_pilotKey, 0L);
    }

    private bool IsLocalPilot()
    {
        Player localPlayer = Player.m_localPlayer;
        return localPlayer != null && localPlayer.GetDoodadController() as Object == this;
    }

    /// <summary>
    /// A recorded ID counts only if that player is present and within 3 units of seat 0, so a pilot
    /// who left or disconnected reads as no pilot.
    /// </summary>
    private bool HavePilot()
    {
        long id = GetPilot();
        if (id == 0L)
            return false;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player.GetPlayerID() == id)
                return Vector3.Distance(player.transform.position, m_seats[0].position) < 3f;
        }
        return false;
    }

    private bool SeatTaken(int i)
    {
        if (i == 0 && HavePilot())
            return true;
        foreach (Player player in Player.GetAllPlayers())
        {
            // The occupancy radius is 0.4·S + 0.2; at S = 1 any player within 0.6 units of the
            // seat blocks it.
            if (Vector3.Distance(player.transform.position, m_seats[i].position) < 0.4f * S + 0.2f)
                return true;
        }
        return false;
    }

    private bool IsInside(Player p)
    {
        // The player's position is taken into plane-local space, and InsideCabin then removes the
        // scale.
        return p != null && PlaneLayout.InsideCabin(transform.InverseTransformPoint(p.transform.position), S);
    }

    private bool IsAttachedHere(Player p)
    {
        if (p == null || !p.IsAttached())
            return false;
        Transform attachPoint = p.GetAttachPoint();
        // Any attach point under this transform counts, including seats and the temporary standing
        // point.
        return attachPoint != null && attachPoint.IsChildOf(transform);
    }

    private bool IsFlipped()
    {
        // Counts as flipped when the up axis leans more than about 66° from vertical.
        return transform.up.y < 0.4f;
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize("$piece_renvora_747");
    }

    public string GetHoverText()
    {
        if (!m_nview || !m_nview.IsValid())
            return "";
        Player localPlayer = Player.m_localPlayer;
        // Players in the cabin or seated get no prompt, because they use the seats and door
        // instead.
        if (IsInside(localPlayer) || IsAttachedHere(localPlayer))
            return "";
        string name = GetHoverName();
        if (IsFlipped())
            return name + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Uçağı düzelt");
        return name + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Uçağa bin");
    }

    public float GetHoverOffset()
    {
        return 25f * S;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Responds only to a tap by the local player standing outside the plane.
        if (hold || !m_nview.IsValid())
            return false;
        if (character is not Player player || player != Player.m_localPlayer || player.IsAttached() || IsInside(player))
            return false;

        if (IsFlipped())
        {
            // Devrilmiş uçağı kaldırıp düzelt.
            m_nview.ClaimOwnership();
            transform.position += Vector3.up * 3f;
            transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            m_body.position = transform.position;
            m_body.rotation = transform.rotation;
            m_body.linearVelocity = Vector3.zero;
            m_body.angularVelocity = Vector3.zero;
            return true;
        }

        // Boarding is refused above 6 m/s or in the air; returning true still consumes the
        // interaction.
        if (m_speed > 6f || !m_grounded)
        {
            player.Message(MessageHud.MessageType.Center, "Uçak hareket halinde");
            return true;
        }
        // Boarding places the player at the cabin entry point with the plane's velocity, and the
        // player then walks to a seat.
        VehicleUtil.Place(player, transform.TransformPoint(PlaneLayout.EnterPoint * S), transform.rotation, m_body.linearVelocity);
        player.Message(MessageHud.MessageType.TopLeft, "Pilot koltuğuna gidip E'ye bas");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string SeatHoverText(int i)
    {
        if (SeatTaken(i))
            return Localization.instance.Localize(i == 0 ? "Pilot koltuğu\n<color=#888888>Dolu</color>" : "Koltuk\n<color=#888888>Dolu</color>");
        return Localization.instance.Localize(i == 0 ? "Pilot koltuğu\n[<color=yellow><b>$KEY_Use</b></color>] Uçağı uçur" : "Koltuk\n[<color=yellow><b>$KEY_Use</b></color>] Otur");
    }

    public bool InteractSeat(Player p, int i)
    {
        if (p == null || p != Player.m_localPlayer || p.IsAttached())
            return false;

        // Seat 0 is also taken whenever HavePilot finds a present pilot.
        if (SeatTaken(i))
        {
            p.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return true;
        }
        if (i == 0)
        {
            // Ownership is claimed before the pilot ID is written. Throttle resets so a new pilot
            // starts at idle, and the start RPC plays the spool sound for everyone.
            m_nview.ClaimOwnership();
            m_nview.GetZDO().Set(s_pilotKey, p.GetPlayerID());
            m_throttle = 0f;
            p.StartDoodadControl(this);
            m_nview.InvokeRPC(ZNetView.Everybody, "renvora_747_start");
            s_piloting = this;
        }
        Sit(p, m_seats[i]);
        return true;
    }

    private void Sit(Player p, Transform seat)
    {
        // Seated players shift 0.8 toward the centreline (left for a seat with x > 0, right
        // otherwise) and 0.1 up, scaled. The shift is then rotated by the inverse of the seat's
        // local rotation.
        Vector3 offset = new Vector3(seat.localPosition.x > 0f ? -0.8f : 0.8f, 0.1f, 0f) * S;
        offset = Quaternion.Inverse(seat.localRotation) * offset;
        p.AttachStart(seat, gameObject, dolly: true, hideWeapons: false, isBed: true, "attach_chair", offset, m_cam);
    }

    /// <summary>
    /// IndexOf below 1 means the pilot seat (0) or a non-seat attach point (-1).
    /// </summary>
    public bool ExitThroughDoor(Player p)
    {
        // A passenger seated on this plane may use the door; the pilot and anyone else attached may not.
        if (p == null || p != Player.m_localPlayer || (p.IsAttached() && System.Array.IndexOf(m_seats, p.GetAttachPoint()) < 1))
            return false;
        p.AttachStop();

        Vector3 dest = transform.TransformPoint(PlaneLayout.ExitOutside * S);
        // If the entry point is less than 12·S above ground, the plane counts as landed. The
        // player then stands on the terrain 0.3 above ground beside the door, facing the plane's
        // left.
        if (VehicleUtil.HeightAboveGround(transform.TransformPoint(PlaneLayout.EnterPoint * S)) < 12f * S)
        {
            dest.y = ZoneSystem.instance.GetGroundHeight(dest) + 0.3f;
            VehicleUtil.Place(p, dest, Quaternion.LookRotation(-transform.right), Vector3.zero);
        }
        else
        {
            // Havadayken kapıdan çıkılırsa: paraşütle in.
            dest = transform.TransformPoint((PlaneLayout.ExitOutside + Vector3.up * PlaneLayout.FloorY) * S);
            VehicleUtil.Place(p, dest, Quaternion.LookRotation(-transform.right), Vector3.zero);
            Parachute.Deploy(p);
        }
        // Resets the cabin flag so UpdateLocalPlayer does not toggle first-person again on the
        // next frame.
        FirstPerson.Active = false;
        m_localWasInside = false;
        return true;
    }

    public void OnUseStop(Player player)
    {
        // Leaving is refused while airborne above 5 m/s. AttachStop is skipped so the player stays
        // seated, and m_regrab has Update restore control.
        if (!m_grounded && Mathf.Abs(m_speed) > 5f && player == Player.m_localPlayer)
        {
            player.Message(MessageHud.MessageType.Center, "Havada pilot koltuğundan kalkamazsın, önce in!");
            m_regrab = true;
            return;
        }
        if (s_piloting == this)
            s_piloting = null;
        if (m_nview && m_nview.IsValid())
        {
            // The owner clears the key directly; others ask the owner, who clears it only if the
            // ID still matches, so a late release cannot remove a newer pilot.
            if (m_nview.IsOwner())
                m_nview.GetZDO().Set(s_pilotKey, 0L);
            else
                m_nview.InvokeRPC("renvora_747_release", player.GetPlayerID());
        }
        player.AttachStop();
    }

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        // Forward/back becomes the throttle key, left/right becomes steering, run becomes boost
        // and block becomes brake.
        m_inThrottleKey = Mathf.Clamp(moveDir.z, -1f, 1f);
        m_inSteer = Mathf.Clamp(moveDir.x, -1f, 1f);
        m_inBoost = run;
        m_inBrake = block;
        m_inputTime = Time.time;
    }

    public Component GetControlledComponent()
    {
        return this;
    }

    public Vector3 GetPosition()
    {
        // Reports the pilot seat once the seats exist, otherwise the plane's origin.
        if (m_seats == null)
            return transform.position;
        return m_seats[0].position;
    }

    public bool IsValid()
    {
        return this != null && m_nview != null && m_nview.IsValid();
    }

    private void RPC_Release(long sender, long id)
    {
        // Ignored on non-owners and when the sender is no longer the recorded pilot.
        if (m_nview.IsOwner() && GetPilot() == id)
            m_nview.GetZDO().Set(s_pilotKey, 0L);
    }

    // ---------- fizik ----------

    private void FixedUpdate()
    {
        if (!m_nview.IsValid())
            return;

        bool owner = m_nview.IsOwner();
        bool localPilot = IsLocalPilot();
        // A local pilot always pulls ownership so the physics run where the input is.
        if (localPilot && !owner)
        {
            // Pilot fizik sahipliğini geri alır.
            m_nview.ClaimOwnership();
            owner = true;
        }
        // Non-owners keep the body kinematic and follow the synced transform; only the owner
        // simulates.
        if (m_body.isKinematic == owner)
            m_body.isKinematic = !owner;
        if (!owner)
            return;

        float dt = Time.fixedDeltaTime;
        // With no fresh input the key values drop to 0, so stale input does not keep steering.
        bool control = localPilot && Time.time - m_inputTime < 0.3f;
        float throttleKey = control ? m_inThrottleKey : 0f;
        float steerKey = control ? m_inSteer : 0f;

        // Gaz: W/S ile kademeli artır/azalt (0..1).
        if (localPilot)
            m_throttle = Mathf.Clamp01(m_throttle + throttleKey * 0.6f * dt);
        else
            m_throttle = Mathf.MoveTowards(m_throttle, 0f, dt * 0.5f);

        Vector3 v = m_body.linearVelocity;
        Vector3 fwd = transform.forward;
        float along = Vector3.Dot(v, fwd);

        // One grounded wheel is enough to switch to runway handling.
        m_grounded = false;
        foreach (WheelCollider wheel in m_wheels)
        {
            if (wheel.isGrounded)
                m_grounded = true;
        }

        // Config speeds are in km/h; 200 km/h becomes about 55.6 m/s. Boost scales top speed by
        // 1.35 and thrust by 1.4.
        float takeoff = Plugin.PlaneTakeoffSpeed.Value / 3.6f;
        float maxSpeed = (m_inBoost ? 1.35f : 1f) * Plugin.PlaneMaxSpeed.Value / 3.6f;
        float thrust = Plugin.PlaneThrust.Value * (m_inBoost ? 1.4f : 1f);

        // İtki + hava sürtünmesi.
        m_body.AddForce(fwd * m_throttle * thrust, ForceMode.Acceleration);
        // Drag grows with speed squared. The coefficient makes full unboosted thrust equal drag
        // exactly at maxSpeed: with maxSpeed 100, drag is thrust/10000, and at 100 m/s it equals
        // thrust.
        float drag = Plugin.PlaneThrust.Value / (maxSpeed * maxSpeed);
        m_body.AddForce(-v * v.magnitude * drag, ForceMode.Acceleration);

        // Kaldırma: hız karesiyle ve hız küçükken sıfır.
        float kSpeed = Mathf.Clamp01(along / takeoff);
        float lift = Physics.gravity.magnitude * kSpeed * kSpeed * Mathf.Clamp01(transform.up.y * 1.5f);
        m_body.AddForce(Vector3.up * lift, ForceMode.Acceleration);
        if (!m_grounded)
        {
            // Uçarken yan kayma sönümle.
            Vector3 lat = v - fwd * along;
            // Sideways velocity is damped in proportion to k, so the plane flies along its nose at
            // speed.
            m_body.AddForce(-lat * 2f * kSpeed, ForceMode.Acceleration);
        }

        Vector3 aim;
        Player localPlayer = Player.m_localPlayer;
        // The pilot's camera look direction is the aim; anyone else uses the current heading.
        if (localPilot && localPlayer != null && localPlayer.m_lookDir.sqrMagnitude > 0.01f)
            aim = localPlayer.m_lookDir.normalized;
        else
            aim = fwd;

        if (m_grounded)
        {
            // Pistte: ön tekerlek dönüşü (fare + A/D).
            Vector3 fwdFlat = Vector3.ProjectOnPlane(fwd, Vector3.up).normalized;
            // Heading error on the horizontal plane is clamped to ±45° and shrinks toward a
            // quarter as speed nears takeoff, then A/D adds ±30°. At half takeoff speed and a 60°
            // error: 45 × 0.625 = 28.1, plus D = 58.1°.
            Vector3 aimFlat = Vector3.ProjectOnPlane(aim, Vector3.up).normalized;
            float yaw = Mathf.Clamp(localPilot ? Vector3.SignedAngle(fwdFlat, aimFlat, Vector3.up) : 0f, -45f, 45f);
            yaw *= Mathf.Lerp(1f, 0.25f, Mathf.Clamp01(along / takeoff));
            yaw += steerKey * 30f;
            m_wheels[0].steerAngle = yaw; // ön (burun) teker

            // Fren: pilot yoksa tam; fren tuşunda ya da gaz kapalıyken S ile.
            bool unmanned = !localPilot;
            // Without a local pilot the gear gets a 1,000,000 parking brake. A pilot brakes at
            // 200,000 with the block key or by holding S with throttle under 0.02.
            bool brake = !localPilot || m_inBrake || (m_throttle < 0.02f && throttleKey < -0.1f);
            float bTorque = unmanned ? 1000000f : (brake ? 200000f : 0f);
            foreach (WheelCollider wheel in m_wheels)
            {
                wheel.brakeTorque = bTorque;
                // Motor torque is applied only while nearly stationary; otherwise propulsion comes
                // from the thrust force.
                wheel.motorTorque = (localPilot && m_throttle > 0.01f && Mathf.Abs(along) < 0.5f) ? 1f : 0f;
            }

            // Kalkış: hız yeterliyse ve bakış yukarıdaysa burnu yavaşça kaldır.
            float targetPitch = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg;
            float currentPitch = Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg;
            // Rotation needs over 70% of takeoff speed and a look more than 3° up. The nose-up
            // rate is 0.04 rad/s per degree short of min(target, 15°); target 10° at current 2°
            // gives 0.32 rad/s. The existing yaw rate is kept.
            if (localPilot && along > takeoff * 0.7f && targetPitch > 3f)
            {
                float rotate = Mathf.Clamp(Mathf.Min(targetPitch, 15f) - currentPitch, 0f, 15f);
                Vector3 rot = transform.right * (-rotate * 0.04f);
                m_body.angularVelocity = Vector3.Lerp(m_body.angularVelocity, rot + Vector3.up * Vector3.Dot(m_body.angularVelocity, Vector3.up), 4f * dt);
            }
        }
        else
        {
            // Havada.
            foreach (WheelCollider wheel in m_wheels)
            {
                // In the air the wheels spin freely and straighten.
                wheel.brakeTorque = 0f;
                wheel.steerAngle = 0f;
            }
            // Air steering needs a local pilot and at least 30% of takeoff speed; otherwise the
            // plane keeps its current rotation.
            if (localPilot && kSpeed > 0.3f)
            {
                // Uçuş vektörü = bakış yönü; hız düşükse aşağı doğru kırılır.
                Vector3 flightDir = aim;
                // Below 80% of takeoff speed the path bends toward the ground. At 40% of takeoff
                // speed the slerp factor is (1 − 0.5) × 0.6 = 0.3.
                if (along < takeoff * 0.8f)
                    flightDir = Vector3.Slerp(flightDir, Vector3.down, (1f - along / (takeoff * 0.8f)) * 0.6f);
                Vector3 fwdFlat = Vector3.ProjectOnPlane(fwd, Vector3.up).normalized;
                Vector3 flightFlat = Vector3.ProjectOnPlane(flightDir, Vector3.up).normalized;
                // Roll about the nose (Euler z) from the heading error and A/D banks the plane into
                // a turn. It is capped at ±70°.
                float roll = Mathf.Clamp(-Vector3.SignedAngle(fwdFlat, flightFlat, Vector3.up) * 1.3f - steerKey * 50f, -70f, 70f);
                // Multiplying by the inverse of the current rotation gives the world-space
                // rotation still needed to reach the target attitude.
                Quaternion target = Quaternion.LookRotation(flightDir, Vector3.up)
                                    * Quaternion.Euler(0f, 0f, roll)
                                    * Quaternion.Inverse(m_body.rotation);
                target.ToAngleAxis(out float angle, out Vector3 axis);
                // ToAngleAxis returns 0..360°, so larger angles are turned negative to rotate the
                // short way.
                if (angle > 180f) angle -= 360f;
                // The error becomes an angular velocity 1.8 times the remaining angle in radians,
                // capped at 1.1 rad/s and blended in at 3·dt. The NaN check skips frames where the
                // axis cannot be computed.
                Vector3 targetAng = axis.normalized * angle * Mathf.Deg2Rad * 1.8f;
                targetAng = Vector3.ClampMagnitude(targetAng, 1.1f);
                if (!float.IsNaN(targetAng.x))
                    m_body.angularVelocity = Vector3.Lerp(m_body.angularVelocity, targetAng, 3f * dt);
            }
        }

        m_lastVel = m_body.linearVelocity;
        m_lastAngVel = m_body.angularVelocity;

        // Gazı ZDO'ya yaz — diğer oyuncular motor sesini buna göre duyar.
        if (localPilot && Time.frameCount % 6 == 0)
        {
            var zdo = m_nview.GetZDO();
            if (Mathf.Abs(zdo.GetFloat(s_throttleKey, 0f) - m_throttle) > 0.03f)
                zdo.Set(s_throttleKey, m_throttle);
        }
    }

    private void OnCollisionEnter(Collision c)
    {
        // Only the owner applies crash damage, using the velocities stored in the previous
        // FixedUpdate.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        // Hız-temelli çarpma hasarı.
        VehicleUtil.TrySmash(c, m_body, m_colliders, m_lastVel, m_lastAngVel, 3f);
    }

    // ---------- durum / binme ----------

    private void Update()
    {
        if (!m_nview.IsValid())
            return;

        // The floor on dt keeps the position-based velocity from dividing by zero.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        Vector3 vel = m_nview.IsOwner() ? m_body.linearVelocity : (transform.position - m_lastPos) / dt;
        m_lastPos = transform.position;
        // Exponential smoothing with rate 6: at 60 fps each frame moves about 9.5% of the way
        // toward the new forward speed.
        m_speed = Mathf.Lerp(m_speed, Vector3.Dot(vel, transform.forward), 1f - Mathf.Exp(-6f * dt));
        if (!m_nview.IsOwner())
            m_grounded = VehicleUtil.HeightAboveGround(transform.position) < 1.5f * S + 0.5f;

        if (m_regrab)
        {
            // Havada koltuktan kalkma reddedildi: pilot kontrolünü geri ver.
            m_regrab = false;
            Player p = Player.m_localPlayer;
            // Control returns only if the player still sits in seat 0 and has no controller.
            if (p != null && p.GetAttachPoint() == m_seats[0] && p.GetDoodadController() == null)
                p.StartDoodadControl(this);
        }

        UpdateLocalPlayer();

        bool piloting = IsLocalPilot();
        if (piloting)
            s_piloting = this;
        else if (s_piloting == this)
            s_piloting = null;

        // The light key flips a ZDO flag, and every client applies that flag to the light object
        // below.
        if (piloting && Player.m_localPlayer.TakeInput() && ZInput.GetKeyDown(Plugin.LightsKey.Value, false))
        {
            var zdo = m_nview.GetZDO();
            zdo.Set(s_lightsKey, !zdo.GetBool(s_lightsKey, false));
        }
        if (m_landingLights)
        {
            bool lightsOn = m_nview.GetZDO().GetBool(s_lightsKey, false);
            if (m_landingLights.activeSelf != lightsOn)
                m_landingLights.SetActive(lightsOn);
        }

        if (IsAttachedHere(Player.m_localPlayer))
            VehicleUtil.UpdateChaseCam(m_cam, transform, PlaneLayout.CamPivot * S, Plugin.PlaneCamDistance.Value * S);

        UpdateSound(dt);
    }

    private void UpdateLocalPlayer()
    {
        Player p = Player.m_localPlayer;
        if (p == null)
            return;

        bool attached = IsAttachedHere(p);
        bool inside = !attached && IsInside(p);
        // First-person view is on only while standing unattached inside the cabin.
        if (inside != m_localWasInside)
        {
            FirstPerson.Active = inside;
            m_localWasInside = inside;
        }

        // Uçak hareket halindeyken kabinde ayakta duranı boş koltuğa ya da yere bağla.
        if (inside && !p.IsDead())
        {
            // While moving over 6 m/s or airborne, a standing passenger takes the first free seat
            // from index 1 on; the pilot seat is never auto-filled. If none is free, the passenger
            // is pinned at their current spot at floor height.
            if (m_speed > 6f || !m_grounded)
            {
                int seat = -1;
                for (int i = 1; i < m_seats.Length; ++i)
                {
                    if (!SeatTaken(i))
                    {
                        seat = i;
                        break;
                    }
                }
                if (seat > 0)
                {
                    Sit(p, m_seats[seat]);
                }
                else
                {
                    if (m_tempAttach == null)
                    {
                        m_tempAttach = new GameObject("StandAttach").transform;
                        m_tempAttach.SetParent(transform, false);
                    }
                    Vector3 lp = transform.InverseTransformPoint(p.transform.position);
                    lp.y = PlaneLayout.FloorY * S;
                    m_tempAttach.localPosition = lp;
                    m_tempAttach.localRotation = Quaternion.identity;
                    p.AttachStart(m_tempAttach, gameObject, dolly: true, hideWeapons: false, isBed: true, "attach_chair", Vector3.zero, m_cam);
                }
                FirstPerson.Active = false;
                m_localWasInside = false;
                attached = true; // artık yolcu/pilot sayılır — havadayken düşmeyi engelle.
            }
        }

        // The parachute opens when the player was attached last frame, no longer is, is outside
        // the cabin and is more than 4 units above ground.
        if (m_localWasAttachedHere && !attached && !IsInside(p) && VehicleUtil.HeightAboveGround(p.transform.position) > 4f)
        {
            Parachute.Deploy(p);
        }
        m_localWasAttachedHere = attached;
    }

    private void UpdateSound(float dt)
    {
        if (!m_engine)
            return;
        bool havePilot = HavePilot();
        // The local pilot uses the live throttle; other clients use the value published to the
        // ZDO.
        float thr = IsLocalPilot() ? m_throttle : m_nview.GetZDO().GetFloat(s_throttleKey, 0f);
        // With a pilot present, volume runs from 35% at idle to 100% at full throttle, times the
        // car volume setting. It fades at 0.6 per second.
        float volume = havePilot ? Plugin.CarVolume.Value * (0.35f + 0.65f * thr) : 0f;
        m_engine.volume = Mathf.MoveTowards(m_engine.volume, volume, dt * 0.6f);
        // Pitch is 0.7 + 0.7·throttle + up to 0.2 from speed, full at 80 m/s: throttle 0.5 at 40
        // m/s gives 1.15. With no pilot it settles at 0.5.
        m_engine.pitch = Mathf.MoveTowards(m_engine.pitch, havePilot ? 0.7f + thr * 0.7f + Mathf.Clamp01(Mathf.Abs(m_speed) / 80f) * 0.2f : 0.5f, dt * 0.4f);
        if (m_engine.volume > 0.001f && !m_engine.isPlaying)
            m_engine.Play();
        else if (m_engine.volume <= 0.001f && m_engine.isPlaying)
            m_engine.Stop();
    }

    // ---------- HUD ----------

    private void OnGUI()
    {
        // Draws only for the plane the local player is piloting.
        if (s_piloting != this || !IsLocalPilot())
            return;
        int kmh = Mathf.RoundToInt(Mathf.Abs(m_speed) * 3.6f);
        int alt = Mathf.RoundToInt(VehicleUtil.HeightAboveGround(transform.position));
        int pct = Mathf.RoundToInt(m_throttle * 100f);
        GUIStyle style = new GUIStyle(GUI.skin.label)
        {
            fontSize = Mathf.RoundToInt(Screen.height / 32f),
            alignment = TextAnchor.MiddleCenter,
            fontStyle = FontStyle.Bold,
        };
        // The text is drawn twice, first as a translucent black shadow offset 2 pixels. The second
        // pass turns red when airborne below takeoff speed, compared in km/h.
        Rect rect = new Rect(Screen.width / 2f - 300f, Screen.height * 0.8f, 600f, Screen.height / 16f);
        string text = $"{kmh} km/h    İrtifa {alt} m    Gaz %{pct}";
        style.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
        GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), text, style);
        style.normal.textColor = (m_speed * 3.6f < Plugin.PlaneTakeoffSpeed.Value && !m_grounded)
            ? new Color(1f, 0.3f, 0.3f) : new Color(0.6f, 0.95f, 1f);
        GUI.Label(rect, text, style);
        GUIStyle help = new GUIStyle(style)
        {
            fontSize = Mathf.RoundToInt(Screen.height / 70f),
            fontStyle = FontStyle.Normal,
        };
        help.normal.textColor = new Color(1f, 1f, 1f, 0.8f);
        GUI.Label(new Rect(rect.x - 150f, rect.yMax - 4f, rect.width + 300f, 30f),
            $"Fare: yön   W/S: gaz   A/D: yatış   Shift: tam güç   Sağ tık: fren   {Plugin.LightsKey.Value}: far   Space: kalk", help);
    }
}

/// <summary>
/// Unscaled plane-local geometry with +z toward the nose; the cabin runs from z −26.5 to 33.
/// </summary>
internal static class PlaneLayout
{
    public const float FloorY = 5.3f;
    public const float CeilY = 7.7f;
    public const float WallX = 2.85f;
    public const float CabinFront = 33f;
    public const float CabinRear = -26.5f;
    public const float SeatY = 5.9f;
    public const float WheelRadius = 0.6f;

    // Kokpitte ya da kabinde mi.
    public static bool InsideCabin(Vector3 localScaled, float s)
    {
        // Removes the scale, then tests a box padded 0.2 beyond the walls, 0.6 below the floor,
        // 0.3 above the ceiling and 0.5 past the front. At s = 0.5, local (1, 3, 0) becomes (2, 6,
        // 0), which is inside.
        Vector3 c = localScaled / s;
        return c.x > -WallX - 0.2f && c.x < WallX + 0.2f
               && c.y > FloorY - 0.6f && c.y < CeilY + 0.3f
               && c.z > CabinRear && c.z < CabinFront + 0.5f;
    }
    public static readonly Vector3[] Seats = new Vector3[]
    {
        new Vector3(0.490f, SeatY, 31.07f), // captain
        new Vector3(-0.750f, SeatY, 31.10f), // first officer
        new Vector3(0.890f, SeatY, 29.50f),
        new Vector3(-1.250f, SeatY, 29.19f),
        new Vector3(-0.390f, SeatY, 27.23f),
    };
    public static readonly Vector3 Door = new Vector3(-2.80f, 6.400f, 26.00f);
    public static readonly Vector3 EnterPoint = new Vector3(0f, 5.350f, 25.50f);
    /// <summary>
    /// y is 0 because ExitThroughDoor either replaces the height with the ground height or adds
    /// FloorY.
    /// </summary>
    public static readonly Vector3 ExitOutside = new Vector3(-6.5f, 0f, 26f);
    /// <summary>
    /// Gear heights equal WheelRadius, and CreateWheels adds 0.25 more before scaling.
    /// </summary>
    public static readonly Vector3 NoseGear = new Vector3(0f, 0.6f, 24.70f);
    public static readonly Vector3 MainGearL = new Vector3(-4.2f, 0.6f, -1.2f);
    public static readonly Vector3 MainGearR = new Vector3(4.2f, 0.6f, -1.2f);
    public static readonly Vector3 CenterOfMass = new Vector3(0f, 4.5f, 2.0f);
    public static readonly Vector3 CamPivot = new Vector3(0f, 8f, 0f);
}
