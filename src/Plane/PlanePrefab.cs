/*
 * Builds and registers the networked 747 prefab. Register loads the plane assets at the configured
 * scale and strips the components that the empty prefab comes with. It then adds physics and
 * network sync, the visual mesh, and a set of box colliders. It also adds seats, a door trigger,
 * lights, a camera point, an engine AudioSource, and the Piece and PlaneController components.
 * Every local position and collider size is multiplied by the same scale factor, either through
 * Box or at the call site. Finally, the prefab is added either to the Hammer build menu or to the
 * prefab list only, depending on configuration.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SonsuzSandik.Plane
{
    internal static class PlanePrefab
    {
        public const string PrefabName = "piece_renvora_747";
        public const string NameToken  = "$piece_renvora_747";

        public static void Register()
        {
            // The configured scale is limited to 0.3–1.2. The same value is passed to
            // PlaneAssets.Load and used for every position and size below.
            float s = Mathf.Clamp(Plugin.PlaneScale.Value, 0.3f, 1.2f);
            PlaneAssets.Load(s);

            // Bos prefab olustur, hazir gelen collider/renderer bilesenlerini sil.
            GameObject root = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);

            // DestroyImmediate removes the default components at once, before the replacement
            // parts are added.
            foreach (Collider c in root.GetComponents<Collider>())  UnityEngine.Object.DestroyImmediate(c);
            foreach (MeshRenderer r in root.GetComponents<MeshRenderer>()) UnityEngine.Object.DestroyImmediate(r);
            foreach (MeshFilter m in root.GetComponents<MeshFilter>()) UnityEngine.Object.DestroyImmediate(m);

            int layer = LayerMask.NameToLayer("vehicle");
            // Falls back to the "piece" layer when no "vehicle" layer exists.
            if (layer < 0) layer = LayerMask.NameToLayer("piece");
            root.layer = layer;

            // Relies on the empty prefab already having a ZNetView. Persistence keeps the plane's
            // network data stored.
            ZNetView zn = root.GetComponent<ZNetView>();
            zn.m_persistent = true;

            // 30 ton
            Rigidbody rb = root.AddComponent<Rigidbody>();
            rb.mass = 30000f;
            rb.linearDamping  = 0.02f;
            rb.angularDamping = 0.8f;
            rb.interpolation  = RigidbodyInterpolation.Interpolate;
            // Continuous dynamic detection helps a fast, heavy body avoid passing through thin
            // colliders between physics steps.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            ZSyncTransform z = root.AddComponent<ZSyncTransform>();
            z.m_syncPosition = true;
            z.m_syncRotation = true;
            // Position, rotation and body velocity are all synchronised, so other clients see the
            // plane move and coast.
            z.m_syncBodyVelocity = true;

            // ------ gorsel ------
            GameObject visual = new GameObject("Visual");
            visual.transform.SetParent(root.transform, false);
            visual.AddComponent<MeshFilter>().sharedMesh = PlaneAssets.Body;
            visual.AddComponent<MeshRenderer>().sharedMaterials = PlaneAssets.Materials;

            // ------ carpisma ------
            GameObject cols = new GameObject("Colliders");
            cols.transform.SetParent(root.transform, false);
            cols.layer = layer;

            // Unscaled offset along Z, shared by the long fuselage boxes. Box scales it together
            // with the rest.
            float L  = 3.25f;                      // govde eksen kaymasi

            // Kabin alti ve ustu tabaka
            Box(cols, s, new Vector3(0, 4.95f, L), new Vector3(6.6f, 0.7f, 60.5f));
            // All Box arguments are unscaled values. For example, with s = 0.5 this upper layer
            // lands at (0, 4.025, 1.625) with size (3.3, 0.35, 30.25).
            Box(cols, s, new Vector3(0, 8.05f, L), new Vector3(6.6f, 0.7f, 60.5f));

            // Yan duvarlar
            Box(cols, s, new Vector3( 3.15f, 6.5f, L), new Vector3(0.6f, 3.2f, 60.5f));
            Box(cols, s, new Vector3(-3.15f, 6.5f, L), new Vector3(0.6f, 3.2f, 60.5f));

            // Basta–arkada tam kapanma
            Box(cols, s, new Vector3(0,  6.5f,  33.35f), new Vector3(6.6f, 3.2f, 0.7f));
            Box(cols, s, new Vector3(0,  6.5f, -26.85f), new Vector3(6.6f, 3.2f, 0.7f));

            // Zemin
            Box(cols, s, new Vector3(0, 4.1f, L), new Vector3(5.6f, 1.2f, 59.5f));

            // Tavan
            Box(cols, s, new Vector3(0, 9.2f, L + 4f), new Vector3(5.6f, 2.2f, 51.5f));

            Box(cols, s, new Vector3(0,  7.6f, -31.5f), new Vector3(4.2f, 4.5f,  9f));
            Box(cols, s, new Vector3(0,  6.6f,  34.5f), new Vector3(3.2f, 3.4f,  2.4f));

            Box(cols, s, new Vector3(0, 14.5f, -31.5f), new Vector3(0.8f, 9f, 9f));
            Box(cols, s, new Vector3(0, 8.9f,  -33f), new Vector3(22f, 0.6f, 5f));

            // sd mirrors each box across the centre line: both the X offset and the 31° yaw change
            // sign for the left and right sides.
            foreach (float sd in new[] {-1f, 1f})
            {
                Box(cols, s, new Vector3(18f * sd, 4.4f, -7.5f), new Vector3(35f, 1f, 9f), Quaternion.Euler(0, 31f * sd, 0));
                Box(cols, s, new Vector3(12.35f * sd, 3.2f, 6.5f), new Vector3(2.8f, 2.8f, 7f));
                Box(cols, s, new Vector3(21.55f * sd, 3.2f, -6f), new Vector3(2.6f, 2.6f, 6.5f));
            }

            // ------ koltuklar ------
            Transform seats = new GameObject("Seats").transform;
            seats.SetParent(root.transform, false);
            for (int i = 0; i < PlaneLayout.Seats.Length; i++)
            {
                GameObject seat = new GameObject("Seat" + i) { layer = layer };
                seat.transform.SetParent(seats, false);
                // Seat positions come from PlaneLayout in unscaled units and are scaled here. The
                // collider size and centre are scaled the same way.
                seat.transform.localPosition = PlaneLayout.Seats[i] * s;
                BoxCollider bc = seat.AddComponent<BoxCollider>();
                bc.size   = new Vector3(0.7f, 0.35f, 0.7f) * s;
                bc.center = new Vector3(0, -0.1f, 0f) * s;
                PlaneSeat comp = seat.AddComponent<PlaneSeat>();
                // Each seat records its index into PlaneLayout.Seats.
                comp.m_index = i;
            }

            // Kapi tetikleyicisi
            GameObject door = new GameObject("Door") { layer = layer };
            door.transform.SetParent(root.transform, false);
            // The door trigger is placed from PlaneLayout.Door in the same way as the seats.
            door.transform.localPosition = PlaneLayout.Door * s;
            door.AddComponent<BoxCollider>().size = new Vector3(0.1f, 2f, 1.1f) * s;
            door.AddComponent<PlaneDoor>();

            // ------ isiklar ------
            GameObject lands = new GameObject("LandingLights");
            lands.transform.SetParent(root.transform, false);
            foreach (float sd in new[] {-4f, 4f})
            {
                Light l = new GameObject("L").AddComponent<Light>();
                l.transform.SetParent(lands.transform, false);
                l.transform.localPosition = new Vector3(sd, 4.2f, 10f) * s;
                l.transform.localRotation = Quaternion.Euler(8, 0, 0);
                l.type = LightType.Spot;
                l.range = 90f; l.spotAngle = 55f; l.intensity = 3f;
                l.shadows = LightShadows.None;
            }
            // The landing lights start switched off. Their X offsets of ±4 are scaled with the
            // rest of the plane.
            lands.SetActive(false);

            // The positions are scaled here because NavLight uses pos as given.
            NavLight(root.transform, new Vector3(-33f, 4.6f, -17f) * s, Color.red);
            NavLight(root.transform, new Vector3(33f, 4.6f, -17f) * s, Color.green);
            NavLight(root.transform, new Vector3(0f, 19.5f, -36f) * s, Color.white);

            // kamera noktasi
            GameObject campos = new GameObject("CamPoint");
            // The camera point sits at the root's origin.
            campos.transform.SetParent(root.transform, false);

            // ------ motor sesi ------
            AudioSource aud = root.AddComponent<AudioSource>();
            aud.playOnAwake   = false;
            aud.loop          = true;
            aud.spatialBlend  = 1f;
            aud.rolloffMode   = AudioRolloffMode.Linear;
            aud.minDistance   = 15f;
            aud.maxDistance   = 250f;
            // The source loops with 3D linear falloff from 15 to 250 units and no pitch shift from
            // motion. No clip is assigned here.
            aud.dopplerLevel  = 0f;

            // ------ beyin ------
            Piece p = root.AddComponent<Piece>();
            p.m_name = NameToken;
            p.m_description = "$piece_renvora_747_desc";

            root.AddComponent<PlaneController>();

            // ------ Hammer ------
            if (Plugin.PlaneBuildable.Value)
            {
                PieceConfig cfg = new PieceConfig();
                cfg.Name        = NameToken;
                cfg.Description = "$piece_renvora_747_desc";
                cfg.PieceTable  = PieceTables.Hammer;
                cfg.Category    = PieceCategories.Misc;
                // The requirement is 10 Wood with no per-level amount, and the material is
                // returned when the piece is removed.
                cfg.Requirements = new[] { new RequirementConfig("Wood", 10, 0, true) };
                // If the icon cannot be rendered, the error is only logged and the piece is still
                // added without an icon.
                try { cfg.Icon = RenderManager.Instance.Render(root, Quaternion.Euler(25, -145, 0)); }
                catch (Exception ex) { Plugin.Log.LogWarning("Ucak ikonu olusturulamadi: " + ex.Message); }
                PieceManager.Instance.AddPiece(new CustomPiece(root, true, cfg));
                Plugin.Log.LogInfo("747 Hammer menusune eklendi.");
            }
            else
            {
                // When building is turned off, the prefab is still registered so existing planes
                // can be created.
                PrefabManager.Instance.AddPrefab(root);
            }
        }

        private static void Box(GameObject go, float s, Vector3 centre, Vector3 size, Quaternion? rot = null)
        {
            GameObject b = new GameObject("box") { layer = go.layer };
            b.transform.SetParent(go.transform, false);
            b.transform.localPosition = centre * s;
            // Only position and size are scaled. The rotation is used unchanged, or identity when
            // none is given.
            b.transform.localRotation = rot ?? Quaternion.identity;
            BoxCollider c = b.AddComponent<BoxCollider>();
            c.size = size * s;
        }

        private static void NavLight(Transform parent, Vector3 pos, Color c)
        {
            GameObject go = new GameObject("Nav");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;

            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 6f;
            l.intensity = 2f;
            l.color = c;
            l.shadows = LightShadows.None;

            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The sphere's collider is removed so the marker is visual only and does not add
            // collision to the plane.
            UnityEngine.Object.DestroyImmediate(g.GetComponent<Collider>());
            g.transform.SetParent(go.transform, false);
            // The marker size is fixed and is not multiplied by the plane scale.
            g.transform.localScale = Vector3.one * 0.35f;
            // Each light gets its own copy of the glow material, so setting its colour does not
            // recolour the other markers.
            Material m = new Material(PlaneAssets.LightGlow);
            m.color = c;
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", c * 3f);
            g.GetComponent<MeshRenderer>().sharedMaterial = m;
        }
    }
}
