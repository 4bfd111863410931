/*
 * Shared vehicle helpers: a cached lit shader choice, layer masks, driving through destructible
 * objects, a chase camera, player placement and height queries. Parachute is a component added to
 * a player. It keeps cancelling fall damage and, after landing, removes only the slow-fall effect
 * it added itself. FirstPerson patches the game camera position. While active, it moves the view
 * to the eye and makes the body renderers cast shadows only.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace SonsuzSandik.Vehicles;

/// <summary>Araçların ortak parçaları.</summary>
internal static class VehicleUtil
{
    static Shader s_lit;

    /// <summary>
    /// Araç malzemeleri için ışıklı shader: önce Standard, yoksa oyun parçalarından birinin
    /// shader'ı, o da yoksa yedek shader'lar.
    /// </summary>
    public static Shader LitShader()
    {
        // The cache is used only once a shader has been found; if every lookup failed, later calls
        // search and log again.
        if (s_lit) return s_lit;
        s_lit = Shader.Find("Standard");
        if (s_lit == null)
            foreach (var n in new[] { "piece_chest_wood", "piece_chest", "Cart", "piece_bench01" })
            {
                var p = PrefabManager.Instance.GetPrefab(n);
                var mr = p ? p.GetComponentInChildren<MeshRenderer>(true) : null;
                if (mr && mr.sharedMaterial && mr.sharedMaterial.shader) { s_lit = mr.sharedMaterial.shader; break; }
            }
        if (s_lit == null)
            s_lit = Shader.Find("Custom/Piece") ?? Shader.Find("Diffuse") ?? Shader.Find("Sprites/Default");
        Plugin.Log.LogInfo("Arac shader: " + (s_lit ? s_lit.name : "YOK"));
        return s_lit;
    }

    /// <summary>Aracın içinden geçebileceği katmanların maskesi; istenirse karakter katmanları da eklenir.</summary>
    public static LayerMask PassThroughLayers(bool includeCharacters)
    {
        var names = new List<string>() { "Default_small", "item", "piece_nonsolid", "character_trigger", "viewblock" };
        if (includeCharacters)
            names.AddRange(new[] { "character", "character_net", "character_ghost", "character_noenv" });
        int mask = 0;
        foreach (var n in names)
        {
            int l = LayerMask.NameToLayer(n);
            // Unknown layer names return -1 and are skipped; for example, layer 9 sets bit 512.
            if (l >= 0) mask |= 1 << l;
        }
        return mask;
    }

    /// <summary>
    /// Çarpılan yıkılabilir nesnenin (yapı parçası ve karakter hariç) içinden aracın hızını koruyarak
    /// geçer; araç yeterince hızlıysa nesneye ağır hasar verir. Geçilecek nesne yoksa false döner,
    /// çağıran aracın rigidbody'sine dokunmaz.
    /// </summary>
    public static bool TrySmash(Collision c, Rigidbody body, Collider[] ownColliders, Vector3 lastVel, Vector3 lastAngVel, float minSpeed)
    {
        var col = c.collider;
        // Touching a collider on the vehicle's own rigidbody is not a smash.
        if (col == null || col.attachedRigidbody == body) return false;
        // Building pieces and characters are excluded, so false is returned and the caller keeps
        // the normal collision response.
        if (!(col.GetComponentInParent<IDestructible>() is IDestructible d) || d is WearNTear || d is Character) return false;
        var root = d as Component;
        if (!root) return false;
        // Every vehicle collider ignores every collider under the object's root from now on, which
        // lets the vehicle pass through it.
        foreach (var own in ownColliders)
            if (own)
                foreach (var cc in root.GetComponentsInChildren<Collider>())
                    Physics.IgnoreCollision(own, cc, true);
        // The collision has already changed the body's motion, so the caller's pre-impact
        // velocities are restored to keep speed.
        body.linearVelocity = lastVel;
        body.angularVelocity = lastAngVel;
        if (lastVel.magnitude >= minSpeed)
        {
            // The hit uses the first contact point, or the object's position when there are no
            // contacts, with tool tier 100 and 5000 each of chop, pickaxe and blunt damage.
            var hit = new HitData { m_point = c.contacts.Length > 0 ? c.contacts[0].point : col.transform.position, m_dir = lastVel.normalized, m_toolTier = 100 };
            hit.m_damage.m_chop = 5000f; hit.m_damage.m_pickaxe = 5000f; hit.m_damage.m_blunt = 5000f;
            // An exception from Damage is swallowed, and the method still reports true.
            try { d.Damage(hit); } catch { }
        }
        return true;
    }

    /// <summary>
    /// Takip kamerası: oyuncunun bakış yönünde aracın arkasında durur, yerin en az 1,2 m üstünde kalır
    /// ve aracın önündeki bir noktaya bakar.
    /// </summary>
    public static void UpdateChaseCam(Transform camPoint, Transform vehicle, Vector3 pivotLocal, float distance)
    {
        var p = Player.m_localPlayer;
        if (!p || !camPoint) return;
        // The vehicle's forward is used when the look vector is shorter than 0.1.
        var bak = p.m_lookDir.sqrMagnitude > 0.01f ? p.m_lookDir.normalized : vehicle.forward;
        var pivot = vehicle.TransformPoint(pivotLocal);
        var pos = pivot - bak * distance;
        if (ZoneSystem.instance)
        {
            float gy = ZoneSystem.instance.GetGroundHeight(pos);
            // For example, with ground at 30 and the camera at 30.5, it is raised to 31.2.
            if (pos.y < gy + 1.2f) pos.y = gy + 1.2f;
        }
        camPoint.position = pos;
        // It aims at a point 4 m past the pivot along the look direction, so the view leads the
        // vehicle.
        camPoint.rotation = Quaternion.LookRotation(pivot + bak * 4f - pos);
    }

    /// <summary>Oyuncuyu verilen konum, dönüş ve hızla yerleştirir; düşüş yüksekliğini sıfırlar.</summary>
    public static void Place(Player p, Vector3 pos, Quaternion rot, Vector3 vel)
    {
        p.transform.position = pos;
        p.transform.rotation = rot;
        var rb = p.GetComponent<Rigidbody>();
        if (rb) { rb.position = pos; rb.linearVelocity = vel; }
        p.m_maxAirAltitude = pos.y;
    }

    /// <summary>Zeminden ya da su yüzeyinden (hangisi yüksekse) yükseklik.</summary>
    public static float HeightAboveGround(Vector3 pos)
    {
        if (!ZoneSystem.instance) return 0f;
        float ground = ZoneSystem.instance.GetGroundHeight(pos);
        float water = ZoneSystem.instance.m_waterLevel;
        // For example, ground -5, water 30 and y 40 give 10, so open water counts as the surface.
        return pos.y - Mathf.Max(ground, water);
    }
}

/// <summary>Uçaktan fırlarken: paraşüt mesajı + kısa slow_fall.</summary>
internal class Parachute : MonoBehaviour
{
    static readonly int s_slowFall = "SlowFall".GetStableHashCode();
    Player m_player;
    float m_start;
    bool m_addedSE;

    public static void Deploy(Player p)
    {
        // At most one Parachute per player; a second deploy only returns.
        if (!p || p.GetComponent<Parachute>() != null) return;
        var pc = p.gameObject.AddComponent<Parachute>();
        pc.m_player = p;
        pc.m_start = Time.time;
        // The effect is added only when ObjectDB defines it and the player lacks it; m_addedSE
        // ensures removal takes away only what this component added.
        if (ObjectDB.instance && ObjectDB.instance.GetStatusEffect(s_slowFall) &&
            !p.GetSEMan().HaveStatusEffect(s_slowFall))
        {
            p.GetSEMan().AddStatusEffect(s_slowFall, true);
            pc.m_addedSE = true;
        }
        p.Message(MessageHud.MessageType.Center, "Paraşüt açıldı!");
    }

    void Update()
    {
        var p = m_player;
        if (!p || p.IsDead()) { Destroy(this); return; }
        p.m_maxAirAltitude = p.transform.position.y; // düşüş hasarını keser
        // The 0.5 s grace keeps a ground contact at the moment of exit from ending the parachute
        // at once.
        if (Time.time - m_start > 0.5f && (p.IsOnGround() || p.InWater() || p.IsAttached()))
        {
            if (m_addedSE) p.GetSEMan().RemoveStatusEffect(s_slowFall, false);
            Destroy(this);
        }
    }
}

/// <summary>Birinci şahıs kamera: etkinken kamera göz hizasına alınır, gövde yalnızca gölge olarak çizilir.</summary>
[HarmonyPatch]
internal static class FirstPerson
{
    public static bool Active;
    static bool s_hidden;
    static float s_nextRefresh;

    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
    [HarmonyPostfix]
    static void GetCameraPosition_Postfix(ref Vector3 pos, ref Quaternion rot)
    {
        var p = Player.m_localPlayer;
        // Mounted, dead, building or inactive states fall back to the normal camera and a visible
        // body.
        bool want = Active && p && !p.IsDead() && !p.IsAttached() && !p.InPlaceMode();
        SetBodyHidden(p, want);
        if (!want) return;
        // Göz hizasından bakış yönüne
        var lookDir = p.m_lookDir.sqrMagnitude > 0.01f ? p.m_lookDir.normalized : p.transform.forward;
        // The camera sits 0.12 m ahead of the eye along the look direction.
        pos = p.m_eye.position + lookDir * 0.12f;
        rot = Quaternion.LookRotation(lookDir);
    }

    static void SetBodyHidden(Player p, bool hide)
    {
        // Returns when nothing changed, except that while hidden the renderers are re-applied
        // every 0.5 s to catch ones that appear later.
        if (!p || hide == s_hidden && (!hide || Time.time < s_nextRefresh)) return;
        s_hidden = hide;
        s_nextRefresh = Time.time + 0.5f;
        // s_hidden is already updated here, so a missing visual is not retried until the 0.5 s
        // refresh or a state change.
        if (p.m_visual == null) return;
        foreach (var r in p.m_visual.GetComponentsInChildren<Renderer>(true))
            r.shadowCastingMode = hide ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                                       : UnityEngine.Rendering.ShadowCastingMode.On;
    }
}
