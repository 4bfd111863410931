/*
 * Covers the plane: boarding, its seats, piloting input, the first-person view inside the cabin,
 * the door and the parachute. Place builds the plane with the local player outside and steps once.
 * Board then presses E, which only moves the player to the entry point. Sitting in Seat(0) makes
 * the plane controller the player's doodad controller, while other seats just attach. Cabin
 * positions are written in layout units and turned into world points through At. Flight is staged
 * by lifting the plane and setting its velocity directly, then running EngineLoop, rather than
 * flying there.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using SonsuzSandik.Plane;
using SonsuzSandik.Vehicles;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

/// <summary>The 747 (job 6): boarding, seats, piloting, first person, the door and the parachute.</summary>
public class PlaneTests
{
    const float S = 0.9f; // Ucak.Boyut default
    /// <summary>
    /// Key under which the ZDO holds the pilot's player id; 0 means no pilot.
    /// </summary>
    static readonly int s_pilotKey = "renvora_747_pilot".GetStableHashCode();
    /// <summary>
    /// Hash of the status effect the parachute puts on the player.
    /// </summary>
    static readonly int s_slowFall = "SlowFall".GetStableHashCode();
    /// <summary>
    /// Set by Place; xUnit makes a new instance per test, so these never carry over.
    /// </summary>
    GameObject m_plane;
    PlaneController m_ctrl;
    Rigidbody m_body;
    Player m_player;

    public PlaneTests() => World.Reset();

    /// <summary>Places the plane on the ground at x, the local player beside it, and lets it settle.</summary>
    void Place(float x)
    {
        m_plane = World.Place("piece_renvora_747", new Vector3(x, World.Ground, 0f));
        m_ctrl = m_plane.GetComponent<PlaneController>();
        m_body = m_plane.GetComponent<Rigidbody>();
        // The player starts 40 m along +x, outside the cabin.
        m_player = World.NewPlayer(new Vector3(x + 40f, World.Ground, 0f));
        // One step lets the new plane settle before the test acts.
        EngineLoop.Step();
    }

    /// <summary>Places the plane and boards it with E.</summary>
    void Board(float x)
    {
        Place(x);
        // E on the plane itself boards without seating; see the entry-point check in the first
        // test.
        Assert.True(m_ctrl.Interact(m_player, false, false));
    }

    /// <summary>
    /// Children of Seats in order: 0 is the pilot seat, the rest are passenger seats.
    /// </summary>
    PlaneSeat Seat(int i) => m_plane.transform.Find("Seats").GetChild(i).GetComponent<PlaneSeat>();
    /// <summary>
    /// Layout points are unscaled, so they are multiplied by S first; the entry point (0, 5.35,
    /// 25.5) becomes (0, 4.815, 22.95) before the plane's rotation and position apply.
    /// </summary>
    Vector3 At(Vector3 local) => m_plane.transform.TransformPoint(local * S);
    bool Parachuting => m_player.GetSEMan().HaveStatusEffect(s_slowFall);

    /// <summary>
    /// Moves the plane, and the player unless told not to, straight up by h without physics, to
    /// stage flight.
    /// </summary>
    void Lift(float h, bool player = true)
    {
        m_plane.transform.position += Vector3.up * h;
        if (player) m_player.transform.position += Vector3.up * h;
    }

    /// <summary>
    /// Only one step runs; the release is seen on whatever step the caller runs next.
    /// </summary>
    void Tap(KeyCode key)
    {
        Input.Press(key);
        EngineLoop.Step();
        Input.Release(key);
    }

    /// <summary>
    /// Default tolerance is 5 cm.
    /// </summary>
    static void Near(Vector3 want, Vector3 got, float tol = 0.05f) =>
        Assert.True(Vector3.Distance(want, got) < tol, $"want {want}, got {got}");

    [Fact]
    public void Job_BoardPilotTakeOff_HudShowsAltitude()
    {
        Place(5000f);
        World.Place("piece_renvora_747", new Vector3(5600f, World.Ground, 0f)); // a second one, placed later
        Assert.Contains("Uçağa bin", m_ctrl.GetHoverText());
        m_ctrl.Interact(m_player, false, false);
        // Boarding puts the player at the entry point and tells them to go to the pilot seat.
        Near(At(PlaneLayout.EnterPoint), m_player.transform.position);
        Assert.Contains("Pilot koltuğuna gidip E'ye bas", MessageHud.s_shown);

        TextWriter stdout = Console.Out;
        var heard = new StringWriter();
        Console.SetOut(heard);
        // Sitting in the pilot seat spools the jet, logged with the plane's x.
        try { Assert.True(Seat(0).Interact(m_player, false, false)); }
        finally { Console.SetOut(stdout); }
        Assert.Contains("[sound] jet_spool at (5000.00,", heard.ToString());
        Assert.Same(m_ctrl, m_player.GetDoodadController());
        Input.Press(KeyCode.W);
        EngineLoop.Run(3f);
        // After three seconds of full throttle on the ground, looking up pitches the plane into a
        // two-second climb.
        m_player.m_lookDir = new Vector3(0f, 0.5f, 1f).normalized;
        EngineLoop.Run(2f);

        Assert.True(m_plane.transform.position.y > World.Ground + 5f);
        // Label 1 is the flight HUD: speed, altitude and throttle percent.
        Match m = Regex.Match(GUI.s_labels[1].text, @"(\d+) km/h    İrtifa (\d+) m    Gaz %100");
        Assert.True(m.Success, GUI.s_labels[1].text);
        Assert.True(int.Parse(m.Groups[1].Value) > 70 && int.Parse(m.Groups[2].Value) >= 5);
    }

    [Fact]
    public void Boarding_RefusedWhileMovingOrAirborne_FlippedIsTurnedUpright()
    {
        Place(5500f);
        Vector3 outside = m_player.transform.position;
        // Only the plane is raised 20 m, so E is refused while it is airborne.
        Lift(20f, player: false);
        EngineLoop.Step();
        m_ctrl.Interact(m_player, false, false);
        Lift(-20f, player: false); // back on the ground
        for (int i = 0; i < 25; i++)
        {
            // Velocity is forced every step for 25 steps so the ground brakes cannot stop it.
            m_body.linearVelocity = m_plane.transform.forward * 20f; // pushed along it
            EngineLoop.Step();
        }
        m_ctrl.Interact(m_player, false, false);
        // Both refusals give the same message and nothing else is shown.
        Assert.Equal(new[] { "Uçak hareket halinde", "Uçak hareket halinde" }, MessageHud.s_shown);
        Assert.Equal(outside, m_player.transform.position);

        // On its back: E lifts it 3 m and sets it upright.
        m_plane.transform.rotation = Quaternion.Euler(0f, 0f, 180f);
        EngineLoop.Step();
        Assert.Contains("Uçağı düzelt", m_ctrl.GetHoverText());
        float y = m_plane.transform.position.y;
        // A plane on its back is raised exactly 3 m and set upright.
        Assert.True(m_ctrl.Interact(m_player, false, false));
        Assert.Equal(y + 3f, m_plane.transform.position.y, 3);
        Assert.True(m_plane.transform.up.y > 0.999f);
    }

    [Theory]
    [InlineData(0f, 5.35f, 25.5f, true)]   // the entry point
    [InlineData(0.5f, 5.9f, 32.9f, true)]  // the cockpit
    [InlineData(3.1f, 5.35f, 20f, false)]  // past the side wall
    [InlineData(0f, 4.6f, 20f, false)]     // under the floor
    [InlineData(0f, 8.1f, 20f, false)]     // over the ceiling
    [InlineData(0f, 5.35f, -26.6f, false)] // behind the rear wall
    [InlineData(0f, 5.35f, 33.6f, false)]  // before the nose
    public void InsideCabin_BoundsTurnFirstPersonOn(float x, float y, float z, bool inside)
    {
        // The player is put straight at a layout point; one step updates the view.
        Place(6000f);
        m_player.transform.position = At(new Vector3(x, y, z));
        EngineLoop.Step();
        // The cases bracket each wall: x 3.1 is outside, y must lie above 4.6 and below 8.1, z
        // above -26.6 and below 33.6.
        Assert.Equal(inside, FirstPerson.Active);
    }

    [Fact]
    public void FirstPerson_EyeCameraAndShadowOnlyBodyInCabin_OffOutside()
    {
        Board(6500f);
        MeshRenderer body = m_player.m_visual.GetComponent<MeshRenderer>();
        EngineLoop.Step();
        Assert.True(FirstPerson.Active);
        // Inside the cabin the camera sits 0.12 m ahead of the eye along the look.
        Near(m_player.m_eye.position + m_player.m_lookDir * 0.12f, GameCamera.instance.transform.position);
        // The body still casts shadows but its mesh is not drawn.
        Assert.Equal(ShadowCastingMode.ShadowsOnly, body.shadowCastingMode);

        // z 40 in layout units lies past the nose at 33.6.
        m_player.transform.position = At(new Vector3(0f, 0f, 40f)); // walked out
        EngineLoop.Step();
        Assert.False(FirstPerson.Active);
        // Outside, the body renders normally and the camera moves back over 3 m.
        Assert.Equal(ShadowCastingMode.On, body.shadowCastingMode);
        Assert.True(Vector3.Distance(m_player.m_eye.position, GameCamera.instance.transform.position) > 3f);
    }

    [Fact]
    public void Seats_TakenRefused_PassengerSits_PilotTakesControl()
    {
        Board(7000f);
        Player other = World.NewPlayer(Vector3.zero, local: false);
        // A remote player takes seat 2 directly.
        other.AttachStart(Seat(2).transform, m_plane, true, false, true, "attach_chair", Vector3.zero);
        // Hover text depends on the seat: pilot seat, free passenger seat, or taken seat.
        Assert.Contains("Uçağı uçur", Seat(0).GetHoverText());
        Assert.Contains("Otur", Seat(4).GetHoverText());
        Assert.Contains("Dolu", Seat(2).GetHoverText());

        // A taken seat refuses with $msg_inuse.
        Seat(2).Interact(m_player, false, false);
        Assert.Contains("$msg_inuse", MessageHud.s_shown);
        Assert.False(m_player.IsAttached());

        Seat(4).Interact(m_player, false, false);
        // A passenger seat attaches without giving the plane's controls.
        Assert.Same(Seat(4).transform, m_player.GetAttachPoint());
        Assert.Null(m_player.GetDoodadController());
        Tap(KeyCode.Space);
        Assert.False(m_player.IsAttached());

        Seat(0).Interact(m_player, false, false);
        Assert.Same(m_ctrl, m_player.GetDoodadController());
        // Only the pilot seat writes the pilot key, after which it shows as taken.
        Assert.Equal(m_player.GetPlayerID(), m_plane.GetComponent<ZNetView>().GetZDO().GetLong(s_pilotKey));
        Assert.Contains("Dolu", Seat(0).GetHoverText());
    }

    [Fact]
    public void PilotSeat_LeavingAllowedOnGroundEvenRolling_RefusedInAirAndControlReturns()
    {
        Board(7500f);
        ZDO zdo = m_plane.GetComponent<ZNetView>().GetZDO();
        Seat(0).Interact(m_player, false, false);
        // Rolling at 10 m/s on the ground, the pilot may still stand up, and the pilot key clears.
        m_body.linearVelocity = m_plane.transform.forward * 10f; // rolling
        EngineLoop.Run(0.3f);
        Tap(KeyCode.Space);
        Assert.False(m_player.IsAttached());
        Assert.Null(m_player.GetDoodadController());
        Assert.Equal(0L, zdo.GetLong(s_pilotKey));

        Seat(0).Interact(m_player, false, false);
        // Lifting 60 m at 60 m/s puts the plane in the air.
        Lift(60f);
        m_body.linearVelocity = m_plane.transform.forward * 60f;
        EngineLoop.Run(0.3f);
        // In the air, standing is refused with a message and the player stays seated.
        Tap(KeyCode.Space);
        Assert.Contains("Havada pilot koltuğundan kalkamazsın, önce in!", MessageHud.s_shown);
        Assert.True(m_player.IsAttached());
        // Right after the refused tap the controls are off; the next step gives them back with the
        // pilot key still set.
        Assert.Null(m_player.GetDoodadController());
        EngineLoop.Step();
        Assert.Same(m_ctrl, m_player.GetDoodadController());
        Assert.Equal(m_player.GetPlayerID(), zdo.GetLong(s_pilotKey));
    }

    [Fact]
    public void MovingPlane_SeatsStandingPlayerOnFreeSeat_ElseHoldsThemStanding()
    {
        Board(8000f);
        // Remote players fill seats 1 to 3.
        for (int i = 1; i <= 3; i++)
            World.NewPlayer(Vector3.zero, local: false).AttachStart(Seat(i).transform, m_plane, true, false, true, "attach_chair", Vector3.zero);
        Lift(30f);
        // Once airborne, a step puts the standing player on seat 4, the first free one, and not in
        // first person.
        EngineLoop.Step();
        Assert.Same(Seat(4).transform, m_player.GetAttachPoint());
        Assert.False(FirstPerson.Active);

        Tap(KeyCode.Space); // stands up; then the last seat is taken too
        World.NewPlayer(Vector3.zero, local: false).AttachStart(Seat(4).transform, m_plane, true, false, true, "attach_chair", Vector3.zero);
        // With every seat taken, the player is held on StandAttach at floor height FloorY times S,
        // without a parachute.
        EngineLoop.Step();
        Transform stand = m_player.GetAttachPoint();
        Assert.Equal("StandAttach", stand.name);
        Assert.Equal(PlaneLayout.FloorY * S, stand.localPosition.y, 3);
        Assert.False(Parachuting);
    }

    [Fact]
    public void Door_OnGroundSetsDownOutside_InAirPilotRefused_PassengerParachutesUntilLanding()
    {
        Board(8500f);
        PlaneDoor door = m_plane.transform.Find("Door").GetComponent<PlaneDoor>();
        EngineLoop.Step();
        // On the ground the door sets the player down at the outside exit point, 0.3 m above
        // ground.
        Assert.True(door.Interact(m_player, false, false));
        Vector3 exit = At(PlaneLayout.ExitOutside);
        Near(new Vector3(exit.x, World.Ground + 0.3f, exit.z), m_player.transform.position);
        Assert.False(FirstPerson.Active);
        Assert.False(Parachuting);

        m_ctrl.Interact(m_player, false, false);
        Seat(0).Interact(m_player, false, false);
        Lift(15f);
        EngineLoop.Run(0.2f);
        // In the air the door refuses the pilot, who stays in the pilot seat.
        Assert.False(door.Interact(m_player, false, false));
        Assert.Same(Seat(0).transform, m_player.GetAttachPoint());

        Tap(KeyCode.Space); // the pilot stands (the plane barely moves); the next frame seats them in the cabin
        EngineLoop.Run(0.2f);
        Transform seat = m_player.GetAttachPoint();
        // The player is now on another seat of the same Seats parent.
        Assert.True(seat.parent == Seat(0).transform.parent && seat != Seat(0).transform);
        // A passenger using the door in the air is set down at layout (-6.5, 5.3, 26) and the
        // parachute opens.
        Assert.True(door.Interact(m_player, false, false));
        Assert.False(m_player.IsAttached());
        Near(At(new Vector3(-6.5f, 5.3f, 26f)), m_player.transform.position);
        Assert.Contains("Paraşüt açıldı!", MessageHud.s_shown);
        Assert.True(Parachuting);

        // Up to 500 steps until landing; while parachuting the max air altitude equals the current
        // height on every step.
        for (int i = 0; i < 500 && !m_player.IsOnGround(); i++)
        {
            EngineLoop.Step();
            Assert.Equal(m_player.transform.position.y, m_player.m_maxAirAltitude);
        }
        Assert.True(m_player.IsOnGround());
        // One step after landing the effect and the Parachute component are gone.
        EngineLoop.Step();
        Assert.False(Parachuting);
        Assert.Null(m_player.GetComponent<Parachute>());
    }

    [Fact]
    public void Piloting_BrakesThrottleSteeringLightsHudSoundAndBoost()
    {
        Board(9000f);
        Vector3 fwd = m_plane.transform.forward;
        // Without a pilot, one step brakes 10 m/s below 7.
        m_body.linearVelocity = fwd * 10f; // no pilot: braked
        EngineLoop.Step();
        Assert.True(m_body.linearVelocity.magnitude < 7f);

        Seat(0).Interact(m_player, false, false);
        AudioSource jet = m_plane.GetComponent<AudioSource>();
        m_body.linearVelocity = fwd * 10f;
        EngineLoop.Run(0.1f);
        // Piloted at idle, the plane keeps rolling above 9 m/s.
        Assert.True(m_body.linearVelocity.magnitude > 9f); // piloted, idle: rolls on
        Input.Press(KeyCode.S); // at zero throttle S brakes
        EngineLoop.Run(0.5f);
        Input.Release(KeyCode.S);
        Assert.True(m_body.linearVelocity.magnitude < 1f);
        Assert.Contains("Gaz %0", GUI.s_labels[1].text);
        // Idle jet volume is 0.8 times 0.35, that is 0.28.
        Assert.Equal(0.8f * 0.35f, jet.volume, 3);

        Input.Press(KeyCode.W);
        // The right mouse button brakes below 0.5 m/s even with W held.
        Input.Press(KeyCode.Mouse1); // right mouse brakes
        EngineLoop.Run(0.5f);
        Assert.True(m_body.linearVelocity.magnitude < 0.5f);
        Input.Release(KeyCode.Mouse1);
        // Looking 45 degrees right turns the nose wheel; after 1.5 s the nose points past 0.05 in
        // x.
        m_player.m_lookDir = new Vector3(1f, 0f, 1f).normalized; // nose wheel follows the look
        EngineLoop.Run(1.5f);
        Assert.Contains("Gaz %100", GUI.s_labels[1].text);
        Assert.True(m_plane.transform.forward.x > 0.05f);
        Assert.True(jet.volume > 0.6f && jet.pitch > 1.1f);
        // On the ground the HUD label is not full red.
        Assert.NotEqual(1f, GUI.s_labels[1].color.r);
        Vector3 heading = m_player.m_lookDir = m_plane.transform.forward; // A steers it left
        Input.Press(KeyCode.A);
        EngineLoop.Run(0.5f);
        Input.Release(KeyCode.A);
        // A turns the plane over 3 degrees left, a negative signed angle about up.
        Assert.True(Vector3.SignedAngle(heading, m_plane.transform.forward, Vector3.up) < -3f);

        Tap(KeyCode.L);
        Assert.True(m_plane.transform.Find("LandingLights").gameObject.activeSelf);

        Lift(50f); // airborne below take-off speed: red
        EngineLoop.Step();
        // Airborne below take-off speed, the label turns full red.
        Assert.Equal(1f, GUI.s_labels[1].color.r);

        m_player.m_lookDir = m_plane.transform.forward;
        // 320 km/h is about 88.9 m/s.
        float max = 320f / 3.6f;
        m_body.linearVelocity = m_plane.transform.forward * max;
        EngineLoop.Run(1f);
        // At that speed the plane holds between 3 m/s under and 1 m/s over.
        Assert.InRange(m_body.linearVelocity.magnitude, max - 3f, max + 1f);
        Assert.InRange(m_body.linearVelocity.y, -1f, 1f); // lift: one g past take-off speed
        Input.Press(KeyCode.LeftShift);
        EngineLoop.Run(1f);
        // Shift pushes past the cap by more than 2 m/s.
        Assert.True(m_body.linearVelocity.magnitude > max + 2f);

        heading = m_plane.transform.forward; // turns and banks to a look on the right
        m_player.m_lookDir = Quaternion.Euler(0f, 45f, 0f) * heading;
        EngineLoop.Run(0.6f);
        // A look 45 degrees right turns the plane over 5 degrees and dips the right wing, so
        // right.y goes below -0.1.
        Assert.True(Vector3.SignedAngle(heading, m_plane.transform.forward, Vector3.up) > 5f);
        Assert.True(m_plane.transform.right.y < -0.1f);
    }
}
