/*
 * Loads car part meshes from the embedded resource "SonsuzSandik.car.bin", then builds a tire mesh
 * and the shared material set in code. Load reads the binary stream part by part into a Mesh per
 * part and stores it by name in Parts, with one material id per submesh. It then fills Tire and
 * Materials. Callers must run Load before reading any of the three static fields, because all of
 * them stay null until then.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace SonsuzSandik.Car
{
    /// <summary>Araba parcalari (dosya: car.bin). AssetBundle yok.</summary>
    internal static class CarAssets
    {
        /// <summary>
        /// Null until Load runs. Once Load has assigned it, every later Load call returns at once.
        /// </summary>
        public static Dictionary<string, Part> Parts;
        public static Mesh   Tire;
        public static Material[] Materials;

        public class Part
        {
            public string Name;
            public Vector3 Centre;
            public Mesh  Mesh;
            /// <summary>
            /// Holds one entry per submesh of Mesh, in submesh order. Each value is read as a
            /// position in the Materials array.
            /// </summary>
            public int[] MaterialIds;
        }

        public static void Load()
        {
            // Parts is assigned at once, before any bytes are read. The null check therefore
            // treats any call after the first as already loaded.
            if (Parts != null) return;
            Parts = new Dictionary<string, Part>();

            using (Stream s = typeof(CarAssets).Assembly.GetManifestResourceStream("SonsuzSandik.car.bin"))
            using (BinaryReader r = new BinaryReader(s))
            {
                // The stream has to start with the four characters CAR1. Any other header aborts
                // the load with an IOException before parts are read.
                if (new string(r.ReadChars(4)) != "CAR1") throw new IOException("car.bin bozuk");
                int count = r.ReadInt32();
                for (int p = 0; p < count; p++)
                {
                    Part part = new Part();
                    // Each name is stored as an Int32 character count followed by that many
                    // characters.
                    part.Name   = new string(r.ReadChars(r.ReadInt32()));
                    part.Centre = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    int vc = r.ReadInt32();
                    Vector3[] v = new Vector3[vc];
                    for (int i = 0; i < vc; i++) v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    Vector3[] n = new Vector3[vc];
                    // Normals are stored as three signed bytes each. Dividing by 127 maps the
                    // stored range of -127..127 onto -1..1. For example, a stored 64 becomes about
                    // 0.504.
                    for (int i = 0; i < vc; i++) n[i] = new Vector3(r.ReadSByte(), r.ReadSByte(), r.ReadSByte()) / 127f;
                    int subs = r.ReadInt32();

                    Mesh m = new Mesh();
                    m.name = "car_" + part.Name;
                    // 32-bit indices let a part have more than 65535 vertices. The indices are
                    // also read as UInt32 further down.
                    m.indexFormat = IndexFormat.UInt32;
                    m.vertices = v;
                    m.normals  = n;
                    m.subMeshCount = subs;
                    part.MaterialIds = new int[subs];
                    for (int sm = 0; sm < subs; sm++)
                    {
                        // Each submesh record holds its material id, then an Int32 index count,
                        // then that many UInt32 triangle indices.
                        part.MaterialIds[sm] = r.ReadInt32();
                        int tc = r.ReadInt32();
                        int[] t = new int[tc];
                        for (int i = 0; i < tc; i++) t[i] = (int)r.ReadUInt32();
                        // The false argument skips a bounds update on every submesh. Bounds are
                        // computed once by RecalculateBounds after all submeshes are set.
                        m.SetTriangles(t, sm, false);
                    }
                    m.RecalculateBounds();
                    part.Mesh = m;
                    // If two parts share a name, the later one replaces the earlier one in the
                    // dictionary.
                    Parts[part.Name] = part;
                }
            }

            Tire = BuildTire();
            Materials = BuildMaterials();
        }

        /// <summary>Lastik torusu — profil eksen etrafinda dondurularak uretilir.</summary>
        private static Mesh BuildTire()
        {
            // Each point is a (radius, axial offset) pair describing the tire cross-section. For
            // example, radius runs from 0.335 at the rim edge to 0.462 at the tread centre, where
            // the offset is 0.
            Vector2[] prof = {
                new Vector2(0.335f,-0.115f), new Vector2(0.4f,-0.13f), new Vector2(0.445f,-0.12f),
                new Vector2(0.46f,-0.085f), new Vector2(0.462f,0f), new Vector2(0.46f,0.085f),
                new Vector2(0.445f,0.12f), new Vector2(0.4f,0.13f), new Vector2(0.335f,0.115f)
            };
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            int rings = 48;
            // The loop runs to rings inclusive, so it makes 49 rings of 9 vertices, 441 in total.
            // The last ring repeats the angle of the first, so the seam closes without wrapping
            // indices.
            for (int r = 0; r <= rings; r++)
            {
                float a = r * Mathf.PI * 2f / rings;
                float cy = Mathf.Cos(a), sy = Mathf.Sin(a);
                for (int i = 0; i < prof.Length; i++)
                {
                    // The profile's axial value goes to X, and the radius is rotated in the Y–Z
                    // plane. As a result, the tire spins about its local X axis.
                    v.Add(new Vector3(prof[i].y, cy * prof[i].x, sy * prof[i].x));
                }
            }
            int per = prof.Length;
            for (int r = 0; r < rings; r++)
                for (int i = 0; i < per - 1; i++)
                {
                    // p and q are matching vertices on neighbouring rings. Two triangles join each
                    // profile segment between them, giving 48 × 8 × 2 = 768 triangles.
                    int p = r * per + i, q = (r + 1) * per + i;
                    t.Add(p); t.Add(q); t.Add(p + 1);
                    t.Add(q); t.Add(q + 1); t.Add(p + 1);
                }
            Mesh m = new Mesh();
            m.name = "car_tire";
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Submesh sirasi car.bin'deki malzeme sirasiyla ayni olmalı:
        /// 0 govde, 1 ic, 2 krom, 3 alt, 4 lastik, 5 lambalar.
        /// </summary>
        private static Material[] BuildMaterials()
        {
            Shader sh = Vehicles.VehicleUtil.LitShader();

            // Each property is set only when the shader has it, so the same helper works with
            // shaders that lack a texture, metallic or glossiness slot.
            Material Make(string name, Color c, float metal, float gloss)
            {
                Material m = new Material(sh);
                m.name = "car_" + name;
                m.color = c;
                if (m.HasProperty("_MainTex")) m.mainTexture = Texture2D.whiteTexture;
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
                return m;
            }

            // Only the body paint colour comes from configuration. The other materials use fixed
            // colours.
            Material paint  = Make("paint",    Plugin.CarColor.Value, 0.45f, 0.85f);
            Material inter  = Make("interior", new Color(0.13f,0.11f,0.10f), 0f, 0.3f);
            Material chrome = Make("chrome",   new Color(0.62f,0.63f,0.66f), 0.9f, 0.85f);
            Material under  = Make("under",    new Color(0.09f,0.09f,0.09f), 0.1f, 0.2f);
            Material rubber = Make("rubber",   new Color(0.05f,0.05f,0.05f), 0f, 0.15f);
            Material light  = Make("light",    new Color(1f,0.95f,0.8f), 0f, 0.9f);
            if (light.HasProperty("_EmissionColor"))
            {
                light.EnableKeyword("_EMISSION");
                // The keyword has to be enabled for the emission colour to show. The colour is
                // doubled so the lamps glow brighter than their base colour.
                light.SetColor("_EmissionColor", new Color(1f,0.95f,0.8f) * 2f);
            }

            // Array order is the material id order used by the submeshes in car.bin, so reordering
            // it changes which surface gets which material.
            return new[] { paint, inter, chrome, under, rubber, light };
        }
    }
}
