/*
 * Loads the pod's art from resources embedded in the assembly. A gzip-compressed mesh bundle is
 * read into a name-keyed mesh dictionary, the frame mesh is then split into opaque and glass parts
 * by UV region, and a PNG palette is decoded into a texture. Load must run before anything reads
 * Meshes or Palette. Read errors are logged rather than thrown, so callers may find keys missing
 * or Palette null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ShipMedbay
{
    internal static class Art
    {
        internal const float Height = 2.84f, HalfWidth = 0.6f, ConsoleOut = 0.7f, Back = -0.5f, Front = 0.5f;
        internal const float InnerHalf = 0.44f, InnerBack = -0.41f, RingLow = 0.25f, RingHigh = 2.35f;
        internal static readonly Vector3 Console = new Vector3(-HalfWidth - 0.02f, 1.25f, 0.42f);

        /// <summary>
        /// Keyed by the name stored in the bundle. After SplitGlass succeeds, "Frame" holds only
        /// the non-glass triangles and "Glass" holds the rest.
        /// </summary>
        internal static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        internal static Texture2D Palette;

        /// <summary>
        /// Errors are caught and logged so a bad bundle cannot abort plugin startup. Meshes read
        /// before the failure stay in the dictionary.
        /// </summary>
        internal static void Load()
        {
            try
            {
                ReadMeshes(Res("medbay.bin"));
                Palette = Tex("palette");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Ship Medbay: art failed to load: " + e);
            }
            // Each required name is reported separately, whatever the cause: an absent resource, a
            // bad header, truncation or a bundle without that mesh.
            foreach (var need in new[] { "Frame", "Glow", "Ring", "RingGlow" })
            {
                if (!Meshes.ContainsKey(need)) Plugin.Log.LogError("Ship Medbay: mesh " + need + " missing from medbay.bin.");
            }
        }

        /// <summary>
        /// Resource names carry the namespace prefix. The result is null when no such resource
        /// exists, and both callers check for that.
        /// </summary>
        private static Stream Res(string name) { return typeof(Art).Assembly.GetManifestResourceStream("ShipMedbay." + name); }

        /// <summary>
        /// Layout: a four-byte ASCII tag, an int32 mesh count, then for each mesh a length-prefixed
        /// UTF-8 name, int32 vertex and index counts, eight floats per vertex (position, normal,
        /// uv) and 16-bit indices.
        /// </summary>
        private static void ReadMeshes(Stream s)
        {
            if (s == null) { Plugin.Log.LogError("Ship Medbay: medbay.bin is missing."); return; }
            using (s)
            using (var gz = new GZipStream(s, CompressionMode.Decompress))
            using (var r = new BinaryReader(gz))
            {
                // Returning here leaves the using blocks and skips SplitGlass, so no partial split
                // happens on a wrong header.
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "BBD1") { Plugin.Log.LogError("Ship Medbay: medbay.bin isn't BBD1."); return; }
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    string name = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                    int verts = r.ReadInt32(), tris = r.ReadInt32();
                    var v = new Vector3[verts]; var nm = new Vector3[verts]; var uv = new Vector2[verts];
                    for (int j = 0; j < verts; j++)
                    {
                        v[j] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        nm[j] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        uv[j] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    }
                    var t = new int[tris];
                    // Indices are stored as unsigned 16-bit values, so each mesh can address at
                    // most 65536 vertices.
                    for (int j = 0; j < tris; j++) t[j] = r.ReadUInt16();
                    var m = new Mesh { name = "ShipMedbay." + name, vertices = v, normals = nm, uv = uv, triangles = t };
                    m.RecalculateBounds();
                    m.RecalculateTangents();
                    // Passing true frees the CPU-side copy and makes the mesh unreadable from
                    // script. Frame stays readable because SplitGlass reads its uv and triangles
                    // next.
                    m.UploadMeshData(name != "Frame");
                    Meshes[name] = m;
                }
            }
            SplitGlass();
        }

        /// <summary>
        /// A triangle goes to glass only when all three vertices have both UV coordinates in [0.25,
        /// 0.5]. For example, uvs (0.3,0.4), (0.25,0.5) and (0.45,0.26) go to glass, but one vertex
        /// at x 0.51 keeps the whole triangle in the frame.
        /// </summary>
        private static void SplitGlass()
        {
            if (!Meshes.TryGetValue("Frame", out var frame)) return;
            var uv = frame.uv;
            bool InCell(int n) { return uv[n].x >= 0.25f && uv[n].x <= 0.5f && uv[n].y >= 0.25f && uv[n].y <= 0.5f; }
            var t = frame.triangles;
            var keep = new List<int>(t.Length); var glass = new List<int>();
            for (int i = 0; i < t.Length; i += 3)
            {
                var dst = InCell(t[i]) && InCell(t[i + 1]) && InCell(t[i + 2]) ? glass : keep;
                dst.Add(t[i]); dst.Add(t[i + 1]); dst.Add(t[i + 2]);
            }
            // With no glass triangles, Frame stays the original readable mesh and no Glass entry
            // is added.
            if (glass.Count == 0) return;
            Meshes["Frame"] = Sub(frame, keep, "Frame");
            Meshes["Glass"] = Sub(frame, glass, "Glass");
        }

        /// <summary>
        /// Builds a compact mesh holding only the vertices the given indices use, in first-use
        /// order. For example, indices [5,9,5] give vertices [v5,v9] and indices [0,1,0].
        /// </summary>
        private static Mesh Sub(Mesh src, List<int> tris, string name)
        {
            var v = src.vertices; var nm = src.normals; var uv = src.uv;
            var map = new Dictionary<int, int>();
            var vs = new List<Vector3>(); var ns = new List<Vector3>(); var us = new List<Vector2>();
            var idx = new int[tris.Count];
            for (int i = 0; i < tris.Count; i++)
            {
                if (!map.TryGetValue(tris[i], out var l)) { l = vs.Count; map[tris[i]] = l; vs.Add(v[tris[i]]); ns.Add(nm[tris[i]]); us.Add(uv[tris[i]]); }
                idx[i] = l;
            }
            var m = new Mesh { name = "ShipMedbay." + name };
            m.SetVertices(vs); m.SetNormals(ns); m.SetUVs(0, us); m.triangles = idx;
            m.RecalculateBounds(); m.RecalculateTangents();
            m.UploadMeshData(true);
            return m;
        }

        /// <summary>
        /// The stream is copied into a byte array because LoadImage takes bytes. The 2x2 size is a
        /// placeholder that LoadImage replaces. Passing false keeps the texture readable.
        /// </summary>
        private static Texture2D Tex(string name)
        {
            using (var s = Res(name + ".png"))
            {
                if (s == null) { Plugin.Log.LogError("Ship Medbay: texture " + name + " is missing."); return null; }
                var ms = new MemoryStream(); s.CopyTo(ms);
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "ShipMedbay." + name, wrapMode = TextureWrapMode.Repeat, anisoLevel = 4 };
                t.LoadImage(ms.ToArray(), false);
                t.filterMode = FilterMode.Trilinear;
                return t;
            }
        }
    }
}
