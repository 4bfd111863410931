/*
 * Reads the plane mesh from an embedded binary resource once, builds one submesh and one lit
 * material per material record, and keeps the mesh, the materials and a glowing white material in
 * static fields. Load must run before Body, Materials or LightGlow are read. Later calls return at
 * once, because Body is set only after a full parse. MakeMaterial turns each stored color into a
 * material and treats translucent colors specially.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace SonsuzSandik.Plane;

internal static class PlaneAssets
{
    public static Mesh Body;
    public static Material[] Materials;
    public static Material LightGlow;

    /// <summary>Uçak gövdesini gömülü plane.bin kaynağından yükler ve malzemelerini kurar.</summary>
    public static void Load(float scale)
    {
        // Body is assigned last, so a load that throws partway leaves it null and the next call
        // parses again.
        if (Body != null) return;
        using (var s = typeof(PlaneAssets).Assembly.GetManifestResourceStream("SonsuzSandik.plane.bin"))
        using (var r = new BinaryReader(s))
        {
            // The first four characters must match the tag, otherwise the load aborts before any
            // static field is set.
            if (new string(r.ReadChars(4)) != "PLN1") throw new IOException("plane.bin bozuk");
            int nc = r.ReadInt32();
            var colors = new Color[nc];
            for (int i = 0; i < nc; i++) colors[i] = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            r.ReadInt32(); r.ReadChars(r.ReadInt32()); // kullanılmayan alanlar
            r.ReadSingle(); r.ReadSingle(); r.ReadSingle();
            int nv = r.ReadInt32();
            var verts = new Vector3[nv];
            // Scale is baked into the shared vertices, so only the scale from the first successful
            // call takes effect.
            for (int i = 0; i < nv; i++) verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()) * scale;
            var normals = new Vector3[nv];
            // Normals are stored as signed bytes, and dividing by 127 maps -127..127 onto -1..1;
            // for example a stored 64 becomes about 0.504.
            for (int i = 0; i < nv; i++) normals[i] = new Vector3(r.ReadSByte(), r.ReadSByte(), r.ReadSByte()) / 127f;
            int nm = r.ReadInt32();
            // 32-bit indices let the mesh hold more than 65535 vertices.
            var mesh = new Mesh { name = "plane_747", indexFormat = IndexFormat.UInt32 };
            mesh.vertices = verts; mesh.normals = normals;
            mesh.subMeshCount = nm;
            Materials = new Material[nm];
            var lit = Vehicles.VehicleUtil.LitShader();
            for (int i = 0; i < nm; i++)
            {
                // ci indexes the color table read above; ni is the count of triangle indices,
                // three per triangle.
                int ci = r.ReadInt32(), ni = r.ReadInt32();
                var tris = new int[ni];
                for (int k = 0; k < ni; k++) tris[k] = (int)r.ReadUInt32();
                // Per-submesh bounds are skipped here, since bounds are computed once after every
                // submesh is in place.
                mesh.SetTriangles(tris, i, false);
                Materials[i] = MakeMaterial(lit, colors[ci]);
            }
            mesh.RecalculateBounds();
            Body = mesh;
        }
        LightGlow = MakeMaterial(Vehicles.VehicleUtil.LitShader(), Color.white);
        // Emission is enabled only when the shader exposes it, and white times 3 gives an
        // intensity above 1.
        if (LightGlow.HasProperty("_EmissionColor")) { LightGlow.EnableKeyword("_EMISSION"); LightGlow.SetColor("_EmissionColor", Color.white * 3f); }
    }

    static Material MakeMaterial(Shader shader, Color c)
    {
        var m = new Material(shader) { color = c };
        if (m.HasProperty("_MainTex")) m.mainTexture = Texture2D.whiteTexture;
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.1f);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.55f);
        // A color with alpha below 0.99 counts as glass. Any shader other than Standard gets a
        // fixed opaque dark color. Standard is switched to premultiplied transparency:
        // One/OneMinusSrcAlpha blending, no depth writes and the transparent render queue.
        if (c.a < 0.99f && m.shader.name != "Standard") m.color = new Color(0.25f, 0.3f, 0.35f, 1f); // opak koyu cam
        else if (c.a < 0.99f) // yarı şeffaf cam
        {
            m.SetFloat("_Mode", 3f);
            m.SetInt("_SrcBlend", (int)BlendMode.One);
            m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_ALPHABLEND_ON");
            m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = (int)RenderQueue.Transparent;
            m.SetFloat("_Glossiness", 0.9f);
        }
        return m;
    }
}
