using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace SonsuzSandik.Car
{
    /// <summary>
    /// Builds the car prefab once at startup: physics body, body collider, seats, wheels, headlights
    /// and engine audio. It is then registered either as a Hammer piece or as a plain prefab.
    /// </summary>
    internal static class CarPrefab
    {
        public const string PrefabName = "piece_renvora_car";
        public const string NameToken  = "$piece_renvora_car";

        /// <summary>
        /// Local seat positions, one per child of "Seats"; the driver's seat (left) is first.
        /// </summary>
        public static readonly Vector3[] SeatPos =
        {
            new Vector3(-0.42f, 0.70f, 0.15f),
            new Vector3( 0.42f, 0.70f, 0.15f),
            new Vector3(-0.50f, 0.75f, -0.85f),
            new Vector3( 0f,    0.75f, -0.85f),
            new Vector3( 0.50f, 0.75f, -0.85f),
        };

        /// <summary>
        /// Children of "Wheels": 0 and 1 are the steered front wheels, 0-1 and 2-3 the left/right
        /// pairs.
        /// </summary>
        public static readonly string[] WheelNames = { "FL", "FR", "RL", "RR" };
        private static readonly Vector3[] WheelPos =
        {
            new Vector3(-0.85f, 0.46f,  1.57f),
            new Vector3( 0.85f, 0.46f,  1.57f),
            new Vector3(-0.85f, 0.46f, -1.57f),
            new Vector3( 0.85f, 0.46f, -1.57f),
        };

        public static void Register()
        {
            CarAssets.Load();

            GameObject root = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
            // Collision comes only from the body box below and visuals only from "Visual".
            foreach (Collider c in root.GetComponents<Collider>())  UnityEngine.Object.DestroyImmediate(c);
            foreach (MeshRenderer r in root.GetComponents<MeshRenderer>()) UnityEngine.Object.DestroyImmediate(r);
            foreach (MeshFilter m in root.GetComponents<MeshFilter>()) UnityEngine.Object.DestroyImmediate(m);

            int layer = LayerMask.NameToLayer("vehicle");
            if (layer < 0) layer = LayerMask.NameToLayer("piece");
            root.layer = layer;

            root.GetComponent<ZNetView>().m_persistent = true;

            // 2.5 ton
            Rigidbody rb = root.AddComponent<Rigidbody>();
            rb.mass = 2500f;
            rb.linearDamping  = 0.05f;
            rb.angularDamping = 0.5f;
            rb.interpolation  = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            ZSyncTransform z = root.AddComponent<ZSyncTransform>();
            z.m_syncPosition = true;
            z.m_syncRotation = true;
            z.m_syncBodyVelocity = true;

            // ------ gorsel ------
            GameObject visual = new GameObject("Visual");
            visual.transform.SetParent(root.transform, false);
            foreach (CarAssets.Part part in CarAssets.Parts.Values)
            {
                GameObject go = new GameObject(part.Name);
                go.transform.SetParent(visual.transform, false);
                go.transform.localPosition = part.Centre;
                go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = part.MaterialIds.Select(i => CarAssets.Materials[i]).ToArray();
            }

            // Govde kutusu: uzerine gelinir ve carpar.
            BoxCollider body = root.AddComponent<BoxCollider>();
            body.size   = new Vector3(2f, 1.3f, 5.1f);
            body.center = new Vector3(0f, 1.05f, 0f);

            // ------ koltuklar ------
            Transform seats = new GameObject("Seats").transform;
            seats.SetParent(root.transform, false);
            for (int i = 0; i < SeatPos.Length; i++)
            {
                Transform seat = new GameObject("Seat" + i).transform;
                seat.SetParent(seats, false);
                seat.localPosition = SeatPos[i];
            }

            // ------ tekerlekler ------
            Transform wheels = new GameObject("Wheels").transform;
            wheels.SetParent(root.transform, false);
            for (int i = 0; i < WheelNames.Length; i++)
            {
                Transform pivot = new GameObject(WheelNames[i]).transform;
                pivot.SetParent(wheels, false);
                pivot.localPosition = WheelPos[i];
                GameObject spin = new GameObject("Spin");
                spin.transform.SetParent(pivot, false);
                spin.AddComponent<MeshFilter>().sharedMesh = CarAssets.Tire;
                // 4 = lastik
                spin.AddComponent<MeshRenderer>().sharedMaterial = CarAssets.Materials[4];
            }

            // ------ farlar ------
            GameObject lights = new GameObject("Headlights");
            lights.transform.SetParent(root.transform, false);
            foreach (float sd in new[] {-0.7f, 0.7f})
            {
                Light l = new GameObject("L").AddComponent<Light>();
                l.transform.SetParent(lights.transform, false);
                l.transform.localPosition = new Vector3(sd, 0.8f, 2.6f);
                l.transform.localRotation = Quaternion.Euler(5, 0, 0);
                l.type = LightType.Spot;
                l.range = 40f; l.spotAngle = 60f; l.intensity = 2f;
                l.shadows = LightShadows.None;
            }
            // Off until the lights key turns them on.
            lights.SetActive(false);

            // ------ motor sesi ------
            AudioSource aud = root.AddComponent<AudioSource>();
            aud.playOnAwake  = false;
            aud.loop         = true;
            aud.spatialBlend = 1f;
            aud.rolloffMode  = AudioRolloffMode.Linear;
            aud.minDistance  = 5f;
            aud.maxDistance  = 60f;
            aud.dopplerLevel = 0f;

            // ------ beyin ------
            Piece p = root.AddComponent<Piece>();
            p.m_name = NameToken;
            p.m_description = "$piece_renvora_car_desc";

            root.AddComponent<CarController>();

            // ------ Hammer ------
            if (Plugin.CarBuildable.Value)
            {
                PieceConfig cfg = new PieceConfig();
                cfg.Name        = NameToken;
                cfg.Description = "$piece_renvora_car_desc";
                cfg.PieceTable  = PieceTables.Hammer;
                cfg.Category    = PieceCategories.Misc;
                cfg.Requirements = new[] { new RequirementConfig("Wood", 10, 0, true) };
                try { cfg.Icon = RenderManager.Instance.Render(root, Quaternion.Euler(20, -140, 0)); }
                catch (Exception ex) { Plugin.Log.LogWarning("Araba ikonu olusturulamadi: " + ex.Message); }
                PieceManager.Instance.AddPiece(new CustomPiece(root, true, cfg));
                Plugin.Log.LogInfo("Araba Hammer menusune eklendi.");
            }
            else
            {
                PrefabManager.Instance.AddPrefab(root);
            }
        }
    }
}
