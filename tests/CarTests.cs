/*
 * Drives the car controller through the simulated world with one check after another. Each test
 * places one or more car prefabs at its own x position and seats players through Interact. It then
 * holds simulated keys while EngineLoop advances time, and checks the car's motion, wheel torques,
 * HUD labels, and the sound lines written to stdout. It also checks the ZDO fields that carry the
 * driver and the lights state between peers. The helpers look up the controller, the ZDO, a named
 * wheel collider and the forward speed, so each test reads as key presses and expectations. A
 * pressed key stays down across steps until Input.Release is called.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SonsuzSandik.Car;
using UnityEngine;
using Xunit;

/// <summary>Job 5: the car, placed from its prefab and driven with the player's keys.</summary>
public class CarTests
{
    /// <summary>
    /// Key under which the ZDO holds the driver's player id; the tests expect 0 whenever nobody
    /// drives.
    /// </summary>
    static readonly int s_driverKey = "renvora_car_driver".GetStableHashCode();
    /// <summary>
    /// Key under which the ZDO holds the headlights flag that every peer follows.
    /// </summary>
    static readonly int s_lightsKey = "renvora_car_lights".GetStableHashCode();

    /// <summary>
    /// xUnit builds a new instance for each test, so World.Reset runs before every test.
    /// </summary>
    public CarTests() => World.Reset();

    /// <summary>
    /// Each car stands on the ground at z 0; the tests give every car a different x, hundreds of
    /// metres apart, so no two cars touch.
    /// </summary>
    static GameObject Car(float x) => World.Place("piece_renvora_car", new Vector3(x, World.Ground, 0f));
    static CarController Ctl(GameObject car) => car.GetComponent<CarController>();
    static ZDO Zdo(GameObject car) => car.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Wheel colliders are children named "WC_" plus FL, FR, RL or RR; rear wheels are the R ones.
    /// </summary>
    static WheelCollider Wheel(GameObject car, string n) => car.transform.Find("WC_" + n).GetComponent<WheelCollider>();
    /// <summary>
    /// Signed speed in m/s along the car's nose, negative when reversing; times 3.6 it is km/h, so
    /// 33.3 m/s reads as 120.
    /// </summary>
    static float Fwd(GameObject car) => Vector3.Dot(car.GetComponent<Rigidbody>().linearVelocity, car.transform.forward);

    // A car at x with the local player in the driver's seat.
    static (GameObject, Player) Driven(float x)
    {
        GameObject car = Car(x);
        // The player stands 2 m towards lower x from the car, within reach for Interact.
        Player p = World.NewPlayer(new Vector3(x - 2f, World.Ground, 0f));
        // A plain Interact (alt false) takes the driver's seat; the assertion stops the test if
        // the car refuses.
        Assert.True(Ctl(car).Interact(p, false, false));
        return (car, p);
    }

    /// <summary>
    /// The first step lets the controller see the key held, and the second runs after the release
    /// so the key does not stay active into the caller's next step.
    /// </summary>
    static void Tap(KeyCode k) { Input.Press(k); EngineLoop.Step(); Input.Release(k); EngineLoop.Step(); }

    // The speed the HUD shows this frame.
    static int Kmh() => GUI.s_labels.Select(l => Regex.Match(l.text, @"^(\d+) km/h$")).Where(m => m.Success)
        .Select(m => int.Parse(m.Groups[1].Value)).First();

    /// <summary>
    /// Returns everything written to stdout while the action runs, which is where sound playback is
    /// logged; the old writer comes back in finally even when the action's assertion throws.
    /// </summary>
    static string Console(System.Action a)
    {
        TextWriter old = System.Console.Out;
        var w = new StringWriter();
        System.Console.SetOut(w);
        try { a(); } finally { System.Console.SetOut(old); }
        return w.ToString();
    }

    [Fact]
    public void Drive_HoldW_SpeedAndHudRise_SpaceReleasesOnSeatSide()
    {
        GameObject car = Car(3000f);
        Car(3600f); // a second car, placed later: the one in use still answers its own RPCs
        Player p = World.NewPlayer(new Vector3(2998f, World.Ground, 0f));
        // Before anyone sits, the hover text carries the hover name, the drive prompt and the
        // passenger prompt.
        string hover = Ctl(car).GetHoverText();
        Assert.Contains(Ctl(car).GetHoverName(), hover);
        Assert.Contains("] Sür", hover);
        Assert.Contains("Yolcu olarak bin", hover);

        // Interact runs inside Console so the engine start sound, logged with the car's x to two
        // decimals, can be checked.
        string said = Console(() => Assert.True(Ctl(car).Interact(p, false, false)));
        Assert.Contains("[sound] car_start at (3000.00,", said);
        Assert.Equal(p.GetPlayerID(), Zdo(car).GetLong(s_driverKey));
        // The driver always gets Seat0; passengers use Seat1 upwards.
        Assert.Equal("Seat0", p.GetAttachPoint().name);
        // The tires face outward: each normal points away from the tread's centre circle (0.4 m).
        Mesh tire = car.GetComponentsInChildren<MeshFilter>().First(f => f.sharedMesh.name == "car_tire").sharedMesh;
        // For a vertex at (0, 0.45, 0) the circle point is (0, 0.4, 0) and the offset is (0, 0.05,
        // 0), so that vertex's normal needs a positive y.
        Assert.All(Enumerable.Range(0, tire.vertices.Length), i => Assert.True(Vector3.Dot(tire.normals[i],
            tire.vertices[i] - new Vector3(0f, tire.vertices[i].y, tire.vertices[i].z).normalized * 0.4f) > 0f, $"vertex {i}"));

        Input.Press(KeyCode.W);
        EngineLoop.Run(1f);
        float v1 = Fwd(car);
        // One second of W from rest must exceed 3 m/s forward.
        Assert.True(v1 > 3f, $"speed {v1}");
        int kmh = Kmh();
        Assert.True(kmh > 0);
        // While driving, a HUD label lists the horn (H) and lights (L) keys.
        Assert.Contains(GUI.s_labels, l => l.text.Contains("H: korna") && l.text.Contains("L: far"));
        AudioSource engine = car.GetComponent<AudioSource>();
        // Pitch is saved so the next check can see it follow the rising speed.
        float pitch = engine.pitch;
        Assert.True(engine.isPlaying && engine.volume > 0f);
        // The chase camera sits behind the car, above the ground.
        Vector3 cam = GameCamera.instance.transform.position;
        // The car faces +z as placed, so behind means at least 4 m lower z, and the camera stays
        // at least 1.2 m above ground.
        Assert.True(cam.z < car.transform.position.z - 4f && cam.y >= World.Ground + 1.2f, $"cam {cam}");

        EngineLoop.Run(1f);
        // Another second of throttle must raise the speed, the HUD number and change the engine
        // pitch together.
        Assert.True(Fwd(car) > v1 && Kmh() > kmh && engine.pitch != pitch);
        Assert.Contains("[sound] car_horn at (3000.00,", Console(() => Tap(KeyCode.H)));

        Input.Release(KeyCode.W);
        // W goes up first so no throttle is held when Space releases the driver.
        Tap(KeyCode.Space);
        Assert.False(p.IsAttached());
        Assert.Equal(0L, Zdo(car).GetLong(s_driverKey));
        // The driver is set down more than 1 m towards lower x, the seat's side.
        Assert.True(p.transform.position.x < car.transform.position.x - 1f);
        // With nobody driving, no km/h label is drawn.
        Assert.DoesNotContain(GUI.s_labels, l => l.text.Contains("km/h"));
        EngineLoop.Run(1f);
        // The engine sound has stopped within a second of leaving.
        Assert.False(engine.isPlaying);
    }

    [Fact]
    public void Throttle_CapsAtMaxSpeed_ShiftBoosts_SteeringShrinksWithSpeed()
    {
        var (car, _) = Driven(3100f);
        Input.Press(KeyCode.D);
        EngineLoop.Run(0.5f);
        float lockStill = Wheel(car, "FL").steerAngle;
        // At standstill full right lock exceeds 25 degrees, and the rear wheels never steer.
        Assert.True(lockStill > 25f, $"steer {lockStill}");
        Assert.Equal(0f, Wheel(car, "RL").steerAngle);
        Input.Release(KeyCode.D);

        Input.Press(KeyCode.W);
        EngineLoop.Run(0.5f);
        float slow = Fwd(car);
        EngineLoop.Run(6f);
        // After 6.5 s of W the speed settles between 115 and 125 km/h, so throttle alone is
        // capped.
        Assert.InRange(Fwd(car) * 3.6f, 115f, 125f);
        Input.Press(KeyCode.D);
        EngineLoop.Run(0.5f);
        // The same D at that speed steers at least 5 degrees less than the standstill lock, but
        // still over 1 degree.
        Assert.InRange(Wheel(car, "FR").steerAngle, 1f, lockStill - 5f);
        Input.Release(KeyCode.D);

        Input.Press(KeyCode.LeftShift);
        EngineLoop.Run(8f);
        // Holding Shift lifts the cap to between 160 and 175 km/h.
        Assert.InRange(Fwd(car) * 3.6f, 160f, 175f);
    }

    [Fact]
    public void AltE_SeatsPassengersOnFreeSeats_FullCarRefuses()
    {
        GameObject car = Car(3200f);
        for (int i = 1; i <= 4; i++)
        {
            Player q = World.NewPlayer(new Vector3(3197f, World.Ground, 0f));
            // The alternate Interact (third argument true) seats passengers on Seat1 to Seat4 in
            // order and leaves the driver's seat free.
            Assert.True(Ctl(car).Interact(q, false, true));
            Assert.Equal("Seat" + i, q.GetAttachPoint().name);
            EngineLoop.Step();
        }
        Player last = World.NewPlayer(new Vector3(3197f, World.Ground, 0f));
        // A fifth passenger gets true back but stays standing, and the full-car message is shown.
        Assert.True(Ctl(car).Interact(last, false, true));
        Assert.False(last.IsAttached());
        Assert.Contains("Boş koltuk yok", MessageHud.s_shown);
        // Seating passengers never writes the driver key.
        Assert.Equal(0L, Zdo(car).GetLong(s_driverKey));
    }

    [Fact]
    public void AnotherDriver_HoverSaysDriven_ERefusedInUse()
    {
        GameObject car = Car(3300f);
        // A remote player is put at the first seat and written as driver straight into the ZDO, as
        // another peer's driving would look.
        Player other = World.NewPlayer(new Vector3(3297f, World.Ground, 0f), local: false);
        other.transform.position = car.transform.Find("Seats").GetChild(0).position;
        Zdo(car).Set(s_driverKey, other.GetPlayerID());
        Player me = World.NewPlayer(new Vector3(3297f, World.Ground, 0f));

        // Hover text shows the car as driven and drops the drive prompt.
        Assert.Contains("Sürücü var", Ctl(car).GetHoverText());
        Assert.DoesNotContain("] Sür", Ctl(car).GetHoverText());
        // Interact returns true yet refuses with $msg_inuse, leaving the other player as driver.
        Assert.True(Ctl(car).Interact(me, false, false));
        Assert.Contains("$msg_inuse", MessageHud.s_shown);
        Assert.False(me.IsAttached());
        Assert.Equal(other.GetPlayerID(), Zdo(car).GetLong(s_driverKey));
    }

    [Fact]
    public void OnItsRoof_E_TurnsUpright_HigherAndStill()
    {
        GameObject car = Car(3400f);
        Player p = World.NewPlayer(new Vector3(3397f, World.Ground, 0f));
        // Roll 180 puts the car on its roof with yaw 90; the half second of physics lets it come
        // to rest there.
        car.transform.rotation = Quaternion.Euler(0f, 90f, 180f);
        car.GetComponent<Rigidbody>().linearVelocity = new Vector3(1f, 0f, 0f);
        EngineLoop.Run(0.5f);
        Assert.Contains("Arabayı çevir", Ctl(car).GetHoverText());
        float y = car.transform.position.y;

        // On its roof, Interact rights the car instead of seating: exactly 1.2 m higher, upright,
        // yaw 90 kept, velocity zeroed.
        Assert.True(Ctl(car).Interact(p, false, false));
        Assert.Equal(y + 1.2f, car.transform.position.y, 3);
        Assert.True(car.transform.up.y > 0.999f);
        Assert.Equal(90f, car.transform.eulerAngles.y, 1);
        Assert.Equal(Vector3.zero, car.GetComponent<Rigidbody>().linearVelocity);
        Assert.False(p.IsAttached());
    }

    [Fact]
    public void Handbrake_LocksRear_LiftOff_BrakesLightly_Driverless_BrakesAllHard()
    {
        GameObject car = Car(3500f);
        // One step with no driver sets a hard 20000 brake on all four wheels.
        EngineLoop.Step();
        Assert.All(new[] { "FL", "FR", "RL", "RR" }, n => Assert.Equal(20000f, Wheel(car, n).brakeTorque));

        Player p = World.NewPlayer(new Vector3(3497f, World.Ground, 0f));
        Ctl(car).Interact(p, false, false);
        Input.Press(KeyCode.W);
        Input.Press(KeyCode.Mouse1);
        // W with the right mouse held drives the front wheels with no brake there while the rear
        // wheels get a 6000 handbrake.
        EngineLoop.Run(0.1f);
        Assert.Equal(0f, Wheel(car, "FL").brakeTorque);
        Assert.True(Wheel(car, "FL").motorTorque > 0f);
        Assert.Equal(6000f, Wheel(car, "RR").brakeTorque);
        Input.Release(KeyCode.Mouse1);
        Input.Release(KeyCode.W);
        // Lifting every key gives a light 150 coasting brake on all four wheels.
        EngineLoop.Run(0.1f);
        Assert.All(new[] { "FL", "FR", "RL", "RR" }, n => Assert.Equal(150f, Wheel(car, n).brakeTorque));
    }

    [Fact]
    public void S_WhileRollingForward_Brakes_ThenReverses_W_BrakesReverse()
    {
        var (car, _) = Driven(3600f);
        Input.Press(KeyCode.W);
        EngineLoop.Run(1f);
        Input.Release(KeyCode.W);
        Input.Press(KeyCode.S);
        // S while still rolling forward over 0.6 m/s brakes with 4000 and cuts motor torque
        // instead of reversing at once.
        EngineLoop.Run(0.1f);
        Assert.True(Fwd(car) > 0.6f);
        Assert.Equal(4000f, Wheel(car, "FL").brakeTorque);
        Assert.Equal(0f, Wheel(car, "FL").motorTorque);

        EngineLoop.Run(5f);
        // Five seconds of S end in reverse at 7 to 8.5 m/s, about 25 to 31 km/h.
        Assert.InRange(Fwd(car), -8.5f, -7f);
        Input.Release(KeyCode.S);
        Input.Press(KeyCode.W);
        EngineLoop.Run(0.1f);
        // W while rolling backwards brakes with the same 4000.
        Assert.Equal(4000f, Wheel(car, "FL").brakeTorque);
    }

    [Fact]
    public void L_LightsThroughZdo()
    {
        var (car, _) = Driven(3700f);
        EngineLoop.Step();

        GameObject lights = car.transform.Find("Headlights").gameObject;
        Assert.False(lights.activeSelf);
        // L writes true to the ZDO and the Headlights object follows.
        Tap(KeyCode.L);
        Assert.True(Zdo(car).GetBool(s_lightsKey));
        Assert.True(lights.activeSelf);
        // Another peer's toggle arrives through the ZDO.
        Zdo(car).Set(s_lightsKey, false);
        // A step is needed before the lights follow a ZDO change made from outside.
        EngineLoop.Step();
        Assert.False(lights.activeSelf);
        // L toggles from the ZDO's current false, so the lights come back on.
        Tap(KeyCode.L);
        Assert.True(lights.activeSelf);
    }

    static T Block<T>(float x, float z, string layer) where T : Component
    {
        // The layer is looked up by name; the wall goes on the piece layer, the others on Default.
        var go = new GameObject(typeof(T).Name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.position = new Vector3(x, World.Ground, z);
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(1f, 2f, 1f);
        // A 1 by 2 by 1 box centred 1 m up has its base on the ground.
        box.center = Vector3.up;
        return go.AddComponent<T>();
    }

    /// <summary>
    /// True when physics ignores contact between the car's box and the block's box.
    /// </summary>
    static bool Ignored(GameObject car, Component o) =>
        Physics.GetIgnoreCollision(car.GetComponent<BoxCollider>(), o.GetComponent<BoxCollider>());

    [Fact]
    public void DrivingInto_Destructible_FastSmashes_SlowPassesThrough_PieceAndCharacterKept()
    {
        var (car, _) = Driven(3800f);
        // Along the car's path at z 12, 18 and 24: a destructible rock, a building piece and a
        // character.
        var rock = Block<Destructible>(3800f, 12f, "Default");
        var wall = Block<WearNTear>(3800f, 18f, "piece");
        var troll = Block<Character>(3800f, 24f, "Default");
        Input.Press(KeyCode.W);
        EngineLoop.Run(3f);
        // Three seconds of W carry the car past all three at over 20 m/s.
        Assert.True(car.transform.position.z > 30f && Fwd(car) > 20f);
        // A destroyed Unity object compares false, so the rock was smashed.
        Assert.False(rock);
        // The piece keeps 400 health and still collides, and the character keeps 100.
        Assert.Equal(400f, wall.m_health);
        Assert.False(Ignored(car, wall));
        Assert.Equal(100f, troll.m_health);
        Input.Release(KeyCode.W);

        var (slowCar, _) = Driven(3900f);
        var bush = Block<Destructible>(3900f, 3f, "Default");
        Input.Press(KeyCode.W);
        // A 0.14 s burst of W keeps the second car slow before it reaches the bush 3 m ahead.
        EngineLoop.Run(0.14f);
        Input.Release(KeyCode.W);
        EngineLoop.Run(3f);
        Assert.True(slowCar.transform.position.z > 1f);
        // At low speed the bush keeps its health and its collision with the car is ignored, so the
        // car rolls through.
        Assert.Equal(100f, bush.m_health);
        Assert.True(Ignored(slowCar, bush));
        Object.Destroy(wall.gameObject);
        Object.Destroy(troll.gameObject);
        Object.Destroy(bush.gameObject);
    }

    [Fact]
    public void Release_WhenAnotherPeerOwns_ClearsDriverByRpc_UnlessNewerDriver()
    {
        var (car, p) = Driven(4000f);
        EngineLoop.Step();
        // Owner 2 stands for another peer owning the ZDO when the local driver gets up.
        Zdo(car).m_owner = 2L;
        // Leaving clears the driver key although this peer does not own the ZDO, and ownership
        // stays with 2.
        p.StopDoodadControl();
        Assert.False(p.IsAttached());
        Assert.Equal(0L, Zdo(car).GetLong(s_driverKey));
        Assert.Equal(2L, Zdo(car).m_owner);

        Assert.True(Ctl(car).Interact(p, false, false));
        EngineLoop.Step();
        // A newer driver, 77, is written before this player leaves, and leaving must not clear
        // that id.
        Zdo(car).Set(s_driverKey, 77L);
        Zdo(car).m_owner = 2L;
        p.StopDoodadControl();
        Assert.Equal(77L, Zdo(car).GetLong(s_driverKey));
    }
}
