/*
 * Loads the board's embedded art into shared static fields: meshes from a gzip-compressed binary
 * file, PNG textures and 16-bit PCM WAV sounds, alongside fixed layout constants for the board.
 * Load reads the meshes first, then each texture and clip in turn, so an exception partway through
 * is logged and leaves every later asset unset. Missing resources are logged and give null fields
 * rather than exceptions. Afterwards, five required mesh names are checked in Meshes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BountyBoard
{
    internal static class Art
    {
        private static Stream Res(string name)
        {
            // Names get the namespace prefix, so "wood.png" resolves to "BountyBoard.wood.png";
            // the result is null when no such resource exists.
            return typeof(Art).Assembly.GetManifestResourceStream("BountyBoard." + name);
        }

        internal static void Load()
        {
            try
            {
                ReadMeshes(Res("board.bin"));
                Wood = Tex("wood");
                Cork = Tex("cork");
                Paper = Tex("paper");
                StampPaid = Tex("stamp_paid");
                StampVoid = Tex("stamp_void");
                Stamp = Wav(Res("stamp.wav"), "BountyBoard_stamp");
                Chime = Wav(Res("chime.wav"), "BountyBoard_chime");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Bounty Board: art failed to load: " + e);
            }

            // This check runs even after a failed load, so each missing mesh is reported by name.
            foreach (string n in new[] { "Frame", "Cork", "Card", "Header", "Pin" })
            {
                if (!Meshes.ContainsKey(n))
                {
                    Plugin.Log.LogError("Bounty Board: mesh " + n + " missing from board.bin.");
                }
            }
        }

        private static void ReadMeshes(Stream s)
        {
            if (s == null) { Plugin.Log.LogError("Bounty Board: board.bin is missing."); return; }
            using (s)
            using (var gz = new System.IO.Compression.GZipStream(s, System.IO.Compression.CompressionMode.Decompress))
            using (var r = new BinaryReader(gz))
            {
                // The layout is a 4-byte ASCII tag and an int32 mesh count. Each mesh then has a
                // length-prefixed UTF-8 name, int32 vertex and index counts, eight little-endian
                // floats per vertex (position, normal, uv) and unsigned 16-bit indices.
                string magic = System.Text.Encoding.ASCII.GetString(r.ReadBytes(4));
                if (magic != "BBD1") { Plugin.Log.LogError("Bounty Board: board.bin isn't BBD1."); return; }
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    string name = System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                    int vc = r.ReadInt32();
                    int ic = r.ReadInt32();
                    var v = new Vector3[vc]; var nm = new Vector3[vc]; var uv = new Vector2[vc];
                    for (int k = 0; k < vc; k++)
                    {
                        v[k] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        nm[k] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        uv[k] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    }
                    var tris = new int[ic];
                    // Because indices are 16-bit, one mesh can address at most 65536 vertices.
                    for (int k = 0; k < ic; k++) { tris[k] = r.ReadUInt16(); }
                    var m = new Mesh { name = "BountyBoard." + name, vertices = v, normals = nm, uv = uv, triangles = tris };
                    // Bounds and tangents must be computed before UploadMeshData(true), which
                    // makes the mesh no longer readable from script.
                    m.RecalculateBounds(); m.RecalculateTangents(); m.UploadMeshData(true);
                    // A repeated name replaces the earlier mesh.
                    Meshes[name] = m;
                }
            }
        }

        private static Texture2D Tex(string name)
        {
            using (Stream s = Res(name + ".png"))
            {
                if (s == null) { Plugin.Log.LogError("Bounty Board: texture " + name + " is missing."); return null; }
                var ms = new MemoryStream(); s.CopyTo(ms);
                // LoadImage replaces the 2x2 size with the PNG's own dimensions; mipmaps are
                // enabled for the trilinear filter set below.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "BountyBoard." + name, wrapMode = TextureWrapMode.Clamp, anisoLevel = 4 };
                ImageConversion.LoadImage(t, ms.ToArray(), false);
                t.filterMode = FilterMode.Trilinear;
                return t;
            }
        }

        private static AudioClip Wav(Stream s, string name)
        {
            if (s == null) { Plugin.Log.LogError("Bounty Board: sound " + name + " is missing."); return null; }
            using (s)
            using (var r = new BinaryReader(s))
            {
                // RIFF header: skip 12 bytes, then walk chunks until "fmt " and
                // "data".
                r.ReadBytes(12);
                int channels = 1, rate = 44100, bits = 16;
                byte[] pcm = null;
                // The loop stops once fewer than 8 bytes remain, too few for another chunk id and
                // size.
                while (r.BaseStream.Position < r.BaseStream.Length - 8)
                {
                    string id = System.Text.Encoding.ASCII.GetString(r.ReadBytes(4));
                    int size = r.ReadInt32();
                    if (id == "fmt ")
                    {
                        // Fields are read in file order: the skipped format tag, channels, sample
                        // rate, then the skipped byte rate and block align, then bits per sample.
                        // Bytes past the first 16 are skipped.
                        r.ReadInt16();
                        channels = r.ReadInt16();
                        rate = r.ReadInt32();
                        r.ReadInt32();
                        r.ReadInt16();
                        bits = r.ReadInt16();
                        if (size > 16)
                        {
                            r.ReadBytes(size - 16);
                        }
                    }
                    else if (id == "data")
                    {
                        pcm = r.ReadBytes(size);
                        break;
                    }
                    else
                    {
                        // Unknown chunks are skipped by their declared size.
                        r.ReadBytes(size);
                    }
                }
                // Only the bit depth is checked, not the format tag.
                if (pcm == null || bits != 16)
                {
                    Plugin.Log.LogError("Bounty Board: sound " + name + " isn't 16-bit PCM.");
                    return null;
                }
                int count = pcm.Length / 2;
                var data = new float[count];
                // Each little-endian sample is divided by 32768 to fall in [-1, 1): 16384 gives
                // 0.5, and -32768 gives -1.
                for (int i = 0; i < count; i++) { data[i] = BitConverter.ToInt16(pcm, i * 2) / 32768f; }
                // Length is in frames: 88200 data bytes in stereo make 44100 samples and 22050
                // frames, half a second at 44100 Hz.
                var clip = AudioClip.Create(name, count / channels, channels, rate, false);
                clip.SetData(data, 0);
                return clip;
            }
        }

        // The board's frame, in board-local space.
        internal const float FrameW = 1.2f, FrameH = 0.8f, BoardD = 0.045f, CorkZ = 0.028f;
        // The margin kept clear round the frame.
        internal static readonly Vector2 Inset = new Vector2(0.05f, 0.05f);
        // How deep in front of the wall must be free of interact triggers.
        internal const float InsetMax = 0.3f;
        // A standing player's height and radius.
        internal const float PlayerH = 1.8f, PlayerR = 0.35f;
        internal const float CardW = 0.29f, CardH = 0.40f, HeadW = 0.70f, HeadH = 0.095f;
        // Fixed card slots on the board.
        internal static readonly Vector3[] Cards = new[]
        {
            new Vector3(+0.375f, 0.345f, 2.2f),
            new Vector3( 0.000f, 0.335f,-1.4f),
            new Vector3(-0.375f, 0.350f, 1.0f),
        };
        // The header's place on the board.
        internal static readonly Vector3 Head = new Vector3(0f, 0.665f, -0.4f);

        /// <summary>
        /// These are set by Load and stay null if their resource is missing or an earlier step
        /// threw.
        /// </summary>
        internal static Texture2D Wood, Cork, Paper, StampPaid, StampVoid;
        internal static AudioClip Stamp, Chime;
        /// <summary>
        /// Keys are the names stored in board.bin, without the "BountyBoard." prefix given to
        /// Mesh.name.
        /// </summary>
        internal static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
    }
}
