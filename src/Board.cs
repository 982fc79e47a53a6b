using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace BountyBoard;

/// <summary>The wall board, built as plain objects under the ship's elevator transform
/// so it rides with the ship. Card faces are drawn on UNPARENTED canvases far out of view,
/// rendered through a camera into textures and set on copies of an HDRP material the
/// ship already wears for its fixtures.</summary>
internal static class Board
{
    private static readonly Vector3 FaceSpot = new Vector3(0f, 3300f, 0f);
    private const int Layer = 5;
    private const int FaceW = 512;
    private const float FaceH = FaceW * Art.CardH / Art.CardW;
    private static readonly Color Ink = new Color(0.11f, 0.11f, 0.15f);
    private static readonly Color Red = new Color(0.55f, 0.07f, 0.05f);

    internal static GameObject Root;
    internal static string Where = "";
    private static Vector3 _builtPos, _builtNormal;
    private static readonly MeshRenderer[] _cards = new MeshRenderer[3];
    private static MeshRenderer _head;
    private static AudioSource _audio;
    private static readonly Texture2D[] _faceTex = new Texture2D[4];
    private static readonly string[] _faceKey = new string[4];
    private static readonly string[] _wantKey = new string[4];
    private static readonly List<Material> _materials = new List<Material>();
    internal static bool Built => Root != null;

    internal static void Remove()
    {
        if (Root != null) GameObject.Destroy(Root);
        Root = null;
        // The board's own materials go with it, even when its objects went with an old ship.
        foreach (Material m in _materials) GameObject.Destroy(m);
        _materials.Clear();
        for (int s = 0; s < 4; s++)
        {
            // Clearing the keys makes the next build redraw all four faces, even if the contracts
            // are unchanged.
            _faceKey[s] = null;
            if (_faceTex[s] != null) GameObject.Destroy(_faceTex[s]);
            _faceTex[s] = null;
        }
    }

    // ---- feedback: a stamp and a chime when a contract is settled ----
    private static float _chimeAt = -1f;
    private static CardState[] _shownStates = Array.Empty<CardState>();

    /// <summary>A fresh contract block landed. Diff against what we had drawn and,
    /// for each contract settled since, stamp it and say so on the HUD.</summary>
    internal static void Received(BoardState s)
    {
        // Diffs only within the same non-zero day. A new day, or day 0, just becomes the new
        // baseline with no stamp or tip. Cards are matched by index, and only the prefix both
        // lists share is compared.
        if (s.Day != 0 && s.Day == _shownDay)
            for (int i = 0; i < s.Cards.Count && i < _shownStates.Length; i++)
            {
                Contract c = s.Cards[i];
                // Only a change from Open to settled counts, so a card already settled on arrival,
                // or settled twice, never stamps again.
                if (_shownStates[i] == CardState.Open && c.State != CardState.Open)
                {
                    if (c.State == CardState.Paid) { PlayStamp(); Tip("CONTRACT PAID", $"{c.Title}: +${c.Reward}"); }
                    else Tip("CONTRACT VOID", c.Title);
                }
            }
        _shownDay = s.Day;
        _shownStates = s.Cards.Select(c => c.State).ToArray();
    }

    private static void Tip(string head, string body)
    {
        if (!Plugin.Tips.Value || HUDManager.Instance == null || !Store.Unlocked) return;
        // A failure inside the HUD call is swallowed, so a tip can never break the state update
        // that follows.
        try { HUDManager.Instance.DisplayTip(head, body); } catch (Exception) { }
    }

    private static void PlayStamp()
    {
        if (_audio == null || Art.Stamp == null) return;
        _audio.PlayOneShot(Art.Stamp, 0.9f * Plugin.Volume.Value);
        // Only one chime is pending at a time. A second stamp within 0.32 s moves it later, so
        // only one chime sounds.
        _chimeAt = Time.time + 0.32f;   // the chime, a breath later
    }

    /// <summary>Keep the board in step with the ship and the day.</summary>
    internal static void Tick()
    {
        BoardState s = Contracts.State;
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null || sor.elevatorTransform == null) return;

        if (!s.HasSpot) { if (Built) Remove(); return; }

        // Where the host's wall is, relative to the ship. A moved wall means a new
        // broadcast: drop our copy and let it pin to the new spot.
        if (!Built || (s.Pos - _builtPos).sqrMagnitude > 1e-6f || (s.Normal - _builtNormal).sqrMagnitude > 1e-6f)
            Build(sor, s);
        // Build can leave the board unbuilt (shared meshes not loaded), and then it is retried on
        // every tick.
        if (!Built) return;

        if (_chimeAt > 0f && Time.time >= _chimeAt)
        {
            _chimeAt = -1f;
            if (Art.Chime != null) _audio.PlayOneShot(Art.Chime, 0.8f * Plugin.Volume.Value);
        }

