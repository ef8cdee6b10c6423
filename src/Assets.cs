/*
 * Loads resources embedded in the assembly under the SevenAmulets. prefix, turning PNG icons into
 * textures and OBJ models into meshes. Each loader caches its result by file name and marks it
 * DontDestroyOnLoad, so later calls and scenes get the same object. A missing resource returns
 * null and is not cached, so it is looked up again on the next call. The OBJ reader handles only
 * v, vt, vn, g and triangle f lines, and mirrors the model on X as it reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace SevenAmulets
{
    // Embedded resources, loaded on demand and cached.
    internal static class Assets
    {
        private const string NS = "SevenAmulets.";

        private static readonly Dictionary<string, Mesh> _meshes = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, Texture2D> _icons = new Dictionary<string, Texture2D>();

        private static string ReadText(string name)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(NS + name))
            {
                // This is null when no resource has that name, and callers pass the null on.
                if (s == null) return null;
                using (var r = new StreamReader(s)) return r.ReadToEnd();
            }
        }

        private static byte[] ReadBytes(string name)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(NS + name))
            {
                if (s == null) return null;
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        // ---------- icons ----------

        internal static Texture2D Icon(string key) { return Png("icon_" + key + ".png"); }

        internal static Texture2D Png(string file)
        {
            Texture2D tex;
            // Textures are cached by full file name, including the "icon_" prefix.
            if (_icons.TryGetValue(file, out tex)) return tex;
            byte[] data = ReadBytes(file);
            if (data == null) return null;
            // LoadImage replaces the 2x2 size with the image's own size.
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true) { name = "SA_" + file };
            tex.LoadImage(data);
            tex.wrapMode = TextureWrapMode.Clamp;
            UnityEngine.Object.DontDestroyOnLoad(tex);
            _icons[file] = tex;
            return tex;
        }

        // ---------- meshes ----------

        internal static Mesh Medallion(string key) { return Obj("Medallion_" + key + ".obj", false); }

        // singleSubmesh: merge back for single-material use, e.g. the salt.
        internal static Mesh Obj(string file, bool singleSubmesh)
        {
            Mesh mesh;
            if (_meshes.TryGetValue(file, out mesh)) return mesh;
            string text = ReadText(file);
            if (text == null) return null;

            var pos = new List<Vector3>(); var uv = new List<Vector2>();
            var nrm = new List<Vector3>();
            var outPos = new List<Vector3>(); var outNrm = new List<Vector3>();
            var outUv = new List<Vector2>();
            // Both default groups exist before parsing starts. Faces that come before any g line
            // go to gold, and the two-submesh path always finds both keys.
            var subs = new Dictionary<string, List<int>> { {"gold", new List<int>()}, {"crystal", new List<int>()} };
            string current = "gold";

            var inv = CultureInfo.InvariantCulture;
            // Trim also strips the carriage return that Windows line endings leave behind.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                string[] p = line.Split(' ');
                switch (p[0])
                {
                    case "v":  pos.Add(new Vector3(float.Parse(p[1], inv), float.Parse(p[2], inv), float.Parse(p[3], inv))); break;
                    case "vt": uv.Add(new Vector2(float.Parse(p[1], inv), float.Parse(p[2], inv))); break;
                    case "vn": nrm.Add(new Vector3(float.Parse(p[1], inv), float.Parse(p[2], inv), float.Parse(p[3], inv))); break;
                    case "g":
                        // A group other than gold or crystal gets its own list, but it only
                        // reaches the mesh when singleSubmesh merges every group.
                        current = p[1];
                        if (!subs.ContainsKey(current)) subs[current] = new List<int>();
                        break;
                    case "f":
                    {
                        // Only the first three corners of each f line are read, so faces must
                        // already be triangles.
                        var tri = new int[3];
                        for (int k = 0; k < 3; k++)
                        {
                            string[] vtag = p[k + 1].Split('/');
                            // OBJ indices start at 1, so 1 is subtracted from each. A missing vt
                            // gives a zero UV, and a missing vn gives a forward normal.
                            int vi = int.Parse(vtag[0]) - 1;
                            // In the v//n form the texture slot is empty, so ti becomes -1.
                            int ti = vtag.Length > 1 && vtag[1].Length > 0 ? int.Parse(vtag[1]) - 1 : -1;
                            int ni = vtag.Length > 2 ? int.Parse(vtag[2]) - 1 : -1;
                            // Negate X on positions and normals.
                            Vector3 wp = pos[vi]; wp.x = -wp.x;
                            Vector3 wn = ni >= 0 ? nrm[ni] : Vector3.forward;
                            wn.x = -wn.x;
                            outPos.Add(wp);
                            outNrm.Add(wn);
                            outUv.Add(ti >= 0 ? uv[ti] : Vector2.zero);
                            // Every face corner gets its own new vertex and none are shared, so
                            // the vertex count is three times the triangle count.
                            tri[k] = outPos.Count - 1;
                        }
                        // Mirroring flips the winding: (0, 1, 2) -> (0, 2, 1)
                        subs[current].Add(tri[0]); subs[current].Add(tri[2]); subs[current].Add(tri[1]);
                        break;
                    }
                }
            }

            mesh = new Mesh { name = file.Replace(".obj", "") };
            // UInt32 indices allow more than 65535 vertices, and unshared corners pass that at
            // 21846 triangles.
            mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(outPos); mesh.SetNormals(outNrm); mesh.SetUVs(0, outUv);
            if (singleSubmesh)
            {
                var all = new List<int>();
                // The groups are appended in dictionary order into the single submesh 0.
                foreach (var kv in subs) all.AddRange(kv.Value);
                mesh.subMeshCount = 1;
                mesh.SetTriangles(all, 0);
            }
            else
            {
                mesh.subMeshCount = 2;
                // Gold goes into submesh 0 and crystal into submesh 1. Elsewhere the medallion's
                // second material is taken as its gem material.
                mesh.SetTriangles(subs["gold"], 0);
                mesh.SetTriangles(subs["crystal"], 1);
            }
            mesh.RecalculateBounds();
            // Tangents are computed only after normals and UVs are set, since they are derived
            // from both.
            mesh.RecalculateTangents();
            UnityEngine.Object.DontDestroyOnLoad(mesh);
            _meshes[file] = mesh;
            return mesh;
        }
    }
}