        // The day number is left out of the header key, so the header is redrawn only when the
        // moon changes or the board moves between day 0 and a landed day.
        _wantKey[3] = s.Day == 0 ? "none" : "day|" + s.Moon;
        for (int i = 0; i < 3; i++)
        {
            Contract c = i < s.Cards.Count ? s.Cards[i] : null;
            // The key holds every contract field the card prints, plus the day, which seeds the
            // paper and stamp. A null key leaves that slot's old texture in place while the card
            // is hidden.
            _wantKey[i] = c == null ? null
                : $"{s.Day}|{c.Kind}|{c.Target}|{c.Need}|{c.Reward}|{c.Deadline}|{c.State}|{c.Progress}";
            _cards[i].gameObject.SetActive(c != null);
        }
        // Redraw only a face that changed.
        for (int slot = 0; slot < 4; slot++)
        {
            if (_wantKey[slot] == null || _wantKey[slot] == _faceKey[slot]) continue;
            _faceKey[slot] = _wantKey[slot];
            Texture2D old = _faceTex[slot];
            // s.Cards[slot] is in range here, because a card key is non-null only when the slot
            // index is below Cards.Count.
            _faceTex[slot] = slot == 3 ? RenderHeader(s) : RenderCard(s.Cards[slot], s.Day, slot);
            SetMap((slot == 3 ? _head : _cards[slot]).sharedMaterial, _faceTex[slot]);
            // The old texture is destroyed only after the material points at the new one, so the
            // material never holds a destroyed texture.
            if (old != null) GameObject.Destroy(old);
            // Only one face is drawn per call, so after a build the four faces fill in over four
            // ticks and show plain paper until then. It also means only one face canvas exists at
            // a time, so faces sharing FaceSpot and Layer never appear in each other's shot.
            break;   // one face per tick keeps the frame cost flat
        }
    }

    private static void Build(StartOfRound sor, BoardState s)
    {
        // Remove also drops the face textures, so a rebuilt board starts from the paper texture
        // Mat assigns.
        Remove();
        if (!Art.Meshes.ContainsKey("Frame")) return;   // shared parts not loaded yet

        Transform ship = sor.elevatorTransform;
        GameObject board = new GameObject("BountyBoard.Board");
        board.transform.SetParent(ship, worldPositionStays: false);
        Vector3 n = s.Normal.normalized;
        // LookRotation points the board's +z out of the wall along the normal. Card and pin
        // offsets in +z therefore stand proud of the face.
        Quaternion rot = Quaternion.LookRotation(n, Vector3.up);
        board.transform.localRotation = rot;
        // Hang it flush on the wall, its pivot shifted along the face's own frame.
        board.transform.localPosition = s.Pos + n * 0.004f - rot * new Vector3(0f, 0.4f, 0f);

        Material src = LitSource(sor);
        Part(board.transform, "Frame", Art.Meshes["Frame"], Mat(src, "Frame", Art.Wood, Color.white, 0.25f), Vector3.zero, 0f);
        Part(board.transform, "Cork", Art.Meshes["Cork"], Mat(src, "Cork", Art.Cork, Color.white, 0.05f), Vector3.zero, 0f);

        Material[] pin = new[] { new Color(0.7f, 0.05f, 0.04f), new Color(0.85f, 0.65f, 0.05f), new Color(0.08f, 0.25f, 0.7f) }
            .Select((c, i) => Mat(src, "Pin" + i, null, c, 0.65f)).ToArray();
        for (int i = 0; i < 3; i++)
        {
            Vector3 p = Art.Cards[i];
            GameObject g = Part(board.transform, "Card" + i, Art.Meshes["Card"], Mat(src, "Card" + i, Art.Paper, Color.white, 0.1f),
                new Vector3(p.x, p.y, 0.0286f), -p.z);
            _cards[i] = g.GetComponent<MeshRenderer>();
            Part(g.transform, "Pin", Art.Meshes["Pin"], pin[i], new Vector3(0f, 0.172f, 0.0012f), 0f);
        }
        Vector3 hp = Art.Head;
        GameObject head = Part(board.transform, "Header", Art.Meshes["Header"], Mat(src, "Header", Art.Paper, Color.white, 0.1f),
            new Vector3(hp.x, hp.y, 0.0286f), -hp.z);
        _head = head.GetComponent<MeshRenderer>();
        // The two header pins take colours 0 and 2. The pin at side -0.32 is placed at x = +0.32,
        // because x is -side.
        foreach (float side in new[] { -0.32f, 0.32f })
            Part(head.transform, "Pin", Art.Meshes["Pin"], pin[side < 0 ? 0 : 2],
                new Vector3(-side, 0.0195f, 0.0012f), 0f);

        _audio = board.AddComponent<AudioSource>();
        _audio.playOnAwake = false;
        // Fully 3D with linear rolloff: full volume within 2 m, silent past 28 m.
        _audio.spatialBlend = 1f;
        _audio.rolloffMode = AudioRolloffMode.Linear;
        _audio.minDistance = 2f;
        _audio.maxDistance = 28f;
        _audio.dopplerLevel = 0f;
        // Routes through the ship's 3D mixer group when the ship has one.
        if (sor.ship3DAudio != null) _audio.outputAudioMixerGroup = sor.ship3DAudio.outputAudioMixerGroup;

        // Root and the built pose are set last. Tick compares against them to decide whether to
        // rebuild.
        Root = board;
        _builtPos = s.Pos;
        _builtNormal = s.Normal;
        Plugin.Debug($"board up at ship {s.Pos} facing {s.Normal}");
    }

    private static GameObject Part(Transform parent, string name, Mesh mesh, Material mat, Vector3 local, float zDeg)
    {
        GameObject p = new GameObject(name);
        p.transform.SetParent(parent, worldPositionStays: false);
        p.transform.localPosition = local;
        p.transform.localRotation = Quaternion.Euler(0f, 0f, zDeg);
        p.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer r = p.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        return p;
    }

    // ---- materials ----

    /// <summary>Any HDRP/Lit material, so the board catches the same light as the
    /// ship's own fixtures. Prefers the materials of the ship's monitor.</summary>
    private static Material LitSource(StartOfRound sor)
    {
        if (sor.mapScreen != null && sor.mapScreen.mesh != null)
        {
            Material[] ms = sor.mapScreen.mesh.sharedMaterials;
            // Skips the screen's own display material slot and keeps Lit but not Unlit shaders.
            Material hit = ms.Where((m, i) => i != sor.mapScreen.materialIndex && m != null && m.shader != null
                && m.shader.name.Contains("Lit") && !m.shader.name.Contains("Unlit")).FirstOrDefault();
            if (hit != null) return hit;
        }
        Material any = sor.elevatorTransform.GetComponentsInChildren<MeshRenderer>(true)
            .Select(r => r.sharedMaterial).FirstOrDefault(m => m != null && m.shader != null && m.shader.name == "HDRP/Lit");
        if (any != null) return any;
        Shader fallback = Shader.Find("HDRP/Lit");
        // May return null, in which case Mat falls back to the Standard shader. A material made
        // here is the board's own, and Remove destroys it.
        Material made = fallback != null ? new Material(fallback) : null;
        if (made != null) _materials.Add(made);
        return made;
    }

    private static Material Mat(Material src, string name, Texture tex, Color tint, float smooth)
    {
        // Each part gets its own copy, so setting its colour and maps never touches a material the
        // ship uses. Remove destroys the copies.
        Material m = src != null ? new Material(src) : new Material(Shader.Find("Standard"));
        _materials.Add(m);
        m.name = "BountyBoard." + name;
        // Strip the source's detail maps: its own surface bumps would fight the printed card.
        foreach (string k in new[] { "_NORMALMAP", "_NORMALMAP_TANGENT_SPACE", "_MASKMAP", "_DETAIL_MAP",
            "_EMISSIVE_COLOR_MAP", "_BENTNORMALMAP", "_HEIGHTMAP" }) m.DisableKeyword(k);
        foreach (string p in new[] { "_NormalMap", "_MaskMap", "_DetailMap", "_EmissiveColorMap",
            "_BentNormalMap", "_HeightMap" }) if (m.HasProperty(p)) m.SetTexture(p, null);
        if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
        if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
        SetMap(m, tex);
        return m;
    }

    private static void SetMap(Material mat, Texture tex)
    {
        if (mat == null) return;
        // Sets both the HDRP and built-in map names, so either fallback shader shows the texture.
        // A null texture (the pins) clears the map.
        if (mat.HasProperty("_BaseColorMap")) mat.SetTexture("_BaseColorMap", tex);
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
    }

    // ---- faces: rendered through a camera into a texture ----

    private static TMP_FontAsset Font()
    {
        StartOfRound sor = StartOfRound.Instance;
        if (sor != null && sor.screenLevelDescription != null && sor.screenLevelDescription.font != null)
            return sor.screenLevelDescription.font;
        Terminal t = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (t != null && t.screenText != null && t.screenText.textComponent != null)
            return t.screenText.textComponent.font;
        return TMP_Settings.defaultFontAsset;
    }

    private sealed class FaceCanvas
    {
        internal GameObject Root;
        internal Camera Cam;
        internal RenderTexture Rt;
        internal Transform Canvas;
        internal int W, H;
    }

    private static FaceCanvas Begin(int w, int h)
    {
        FaceCanvas k = new FaceCanvas { W = w, H = h };
        k.Rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
        k.Rt.Create();
        k.Root = new GameObject("BountyBoard.Face") { layer = Layer };
        k.Root.transform.position = FaceSpot;
        Camera cam = k.Cam = k.Root.AddComponent<Camera>();
        // Disabled so it renders only when End calls Render, never on its own each frame.
        cam.enabled = false;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0.90f, 0.86f, 0.76f);
        // Layer 5 is Unity's UI layer. The camera sees only the face objects parked at FaceSpot.
        cam.cullingMask = 1 << Layer;
        cam.orthographic = true;
        cam.orthographicSize = 1f;
        cam.nearClipPlane = 0.01f;
        cam.farClipPlane = 10f;
        cam.targetTexture = k.Rt;
        // HDRP needs its additional data, or the clear colour is not applied
        var hd = k.Root.AddComponent<HDAdditionalCameraData>();
        hd.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
        hd.backgroundColorHDR = cam.backgroundColor;
        // A zero mask keeps every HDRP volume from affecting the face render.
        hd.volumeLayerMask = 0;

        GameObject cg = new GameObject("Canvas") { layer = Layer };
        cg.transform.SetParent(k.Root.transform, worldPositionStays: false);
        Canvas cv = cg.AddComponent<Canvas>();
        cv.renderMode = RenderMode.ScreenSpaceCamera;
        cv.worldCamera = cam;
        cv.planeDistance = 1f;
        CanvasScaler sc = cg.AddComponent<CanvasScaler>();
        sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // With the reference resolution equal to the texture size, canvas units are texture
        // pixels.
        sc.referenceResolution = new Vector2(w, h);
        k.Canvas = cg.transform;
        return k;
    }

    private static Texture2D End(FaceCanvas k, string name)
    {
        // Every object under the face, whatever created it, is put on the camera's layer before
        // the shot.
        foreach (Transform tr in k.Root.GetComponentsInChildren<Transform>(true)) tr.gameObject.layer = Layer;
        // Layout and text meshes are built now, because the render happens in this same call
        // rather than at the frame's end.
        Canvas.ForceUpdateCanvases();
        foreach (var t in k.Root.GetComponentsInChildren<TextMeshProUGUI>()) t.ForceMeshUpdate();
        k.Cam.Render();
        k.Cam.Render();
        RenderTexture prev = RenderTexture.active;
        // ReadPixels reads from the active render texture, so it is swapped in and restored after.
        RenderTexture.active = k.Rt;
        // Mipmapped, with Apply(true) building the mips, so trilinear filtering has levels to
        // blend.
        Texture2D tex = new Texture2D(k.W, k.H, TextureFormat.RGB24, true)
            { name = name, filterMode = FilterMode.Trilinear, anisoLevel = 8, wrapMode = TextureWrapMode.Clamp };
        tex.ReadPixels(new Rect(0, 0, k.W, k.H), 0, 0);
        tex.Apply(true);
        RenderTexture.active = prev;
        k.Cam.targetTexture = null;
        k.Rt.Release();
        UnityEngine.Object.Destroy(k.Rt);
        UnityEngine.Object.Destroy(k.Root);
        // The texture returned belongs to the caller. Tick destroys it when a new face replaces
        // it.
        return tex;
    }

    /// <summary>Aged-paper backing: same scuffs, different crop each card.</summary>
    private static void Paper(FaceCanvas k, int seed, float aspect)
    {
        // A fixed seed means the same card redraws with the same backing.
        System.Random r = new System.Random(seed);
        GameObject pg = new GameObject("Paper", typeof(RectTransform)) { layer = Layer };
        pg.transform.SetParent(k.Canvas, worldPositionStays: false);
        RectTransform pr = (RectTransform)pg.transform;
        pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 0.5f);
        // 12% oversize keeps the corners covered under the tilt of up to 2 degrees.
        pr.sizeDelta = new Vector2(k.W * 1.12f, k.H * 1.12f);
        // Pinned on a little tilted: nothing square about it
        pr.localRotation = Quaternion.Euler(0f, 0f, (float)(r.NextDouble() * 4.0 - 2.0));
        RawImage img = pg.AddComponent<RawImage>();
        img.texture = Art.Paper;
        float cropW = 0.55f + 0.2f * (float)r.NextDouble();
        // For a card (aspect 706/512 ≈ 1.38), a crop width of 0.55 gives height 0.76, and 0.75
        // would give 1.03, capped to 0.98.
        float cropH = Mathf.Min(0.98f, cropW * aspect);                 // by the face's aspect
        bool flip = r.Next(2) == 0;
        float dx = (float)r.NextDouble() * (1f - cropW);
        float dy = (float)r.NextDouble() * (1f - cropH);
        // A negative width mirrors the crop horizontally, starting from its right edge at dx + cropW.
        img.uvRect = flip ? new Rect(dx + cropW, dy, -cropW, cropH) : new Rect(dx, dy, cropW, cropH);
        img.raycastTarget = false;
    }

    private static TextMeshProUGUI Text(Transform c, string text, float size, Color col, TextAlignmentOptions align,
        float y, float w, float h, float minSize, FontStyles style = FontStyles.Normal)
    {
        GameObject go = new GameObject("Text", typeof(RectTransform)) { layer = Layer };
        go.transform.SetParent(c, worldPositionStays: false);
        var tr = (RectTransform)go.transform;
        tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 1f);
        tr.pivot = new Vector2(0.5f, 1f);
        // y is measured in pixels down from the top edge of the face.
        tr.anchoredPosition = new Vector2(0f, -y);
        tr.sizeDelta = new Vector2(w, h);
        TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
        t.font = Font();
        t.text = text;
        t.fontSize = size;
        t.enableAutoSizing = true;              // never bleeds past the card edge
        t.fontSizeMin = minSize;
        t.fontSizeMax = size;
        t.color = col;
        t.alignment = align;
        t.fontStyle = style;
        t.enableWordWrapping = true;
        t.overflowMode = TextOverflowModes.Truncate;
        t.raycastTarget = false;
        return t;
    }

    private static void Rule(Transform c, float y, float w, Color col)
    {
        GameObject go = new GameObject("Rule", typeof(RectTransform)) { layer = Layer };
        go.transform.SetParent(c, worldPositionStays: false);
        var tr = (RectTransform)go.transform;
        tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 1f);
        tr.pivot = new Vector2(0.5f, 1f);
        tr.anchoredPosition = new Vector2(0f, -y);
        tr.sizeDelta = new Vector2(w, 4f);
        Image i = go.AddComponent<Image>();
        i.color = col;
        i.raycastTarget = false;
    }

    private static Texture2D RenderCard(Contract c, int day, int slot)
    {
        int w = FaceW, h = Mathf.RoundToInt(FaceH);
        FaceCanvas k = Begin(w, h);
        // Example: day 2, slot 1, kind 0 gives seed 62 + 977 = 1039.
        Paper(k, day * 31 + slot * 977 + (int)c.Kind, (float)h / w);
        Transform parent = k.Canvas;

        // A 456 px text column, leaving 28 px margins on a 512 px face.
        float inner = w - 56;
        Text(parent, "THE COMPANY  -  CONTRACT", 24, Red, TextAlignmentOptions.Center, 30, inner, 30, 16, FontStyles.Bold);
        Rule(parent, 66, inner, Red);
        Text(parent, c.Title, 54, Ink, TextAlignmentOptions.Center, 84, inner, 70, 30, FontStyles.Bold);

        Text(parent, c.Task, 40, Ink, TextAlignmentOptions.Top, 176, inner, 250, 24);

        // Progress / outcome strip, above the reward
        Rule(parent, 446, inner * 0.7f, new Color(Ink.r, Ink.g, Ink.b, 0.5f));
        string strip = c.State == CardState.Open ? c.Progress : c.State == CardState.Paid ? "settled" : "not met";
        Text(parent, strip, 32, new Color(0.25f, 0.25f, 0.30f), TextAlignmentOptions.Center, 466, inner, 44, 20, FontStyles.Italic);

        // With h = 706, the reward label sits at 520 px and the amount at 554 px, ending 56 px
        // above the bottom.
        Text(parent, "REWARD", 26, Red, TextAlignmentOptions.Center, h - 186, inner, 34, 18, FontStyles.Bold);
        Text(parent, $"${c.Reward}", 80, Ink, TextAlignmentOptions.Center, h - 152, inner, 96, 40, FontStyles.Bold);

        // Printed stamp across the face once it is settled
        if (c.State != CardState.Open)
        {
            Texture2D stamp = c.State == CardState.Paid ? Art.StampPaid : Art.StampVoid;
            GameObject sg = new GameObject("Stamp", typeof(RectTransform)) { layer = Layer };
            sg.transform.SetParent(parent, worldPositionStays: false);
            RectTransform sr = (RectTransform)sg.transform;
            sr.anchorMin = sr.anchorMax = new Vector2(0.5f, 0.5f);
            var rnd = new System.Random(day * 13 + slot);       // different angle on each card
            sr.anchoredPosition = new Vector2((float)(rnd.NextDouble() * 40 - 20), -40 + (float)(rnd.NextDouble() * 40 - 20));
            // 440.32 by 206.4 px, a 640:300 aspect.
            sr.sizeDelta = new Vector2(w * 0.86f, w * 0.86f * 300f / 640f);
            // A tilt of 8 to 22 degrees, leaning the other way on the middle card.
            sr.localRotation = Quaternion.Euler(0f, 0f, (float)(rnd.NextDouble() * 14 + 8) * (slot == 1 ? -1 : 1));
            RawImage im = sg.AddComponent<RawImage>();
            im.texture = stamp;
            im.color = new Color(1f, 1f, 1f, 0.92f);
            im.raycastTarget = false;
        }
        return End(k, "BountyBoard.Card" + slot);
    }

    private static Texture2D RenderHeader(BoardState s)
    {
        // The header's own aspect; rounds to 139 px.
        int w = 1024, h = Mathf.RoundToInt(w * Art.HeadH / Art.HeadW);
        FaceCanvas k = Begin(w, h);
        Paper(k, s.Day * 7 + 5, (float)h / w);
        Transform parent = k.Canvas;
        Text(parent, "COMPANY BOUNTIES", 64, Red, TextAlignmentOptions.Center, 6, w - 60, 76, 30, FontStyles.Bold);
        Text(parent, s.Day == 0 ? "contracts are pinned when you land" : s.Moon.ToUpperInvariant(), 34, Ink,
            TextAlignmentOptions.Center, 84, w - 60, 46, 18);
        return End(k, "BountyBoard.Header");
    }

    // ---- fitting the board to the ship ----
    /// <summary>A world point to stay clear of, with its radius and a name for the log.</summary>
    private struct Avoid { public Vector3 P; public float R; public string Name; }

    private static void AddAvoid(Component c, float r, string name, List<Avoid> a)
    {
        if (c != null) a.Add(new Avoid { P = c.transform.position, R = r, Name = name });
    }

    // Walls, stood on and not the things standing on them.
    private static int Walls => LayerMask.GetMask("Room", "Colliders", "Default");
    private static int Obstacles => Walls | LayerMask.GetMask("InteractableObject", "PlaceableShipObjects",
        "Props", "Railing", "PlacementBlocker");

    /// <summary>Is there still a wall where the board is hung? A ray back along the
    /// normal must hit within a few centimetres of the spot.</summary>
    private static bool StillWall(StartOfRound sor, BoardState s)
    {
        Transform t = sor.elevatorTransform;
        Vector3 a = t.TransformPoint(s.Pos), n = t.TransformDirection(s.Normal).normalized;
        // The ray starts 0.5 m out and runs 0.6 m, so it reaches at most 0.1 m behind the spot.
        // The hit must lie within 4 cm of the spot's depth.
        return Physics.Raycast(a + n * 0.5f, -n, out var h, 0.6f, Walls, QueryTriggerInteraction.Ignore)
            && Mathf.Abs(Vector3.Dot(h.point - a, n)) < 0.04f;
    }

    private static List<Avoid> AvoidPoints(StartOfRound sor)
    {
        var a = new List<Avoid>();
        AddAvoid(UnityEngine.Object.FindObjectOfType<HangarShipDoor>(), 2.2f, "door", a);
        AddAvoid(UnityEngine.Object.FindObjectOfType<Terminal>(), 1.5f, "terminal", a);
        AddAvoid(UnityEngine.Object.FindObjectOfType<StartMatchLever>(), 1.3f, "lever", a);
        AddAvoid(UnityEngine.Object.FindObjectOfType<ItemCharger>(), 1f, "charger", a);
        foreach (var t in UnityEngine.Object.FindObjectsOfType<ShipTeleporter>()) AddAvoid(t, 1f, "teleporter", a);
        foreach (var s in UnityEngine.Object.FindObjectsOfType<UnlockableSuit>()) AddAvoid(s, 1.1f, "suit rack", a);
        // A gun rack from another mod, found by its type's name.
        foreach (var p in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>())
            if (p != null && p.GetType().Name == "GunRackMount") AddAvoid(p, 1.3f, "gun rack", a);
        var plaque = GameObject.Find("CrewAwards.Plaque");
        if (plaque != null) a.Add(new Avoid { P = plaque.transform.position, R = 1.1f, Name = "plaque" });
        // The ship's screens.
        if (sor.mapScreen != null && sor.mapScreen.mesh != null)
        {
            Bounds b = sor.mapScreen.mesh.bounds;
            a.Add(new Avoid { P = b.center, R = Mathf.Max(b.extents.magnitude + 0.8f, 1.6f), Name = "monitors" });
        }
        if (sor.screenLevelDescription != null)
            a.Add(new Avoid { P = sor.screenLevelDescription.transform.position, R = 1.2f, Name = "monitors" });
        if (sor.securityCameraScreen != null && sor.securityCameraScreen.mesh != null)
        {
            Bounds b = sor.securityCameraScreen.mesh.bounds;
            a.Add(new Avoid { P = b.center, R = 1.2f, Name = "monitors" });
        }
        return a;
    }

    /// <summary>Find a flat wall the board can be hung from: walk each inner wall
    /// along its length, card-width clear of any obstruction, and sit flush on the
    /// nearest face. The whole board sits over one wall (nine cast points, all hitting
    /// near the same depth), opens into the room with room for a player in front,
    /// and clears every fixture the player needs to reach.</summary>
    private static bool FindSpot(StartOfRound sor, out Vector3 pos, out Vector3 normal)
    {
        pos = normal = Vector3.zero;
        Transform t = sor.elevatorTransform;
        Bounds b = sor.shipInnerRoomBounds.bounds;
        int walls = Walls, obstacles = Obstacles;

        // If there is no floor under the room's centre, the bottom of the bounds is used instead.
        float floor = Physics.Raycast(b.center, Vector3.down, out var fh, b.extents.y + 2f, walls, QueryTriggerInteraction.Ignore)
            ? fh.point.y : b.min.y;
        var avoid = AvoidPoints(sor);
        // Widened past the walls on purpose: the bounds end at the bulkhead doors.
        Bounds room = b; room.Expand(0.8f);
        float best = float.NegativeInfinity;
        // How much went wrong, for the log.
        int tried = 0, noWall = 0, notFlat = 0, blocked = 0, tooNear = 0;
        string worst = "";

        foreach (Vector3 a in new[] { t.forward, -t.forward, t.right, -t.right })
        {
            Vector3 hz = new Vector3(a.x, 0f, a.z).normalized;        // the wall's outward normal
            Vector3 along = Vector3.Cross(Vector3.up, hz).normalized; // along the wall
            // Half the room's length along this wall. Candidates step 0.2 m and stay a card width
            // from each end.
            float span = Mathf.Abs(along.x) * b.extents.x + Mathf.Abs(along.z) * b.extents.z;
            // Half the room's depth toward this wall, plus 1.5 m to reach a wall set beyond the
            // bounds.
            float reach = Mathf.Abs(hz.x) * b.extents.x + Mathf.Abs(hz.z) * b.extents.z + 1.5f;
            for (float u = -span + Art.CardW; u <= span - Art.CardW + 1e-4f; u += 0.2f)
                foreach (float ch in new[] { 1.55f, 1.4f, 1.7f })      // prefer eye height
                {
                    tried++;
                    Vector3 from = new Vector3(b.center.x, floor + ch, b.center.z) + along * u;
                    if (!Physics.Raycast(from, hz, out var h, reach, walls, QueryTriggerInteraction.Ignore)
                        || Vector3.Dot(h.normal, -hz) < 0.95f || !room.Contains(h.point)) { noWall++; continue; }
                    Vector3 n = -hz;
                    Quaternion face = Quaternion.LookRotation(n, Vector3.up);
                    if (!Flat(h.point, n, face, walls)) { notFlat++; continue; }  // pilasters and panel edges
                    // The board must go on a surface, not in one, and a player must be able
                    // to stand in front of it.
                    Vector3 centre = h.point + n * (Art.BoardD * 0.5f + 0.001f);
                    Vector3 half = new Vector3(Art.FrameW * 0.5f + Art.Inset.x, Art.FrameH * 0.5f + Art.Inset.y, Art.BoardD * 0.5f);
                    if (Physics.CheckBox(centre, half, face, obstacles, QueryTriggerInteraction.Ignore)) { blocked++; continue; }
                    Vector3 pc = new Vector3(h.point.x, floor + Art.PlayerH + Art.Inset.y, h.point.z) + n * (Art.PlayerR + 0.05f);
                    // A player-sized box standing a player radius plus 5 cm out from the wall must
                    // be clear and inside the room.
                    if (!room.Contains(pc) || Physics.CheckBox(pc, new Vector3(Art.PlayerR, Art.PlayerH * 0.5f, Art.PlayerR), face, obstacles, QueryTriggerInteraction.Ignore)) { blocked++; continue; }
                    // Any interact trigger just ahead of the wall would be covered by the board.
                    bool clips = false;
                    // The mask takes every layer and includes triggers, since interact triggers
                    // are usually trigger colliders.
                    foreach (Collider c in Physics.OverlapBox(h.point + n * (Art.InsetMax * 0.5f),
                        new Vector3(Art.FrameW, Art.FrameH, Art.BoardD) * 0.5f + new Vector3(0f, 0f, Art.InsetMax * 0.5f),
                        face, ~0, QueryTriggerInteraction.Collide))
                        if (c.GetComponentInParent<InteractTrigger>() != null)
                        { clips = true; break; }
                    if (clips) { blocked++; continue; }
                    float dist = 3f; string what = "";
                    foreach (Avoid av in avoid)
                    {
                        // Clearance keeps 0.6 m beyond each radius. Example: the terminal at 1.5 m
                        // needs more than 2.1 m between it and the hit.
                        float d = Vector3.Distance(av.P, h.point) - av.R - 0.6f;
                        if (d < dist) { dist = d; what = av.Name; }
                    }
                    if (dist < 0f) { tooNear++; worst = what; continue; }     // would cover a fixture or its operator
                    // Clearance past 2.5 m adds nothing. Each metre off 1.55 m costs 0.6. Example:
                    // 2.5 m clear at 1.4 m scores 2.41.
                    float score = Mathf.Min(dist, 2.5f) - 0.6f * Mathf.Abs(ch - 1.55f);
                    // A tie never replaces the earlier pick, so 1.55 m wins equal scores because
                    // it is tried first.
                    if (score > best + 1e-4f) { best = score; pos = h.point; normal = n; Where = $"wall facing {n}, {dist:0.0} m clear of the {what}"; }
                }
        }
        Plugin.Debug($"wall probe: {tried} tried, no wall {noWall}, not flat {notFlat}, blocked {blocked}, too near {tooNear} ({worst})");
        if (float.IsNegativeInfinity(best))
        {
            Plugin.Log.LogWarning("Bounty Board: no clear wall for the board yet (probed " + tried +
                ": no wall " + noWall + ", not flat " + notFlat + ", blocked " + blocked + ", too near a fixture " + tooNear + ").");
            return false;
        }
        Plugin.Log.LogInfo("Bounty Board: board on the " + Where);
        // The spot is stored ship-relative, because Build places the board under the elevator
        // transform with local coordinates.
        pos = t.InverseTransformPoint(pos);     // ship-relative, so it rides the elevator cleanly
        normal = t.InverseTransformDirection(normal);
        return true;
    }

    /// <summary>Nine rays across the board's face must all hit the same wall
    /// about as deep, and face into the room.</summary>
    private static bool Flat(Vector3 at, Vector3 n, Quaternion face, int walls)
    {
        for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            {
                // Nine rays at ±0.59 m across and ±0.39 m up, each starting 0.5 m out and reaching
                // 0.3 m behind the spot.
                Vector3 from = at + face * new Vector3(dx * 0.59f, dy * 0.39f, 0f) + n * 0.5f;
                if (!Physics.Raycast(from, -n, out var h, 0.8f, walls, QueryTriggerInteraction.Ignore)) return false;
                // Each hit must be within 3 cm of the spot's depth and face out within about 25
                // degrees (cos 0.9).
                if (Mathf.Abs(Vector3.Dot(h.point - at, n)) > 0.03f || Vector3.Dot(h.normal, n) < 0.9f) return false;
            }
        return true;
    }

    // ---- session lifecycle ----

    private static float _nextProbe, _nextValidate;
    private static GameObject _hullSeen;
    private static bool _hullKnown;
    private static int _shownDay;

    /// <summary>A fresh ship: re-find the hull, let the probe go again and forget
    /// the day on screen. The contracts themselves are the host's and survive.</summary>
    internal static void OnSessionStart()
    {
        _hullKnown = false;
        _nextProbe = 0f;
        _nextValidate = 0f;
        _shownDay = 0;
        _shownStates = Array.Empty<CardState>();
    }

    // ---- host only: keeping the shared spot valid ----

    /// <summary>On the host: is the board still against a wall, and if not, where
    /// can it go? Returns true when the shared spot changed and must be sent out.</summary>
    internal static bool HostCheckSpot(BoardState s)
    {
        var sor = StartOfRound.Instance;
        if (sor == null || sor.elevatorTransform == null || sor.shipInnerRoomBounds == null) return false;
        // A changed hull makes the old spot stale: drop it and probe again shortly.
        GameObject hull = Hooks.Hull;
        // The first call only records the hull, so it never reads as a change.
        if (!_hullKnown) { _hullSeen = hull; _hullKnown = true; }
        if (hull != _hullSeen)
        {
            _hullSeen = hull;
            Plugin.Log.LogInfo("Bounty Board: the ship's hull changed; finding the board a wall again.");
            _nextProbe = Time.time + 2f;
            // Returns true only when there was a spot to withdraw. The caller must send the state
            // out when this returns true.
            if (s.HasSpot) { s.HasSpot = false; return true; }
            return false;
        }
        if (s.HasSpot)
        {
            if (Time.time < _nextValidate) return false;
            // The wall is checked at most every 5 s, and a failed probe waits 5 s before the next.
            _nextValidate = Time.time + 5f;
            if (StillWall(sor, s)) return false;
            // The spot's wall is gone: look again shortly.
            Plugin.Log.LogInfo("Bounty Board: the board's wall is gone; finding another.");
            s.HasSpot = false;
            _nextProbe = Time.time + 2f;
            return true;
        }
        if (Time.time < _nextProbe) return false;
        _nextProbe = Time.time + 5f;
        if (!FindSpot(sor, out Vector3 p, out Vector3 n)) return false;
        s.HasSpot = true;
        s.Pos = p;
        s.Normal = n;
        // A freshly found spot is not rechecked for 5 s.
        _nextValidate = Time.time + 5f;
        return true;
    }

    internal static string Refit()
    {
        BoardState s = Contracts.State;
        StartOfRound sor = StartOfRound.Instance;
        // Null for clients: only the host decides the spot.
        if (!Net.IsHost || sor == null) return null;
        // Probes at once, ignoring the host's timers.
        if (!FindSpot(sor, out Vector3 p, out Vector3 n)) return "no clear wall found (see the log)";
        s.HasSpot = true;
        s.Pos = p;
        s.Normal = n;
        // Broadcasts even if the spot found matches the old one.
        Net.Broadcast();
        return "board on the " + Where;
    }
}
