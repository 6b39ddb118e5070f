/*
 * Draws the game's whole interface on every OnGUI pass with immediate-mode GUI calls. It shows the
 * hangar or the in-run HUD depending on RunManager.I's state, and puts the level-up and end-of-run
 * overlays on top of the HUD. All panels and bars come from one lazily created 1x1 white texture
 * tinted through GUI.color, plus two generated textures for a vignette and scanlines, and text
 * styles are built once on the first OnGUI call. Input is read straight from Event.current: hangar
 * cells call Meta.TryBuy, buttons start or restart runs, and level-up cards feed
 * RunManager.Choose. A launch flag makes Start run self-tests that log PASS or FAIL, and the forge
 * and rarity tests put back the bank and forge ranks they change.
 */
using UnityEngine;

namespace Voidforged
{
    /// <summary>Hangar + HUD + level-up + end screen, as one script-built IMGUI layer (no Unity Canvas).</summary>
    public class GameHUD : MonoBehaviour
    {
        /// <summary>
        /// Palette shared by every panel; Track is the translucent white drawn under each Bar so
        /// the unfilled part of a meter stays visible.
        /// </summary>
        static readonly Color PanelCol  = new Color(0.035f, 0.048f, 0.072f, 0.90f);
        static readonly Color Cyan      = new Color(0.31f, 0.84f, 0.88f, 1f);
        static readonly Color Violet    = new Color(0.69f, 0.55f, 1.00f, 1f);
        static readonly Color Amber     = new Color(1.00f, 0.81f, 0.36f, 1f);
        static readonly Color Red       = new Color(1.00f, 0.36f, 0.42f, 1f);
        static readonly Color Text      = new Color(0.84f, 0.88f, 0.93f, 1f);
        static readonly Color Dim       = new Color(0.50f, 0.56f, 0.66f, 1f);
        static readonly Color Track     = new Color(1f, 1f, 1f, 0.10f);

        /// <summary>
        /// _vignette and _scan are generated on first draw by EnsureOverlays; _white backs every
        /// Fill call through the White property.
        /// </summary>
        Texture2D _white, _vignette, _scan;
        /// <summary>
        /// Created on first use; every Fill tints this single white pixel through GUI.color, so one
        /// texture serves every colour and size.
        /// </summary>
        Texture2D White { get {
            if (_white == null) { _white = new Texture2D(1, 1); _white.SetPixel(0, 0, Color.white); _white.Apply(); }
            return _white; } }

        /// <summary>
        /// Styles copy GUI.skin.label, and Unity only allows GUI functions inside OnGUI, so they
        /// are built from the first OnGUI pass instead of in Start.
        /// </summary>
        bool _stylesReady;
        GUIStyle _tiny, _small, _label, _big, _huge, _mid;
        GUIStyle _tinyC, _smallC, _labelC, _bigC, _hugeC, _midC, _wrap, _wrapDim;
        static GUIStyle _windowStyle;
        /// <summary>
        /// Unscaled time of the last focus gain, shared across instances; it starts far in the past
        /// so level-up cards are clickable before any focus event arrives. DrawLevelUp blocks
        /// clicks for 0.25s after it.
        /// </summary>
        static float _focusGainAt = -99f;

        void EnsureStyles()
        {
            // OnGUI calls this on every event pass, so the flag keeps the styles from being
            // rebuilt each time.
            if (_stylesReady) return;
            _stylesReady = true;

            _tiny  = Make(10, FontStyle.Bold,   Dim);
            _small = Make(13, FontStyle.Normal, Text);
            _label = Make(15, FontStyle.Bold,   Text);
            _big   = Make(28, FontStyle.Bold,   Text);
            _mid   = Make(21, FontStyle.Bold,   Text);
            _huge  = Make(50, FontStyle.Bold,   Text);

            // Centred variants are cloned after the base styles are finished, so they keep the
            // size, weight and colour set above and differ only in alignment.
            _tinyC  = Clone(_tiny,  TextAnchor.MiddleCenter);
            _smallC = Clone(_small, TextAnchor.MiddleCenter);
            _labelC = Clone(_label, TextAnchor.MiddleCenter);
            _bigC   = Clone(_big,   TextAnchor.MiddleCenter);
            _midC   = Clone(_mid,   TextAnchor.MiddleCenter);
            _hugeC  = Clone(_huge,  TextAnchor.MiddleCenter);

            _wrap = Clone(_small, TextAnchor.UpperLeft); _wrap.wordWrap = true;
            _wrapDim = Clone(_small, TextAnchor.UpperCenter); _wrapDim.wordWrap = true; _wrapDim.normal.textColor = Dim;
        }

        /// <summary>
        /// Every style starts from the default skin label with rich text on, so strings may carry
        /// inline markup.
        /// </summary>
        static GUIStyle Make(int size, FontStyle style, Color col)
        { return new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = style, normal = { textColor = col }, richText = true }; }
        /// <summary>
        /// Uses the GUIStyle copy constructor, so changing alignment (or anything else callers set
        /// later) on the copy leaves the source style as it was.
        /// </summary>
        static GUIStyle Clone(GUIStyle src, TextAnchor anchor) { var s = new GUIStyle(src); s.alignment = anchor; return s; }

        /// <summary>
        /// Resets GUI.color to white afterwards so later labels and textures are not tinted by the
        /// last fill colour.
        /// </summary>
        void Fill(Rect r, Color c) { GUI.color = c; GUI.DrawTexture(r, White); GUI.color = Color.white; }
        /// <summary>
        /// The four strips of thickness t sit inside r, so a bordered panel keeps its outer size;
        /// each corner is covered by two strips.
        /// </summary>
        void Bordered(Rect r, Color border, float t = 1f)
        {
            Fill(new Rect(r.x, r.y, r.width, t), border);
            Fill(new Rect(r.x, r.y + r.height - t, r.width, t), border);
            Fill(new Rect(r.x, r.y, t, r.height), border);
            Fill(new Rect(r.x + r.width - t, r.y, t, r.height), border);
        }
        /// <summary>
        /// Paints the full-width track, then the fill over its left part; clamping keeps the fill
        /// inside the track, so t=1.4 draws full and t=-0.2 draws empty. Example: t=0.4 on a
        /// 272-wide bar fills 108.8 px.
        /// </summary>
        void Bar(Rect r, float t, Color fill)
        {
            Fill(r, Track);
            Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(t), r.height), fill);
        }
        /// <summary>
        /// Minutes and whole seconds, each padded to two digits: 125.7 gives m=2, s=floor(5.7)=5,
        /// so "02:05". Past 99:59 the minutes simply grow to three digits, e.g. 6000s reads
        /// "100:00".
        /// </summary>
        static string Clock(float t) { int m = Mathf.FloorToInt(t / 60f); int s = Mathf.FloorToInt(t - m * 60f); return m.ToString("00") + ":" + s.ToString("00"); }

        /// <summary>
        /// True only on the left-button press event with the pointer inside r; callers then call
        /// Event.current.Use() so the same press is not seen by a later control in the same pass.
        /// </summary>
        static bool Clicked(Rect r) { Event e = Event.current; return e != null && e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition); }
        /// <summary>
        /// Tests the pointer against r for any event type, so hover visuals stay in step across
        /// layout and repaint passes.
        /// </summary>
        static bool Hovering(Rect r) { Event e = Event.current; return e != null && r.Contains(e.mousePosition); }

        void EnsureOverlays()
        {
            // Each texture is created only if missing, so after the first pass these are two null
            // checks.
            if (_vignette == null) _vignette = MakeVignette(192);
            if (_scan == null) _scan = MakeScanlines();
        }

        /// <summary>Cheap full-screen vignette drawn in OnGUI (no material, no post chain).</summary>
        static Texture2D MakeVignette(int S)
        {
            // One low-resolution texture stretched over the whole screen; clamp wrapping stops the
            // dark corners from bleeding across edges, and bilinear filtering smooths the
            // 192-pixel gradient when enlarged.
            Texture2D tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[S * S];
            float c = S * 0.5f;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // Maps each pixel centre to about -1..1 around the texture centre; the 0.72
                    // scale means a corner (radius about 1.41) reaches d≈1.01 and an edge midpoint
                    // (radius about 0.99) d≈0.72.
                    float dx = (x + 0.5f - c) / c, dy = (y + 0.5f - c) / c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy) * 0.72f;
                    // Alpha stays zero until d passes 0.52 (radius ≈0.72), then rises along a
                    // smoothstep: an edge midpoint gets (0.716-0.52)/0.62≈0.32, smoothed to ≈0.24,
                    // times 0.82 ≈0.19; a corner gets ≈0.79, smoothed to ≈0.89, so ≈0.73. The 0.82
                    // ceiling would need d≥1.14, past every pixel.
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - 0.52f) / 0.62f)) * 0.82f;
                    px[y * S + x] = new Color(0f, 0f, 0.01f, a);
                }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>Very subtle scanlines: one darkened row in every four, tiled across the screen.</summary>
        static Texture2D MakeScanlines()
        {
            // A 2x4 tile with repeat wrapping and point filtering, so when DrawScreenFx maps one
            // texel to one screen pixel the darkened rows stay crisp.
            Texture2D tex = new Texture2D(2, 4, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Point;
            var px = new Color32[8];
            // SetPixels32 fills row by row from the bottom, two pixels per row, so i/2 is the row;
            // only row 0 (entries 0 and 1) gets alpha 0.13 and the other three rows are clear.
            for (int i = 0; i < 8; i++) { int row = i / 2; px[i] = row == 0 ? new Color(0f, 0f, 0f, 0.13f) : new Color(0f, 0f, 0f, 0f); }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            return tex;
        }

        void DrawScreenFx()
        {
            // Drawn first on every pass, so every panel and label that follows sits on top of the
            // vignette and scanlines.
            EnsureOverlays();
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _vignette);
            // A texture-coordinate rect of Screen.width/2 by Screen.height/4 repeats the 2x4 tile
            // once per 2x4 screen pixels; on 1920x1080 that is 960 by 270 repeats, one texel per
            // pixel.
            GUI.DrawTextureWithTexCoords(new Rect(0, 0, Screen.width, Screen.height), _scan, new Rect(0, 0, Screen.width * 0.5f, Screen.height * 0.25f));
            GUI.color = Color.white;
        }

        /// <summary>Card rects for the level-up offer (exposed for layout tests).</summary>
        public static Rect[] CardRects(int n, float screenW, float screenH)
        {
            // spacing equals cardW + gap (272 + 24), so the step between cards matches the width
            // used for centring. Example 1600x900 with n=3: total=864, x0=368, cardY=364, giving
            // card x positions 368, 664 and 960.
            const float cardW = 272f, gap = 24f, spacing = 296f, cardH = 172f;
            // With n=0 the loop never runs and an empty array is returned; n=1 centres a single
            // 272-wide card.
            float total = n * cardW + (n - 1) * gap;
            float x0 = (screenW - total) * 0.5f;
            float cardY = screenH * 0.5f - cardH * 0.5f;
            Rect[] r = new Rect[n];
            for (int i = 0; i < n; i++) r[i] = new Rect(x0 + i * spacing, cardY, cardW, cardH);
            return r;
        }

        void Start()
        {
            // The self-tests run only when the launch arguments contain this exact flag; each test
            // writes its own result line, followed by a completion line.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-vfselftest") >= 0)
            {
                TestCardLayout(1600, 900); TestCardLayout(2560, 1440); TestCardLayout(1280, 720);
                TestForge(); TestRarity();
                Debug.Log("[VOIDFORGED] SELFTEST complete");
            }
        }

        /// <summary>With nothing banked the roll must never offer a relic; with a large bank it must still deliver
        /// relics, rares and commons, and must never duplicate an option.</summary>
        static void TestRarity()
        {
            // Needs a live RunManager.I; without one the test logs FAIL and returns before
            // touching the bank.
            var rm = RunManager.I;
            if (rm == null) { Debug.Log("[VOIDFORGED] SELFTEST rarity -> FAIL (no RunManager)"); return; }
            // The real bank is saved here and written back once both rolling rounds finish.
            int saved = Meta.Total;
            Meta.Total = 0; int lockedRelics = 0;
            // 400 three-option rolls with an empty bank; every relic seen in them counts against
            // the test.
            for (int i = 0; i < 400; i++) foreach (var o in rm.RollUpgrades(3)) if (o.Rarity == Rarity.Relic) lockedRelics++;
            Meta.Total = 5000;
            int relics = 0, rares = 0, commons = 0, badSize = 0;
            for (int i = 0; i < 400; i++)
            {
                var offer = rm.RollUpgrades(3);
                // badSize counts both offers of the wrong length and each duplicated pair within
                // an offer; the log reports the sum as dupes.
                if (offer.Count != 3) badSize++;
                for (int a = 0; a < offer.Count; a++)
                {
                    for (int b = a + 1; b < offer.Count; b++) if (offer[a].Id == offer[b].Id) badSize++;
                    // Anything that is neither Relic nor Rare is tallied as a common.
                    if (offer[a].Rarity == Rarity.Relic) relics++; else if (offer[a].Rarity == Rarity.Rare) rares++; else commons++;
                }
            }
            Meta.Total = saved;
            // Passing needs no relics while the bank is empty, at least one of each rarity while
            // rich, and no size or duplicate problems.
            bool ok = lockedRelics == 0 && relics > 0 && rares > 0 && commons > 0 && badSize == 0;
            Debug.Log("[VOIDFORGED] SELFTEST rarity -> " + (ok ? "PASS" : "FAIL")
                + " (lockedRelics=" + lockedRelics + " relics=" + relics + " rares=" + rares + " commons=" + commons + " dupes=" + badSize + ")");
        }

        /// <summary>The permanent-upgrade forge must charge the quoted price, cap properly, stay bought, and
        /// refuse a broke buy. The prefs it changes are restored afterwards.</summary>
        static void TestForge()
        {
            // The bank is read straight from the "vf_total" pref and each module's rank through
            // Meta.Rank, so both can be restored at the end.
            int savedTotal = PlayerPrefs.GetInt("vf_total", 0);
            int[] savedRanks = new int[Meta.Defs.Length];
            for (int i = 0; i < Meta.Defs.Length; i++) savedRanks[i] = Meta.Rank(Meta.Defs[i].Id);
            // The test expects exactly six forge definitions; any other count fails it, though the
            // per-module checks still run.
            bool ok = Meta.Defs.Length == 6;
            Meta.Total = 100000;                       // rich enough to max the whole forge
            for (int i = 0; i < Meta.Defs.Length; i++)
            {
                var d = Meta.Defs[i];
                // Zeroes this module's stored rank pref before buying, so the rank-1 and price
                // checks start from a known state.
                PlayerPrefs.SetInt("vf_forge_" + ((int)d.Id), 0);
                int before = Meta.Total;
                int cost = Meta.NextCost(d.Id);
                if (!Meta.TryBuy(d.Id)) ok = false;
                if (Meta.Rank(d.Id) != 1) ok = false;
                if (Meta.Total != before - cost) ok = false;                 // the buy must spend exactly the quoted price
                // Starts at 1 because one rank is already bought; the results of these buys are
                // not checked one by one, only the final rank and the refusal after it.
                for (int r = 1; r < d.MaxRank; r++) Meta.TryBuy(d.Id);
                if (Meta.Rank(d.Id) != d.MaxRank) ok = false;                // reaches its cap
                if (Meta.TryBuy(d.Id)) ok = false;                           // and refuses to go past it
                // A maxed module must quote -1 as its next cost, the same negative value
                // DrawHangar treats as MAX.
                if (Meta.NextCost(d.Id) != -1) ok = false;
            }
            // A broke buy must change nothing and must not register a rank.
            PlayerPrefs.SetInt("vf_forge_" + ((int)Meta.Defs[0].Id), 0);
            // With only 10 banked and the first module back at rank 0, the buy is expected to fail
            // and leave both the bank and the rank unchanged.
            Meta.Total = 10;
            if (Meta.TryBuy(Meta.Defs[0].Id)) ok = false;
            if (Meta.Total != 10) ok = false;
            if (Meta.Rank(Meta.Defs[0].Id) != 0) ok = false;
            // Restore the player's banked salvage and forge levels exactly as we found them.
            Meta.Total = savedTotal;
            // Writes every saved rank back under the same key pattern, then PlayerPrefs.Save
            // flushes prefs to storage.
            for (int i = 0; i < Meta.Defs.Length; i++) PlayerPrefs.SetInt("vf_forge_" + ((int)Meta.Defs[i].Id), savedRanks[i]);
            PlayerPrefs.Save();
            Debug.Log("[VOIDFORGED] SELFTEST forge -> " + (ok ? "PASS" : "FAIL"));
        }

        static void TestCardLayout(int w, int h)
        {
            // Lays out three cards and requires each one inside the screen and its centre inside
            // no other card. Example 1280x720: x0=(1280-864)/2=208, y=274, so the cards span
            // 208-480, 504-776 and 800-1072.
            var rects = CardRects(3, w, h);
            bool ok = rects.Length == 3;
            for (int i = 0; i < rects.Length && ok; i++)
            {
                if (rects[i].xMin < 0 || rects[i].xMax > w || rects[i].yMin < 0 || rects[i].yMax > h) ok = false;
                Vector2 c = rects[i].center;
                if (!rects[i].Contains(c)) ok = false;
                // Another card containing this centre would mean the two overlap by at least half
                // a card width.
                for (int j = 0; j < rects.Length; j++) if (j != i && rects[j].Contains(c)) ok = false;
            }
            Debug.Log("[VOIDFORGED] SELFTEST cards " + w + "x" + h + " -> " + (ok ? "PASS" : "FAIL")
                + "  rect0=" + rects[0] + "  rect1=" + rects[1] + "  rect2=" + rects[2]);
        }

        void OnApplicationFocus(bool hasFocus)
        {
            // Only focus gains update the timestamp; losses are traced but change nothing.
            if (hasFocus) _focusGainAt = Time.unscaledTime;
            Trace.Log("focus=" + hasFocus + " t=" + Time.unscaledTime.ToString("0.00"));
        }

        /// <summary>
        /// Unity calls this several times a frame, once per GUI event (layout, repaint, input), so
        /// all drawing and click checks repeat on each pass and Clicked fires only on the
        /// mouse-down pass.
        /// </summary>
        void OnGUI()
        {
            var rm = RunManager.I;
            // Without a RunManager nothing at all is drawn, not even the screen overlays.
            if (rm == null) return;
            // Mouse-down diagnostics
            Event e = Event.current;
            // Every mouse press is traced with its position, state and time before any control
            // consumes it.
            if (e != null && e.type == EventType.MouseDown)
                Trace.Log("MouseDown btn=" + e.button + " at " + e.mousePosition.x.ToString("0") + "," + e.mousePosition.y.ToString("0") + " state=" + rm.State + " t=" + Time.unscaledTime.ToString("0.00"));

            // Styles must exist before anything reads them, and the screen effects go down before
            // any panel.
            EnsureStyles();
            DrawScreenFx();

            // Small persistent indicators (visible in every state).
            if (SoundManager.Muted)
            {
                // A per-pass right-aligned red copy of _tiny, used for this one label.
                var ml = Clone(_tiny, TextAnchor.UpperRight);
                ml.normal.textColor = Red;
                GUI.Label(new Rect(Screen.width - 214f, 12f, 194f, 16f), "AUDIO MUTED   [M]", ml);
            }
            // Shown whenever any of these static RunManager flags is set, in every state including
            // the hangar.
            if (RunManager.AutoPick || RunManager.GrantAll || RunManager.GodMode || RunManager.Stress || RunManager.PerfLog || RunManager.AutoAim)
            {
                var ql = Clone(_tiny, TextAnchor.UpperLeft);
                ql.normal.textColor = new Color(1f, 0.58f, 0.20f);
                GUI.Label(new Rect(14f, 34f, 380f, 16f), "QA HOOKS ACTIVE — not a normal launch", ql);
            }

            // The hangar replaces the HUD entirely; every other state draws the HUD and then adds
            // at most one overlay chosen by state.
            switch (rm.State)
            {
                case RunState.Hangar:
                    DrawHangar(rm); break;
                default:
                    DrawTopBar(rm); DrawLevelBar(rm); DrawDash(rm); DrawExtraction(rm);
                    // The hint appears only while running and before 16 seconds; DrawIntroHint
                    // fades it out over the last four.
                    if (rm.State == RunState.Running && rm.RunTime < 16f) DrawIntroHint(rm);
                    if (rm.State == RunState.LevelUp) DrawLevelUp(rm);
                    if (rm.State == RunState.Extracted || rm.State == RunState.Dead) DrawEndScreen(rm);
                    break;
            }
        }

        // ---------------- HUD bars ----------------

        void DrawTopBar(RunManager rm)
        {
            // Three panels across the top: hull on the left, run time and chaos centred, carried
            // salvage inset 22 px from the right edge.
            var pc = PlayerController.I;
            const float w = 300f;
            Rect left = new Rect(22f, 22f, w, 76f);
            Fill(left, PanelCol); Bordered(left, new Color(0.31f, 0.84f, 0.88f, 0.22f), 1f);
            GUI.Label(new Rect(left.x + 14f, left.y + 9f, w - 40f, 16f), "HULL INTEGRITY", _tiny);
            // Max(1, MaxHp) avoids dividing by zero; with no player the bar is empty and the text
            // reads "-". The bar turns red at 35% or below, e.g. 30/100 = 0.30.
            float frac = pc != null ? pc.Hp / Mathf.Max(1f, pc.MaxHp) : 0f;
            Bar(new Rect(left.x + 14f, left.y + 30f, w - 28f, 13f), frac, frac > 0.35f ? Cyan : Red);
            // Rounded up, so 0.2 hit points remaining shows as 1 rather than 0.
            string hpText = pc != null ? Mathf.CeilToInt(pc.Hp) + " / " + Mathf.CeilToInt(pc.MaxHp) : "-";
            GUI.Label(new Rect(left.x + 14f, left.y + 47f, w - 28f, 20f), hpText, _small);

            const float cw = 320f;
            Rect centre = new Rect((Screen.width - cw) * 0.5f, 22f, cw, 76f);
            Fill(centre, PanelCol); Bordered(centre, new Color(0.69f, 0.55f, 1f, 0.22f), 1f);
            GUI.Label(new Rect(centre.x + 14f, centre.y + 9f, 140f, 16f), "RUN TIME", _tiny);
            GUI.Label(new Rect(centre.x + 14f, centre.y + 26f, 140f, 34f), Clock(rm.RunTime), _big);
            // Amber warns once Chaos reaches 55 before the warden spawns; the bar fills at
            // Chaos/80, so 40 chaos is half. After the spawn the bar is pinned full and the text
            // changes.
            bool dangerSoon = !rm.WardenSpawned && rm.Chaos >= 55f;
            Color chaosCol = dangerSoon ? Amber : Violet;
            GUI.Label(new Rect(centre.x + 158f, centre.y + 9f, 150f, 16f), rm.WardenSpawned ? "BREACH: LIVE" : "CHAOS", _tiny);
            Bar(new Rect(centre.x + 158f, centre.y + 34f, 148f, 11f), rm.WardenSpawned ? 1f : rm.Chaos / 80f, chaosCol);
            GUI.Label(new Rect(centre.x + 158f, centre.y + 47f, 148f, 18f), rm.WardenSpawned ? "WARDEN HUNTING" : Mathf.CeilToInt(rm.Chaos) + " / 80", _tiny);

            const float rw = 274f;
            Rect right = new Rect(Screen.width - rw - 22f, 22f, rw, 76f);
            Fill(right, PanelCol); Bordered(right, new Color(1f, 0.81f, 0.36f, 0.25f), 1f);
            GUI.Label(new Rect(right.x + 14f, right.y + 9f, rw - 34f, 16f), "SALVAGE CARRIED", _tiny);
            // Carried salvage is floored for display, so 12.9 shows as 12.
            GUI.Label(new Rect(right.x + 14f, right.y + 24f, rw - 34f, 40f), Mathf.FloorToInt(rm.SalvageCarried).ToString(), _big);
            GUI.Label(new Rect(right.x + 14f, right.y + 58f, rw - 34f, 16f), "LOST IF YOU DIE", _tiny);
        }

        void DrawLevelBar(RunManager rm)
        {
            const float w = 250f;
            Rect r = new Rect(22f, Screen.height - 84f, w, 62f);
            Fill(r, PanelCol); Bordered(r, new Color(0.31f, 0.84f, 0.88f, 0.20f), 1f);
            GUI.Label(new Rect(r.x + 12f, r.y + 8f, 120f, 16f), "AUGMENT LV " + rm.Level, _tiny);
            GUI.Label(new Rect(r.x + 140f, r.y + 8f, 100f, 16f), rm.ChosenUpgrades + " INSTALLED", _tiny);
            // The XpNext check avoids dividing by zero; e.g. 45 of 60 XP fills 0.75 of the bar.
            Bar(new Rect(r.x + 12f, r.y + 28f, w - 24f, 10f), rm.XpNext > 0 ? rm.Xp / rm.XpNext : 0f, Cyan);
            GUI.Label(new Rect(r.x + 12f, r.y + 41f, w - 24f, 16f), Mathf.FloorToInt(rm.Xp) + " / " + Mathf.FloorToInt(rm.XpNext) + " XP", _tiny);
        }

        void DrawDash(RunManager rm)
        {
            var pc = PlayerController.I;
            if (pc == null) return;
            const float w = 200f;
            Rect r = new Rect(Screen.width - w - 22f, Screen.height - 84f, w, 62f);
            Fill(r, PanelCol); Bordered(r, new Color(1f, 1f, 1f, 0.12f), 1f);
            GUI.Label(new Rect(r.x + 12f, r.y + 8f, 150f, 16f), "PHASE DASH", _tiny);
            // Charge is the part of the cooldown already elapsed: cooldown 2s with 0.5s remaining
            // gives 1-0.25 = 0.75. Max(0.01) keeps a zero cooldown from dividing by zero; the
            // clamp then yields 1 when nothing remains.
            float charge = 1f - Mathf.Clamp01(pc.DashCooldownRemaining / Mathf.Max(0.01f, pc.DashCooldown));
            // The bar and the READY text switch only at full charge; anything less shows dim and
            // CHARGING.
            Bar(new Rect(r.x + 12f, r.y + 28f, w - 24f, 10f), charge, charge >= 1f ? Cyan : Dim);
            GUI.Label(new Rect(r.x + 12f, r.y + 41f, w - 24f, 16f), charge >= 1f ? "SPACE  READY" : "SPACE  CHARGING", _tiny);
        }

        void DrawExtraction(RunManager rm)
        {
            // Needs both the bootstrap and its extraction zone, and draws only while rm.IsRunning;
            // the window status line goes first so it appears in every branch below.
            var ex = GameBootstrap.I != null ? GameBootstrap.I.Extraction : null;
            if (ex == null || !rm.IsRunning) return;
            DrawWindowStatus(ex, rm);
            const float w = 460f;
            float y = Screen.height - 168f;
            Rect r = new Rect((Screen.width - w) * 0.5f, y, w, 74f);
            // Branch order matters: any progress above 0.001 shows the progress panel ahead of the
            // on-pad and distance displays; 0.001 or less is treated as no progress.
            if (ex.Progress > 0.001f)
            {
                Fill(r, PanelCol); Bordered(r, new Color(0.31f, 0.84f, 0.88f, 0.85f), 2f);
                GUI.Label(new Rect(r.x, r.y + 10f, w, 18f), "EXTRACTING", _tinyC);
                Bar(new Rect(r.x + 24f, r.y + 34f, w - 48f, 16f), ex.Progress, Cyan);
                // Rounded to a whole percent, e.g. 0.456 shows 46%.
                int pct = Mathf.RoundToInt(ex.Progress * 100f);
                GUI.Label(new Rect(r.x, r.y + 54f, w, 16f), pct + "%  —  HOLD [E]", _tinyC);
            }
            else if (ex.PlayerInside)
            {
                // On the pad: say explicitly whether the docking clamps can release now, or when the next
                // extraction window opens.
                if (ex.WindowOpen)
                {
                    Fill(r, new Color(0.03f, 0.10f, 0.12f, 0.92f)); Bordered(r, new Color(0.31f, 0.84f, 0.88f, 0.75f), 2f);
                    GUI.Label(new Rect(r.x, r.y + 16f, w, 24f), "HOLD  [E]  TO  EXTRACT", _midC);
                    GUI.Label(new Rect(r.x, r.y + 44f, w, 18f), "BANK " + Mathf.FloorToInt(rm.SalvageCarried) + " SALVAGE — OR WALK AWAY RICHER", _tinyC);
                }
                else
                {
                    Fill(r, new Color(0.10f, 0.06f, 0.03f, 0.92f)); Bordered(r, new Color(0.75f, 0.48f, 0.18f, 0.75f), 2f);
                    // Rounded up, so 0.3s until the window reads as 1s.
                    GUI.Label(new Rect(r.x, r.y + 16f, w, 24f), "PAD  OFFLINE  ·  WINDOW  IN  " + Mathf.CeilToInt(ex.UntilNext) + "s", _midC);
                    GUI.Label(new Rect(r.x, r.y + 44f, w, 18f), "THE DOCKING CLAMPS ONLY RELEASE DURING AN EXTRACTION WINDOW", _tinyC);
                }
            }
            else
            {
                float dist = 0f;
                var pc = PlayerController.I;
                if (pc != null)
                {
                    // Both positions are flattened to y=0, so the shown distance is horizontal
                    // only; with no player it stays 0.
                    Vector3 p = new Vector3(pc.transform.position.x, 0f, pc.transform.position.z);
                    Vector3 z = new Vector3(ex.transform.position.x, 0f, ex.transform.position.z);
                    dist = Vector3.Distance(p, z);
                }
                // Closed windows show the time until the next one; open windows show the time left
                // in this one.
                string status = !ex.WindowOpen ? "LOCKED  ·  WINDOW IN " + Mathf.CeilToInt(ex.UntilNext) + "s" : "OPEN  ·  " + Mathf.CeilToInt(ex.TimeLeft) + "s  ·  HOLD [E] TO EXTRACT";
                GUI.Label(new Rect(r.x, r.y + 20f, w, 20f), "DOCKING PAD  ·  " + Mathf.RoundToInt(dist) + "m  ·  " + status, _tinyC);
            }
        }

        /// <summary>Always-on extraction window status line above the pad panel, so the reason extraction is or
        /// isn't possible is on screen at all times.</summary>
        void DrawWindowStatus(ExtractionZone ex, RunManager rm)
        {
            // A 12-point copy of _tinyC made once; it is static and shared, and its colour is
            // overwritten on every call.
            if (_windowStyle == null) { _windowStyle = new GUIStyle(_tinyC); _windowStyle.alignment = TextAnchor.MiddleCenter; _windowStyle.fontSize = 12; }
            const float w = 520f;
            Rect r = new Rect((Screen.width - w) * 0.5f, Screen.height - 196f, w, 22f);
            string label; Color col;
            // States are checked in order: open, then soon, then locked. Open turns amber with 3s
            // or less left; soon alternates two colours as sin(t*9) changes sign, every π/9 ≈
            // 0.35s.
            if (ex.WindowOpen) { label = "EXTRACTION WINDOW OPEN   ·   " + Mathf.CeilToInt(ex.TimeLeft) + "s"; col = ex.TimeLeft <= 3f ? new Color(1f, 0.72f, 0.28f) : new Color(0.36f, 0.96f, 1f); }
            else if (ex.WindowSoon) { label = "EXTRACTION WINDOW IN   " + Mathf.CeilToInt(ex.UntilNext) + "s"; col = Mathf.Sin(Time.unscaledTime * 9f) > 0f ? new Color(1f, 0.72f, 0.28f) : new Color(0.62f, 0.40f, 0.16f); }
            else { label = "EXTRACTION LOCKED   ·   NEXT WINDOW IN " + Mathf.CeilToInt(ex.UntilNext) + "s"; col = new Color(0.42f, 0.55f, 0.66f); }
            _windowStyle.normal.textColor = col;
            GUI.Label(r, label, _windowStyle);
        }

        void DrawIntroHint(RunManager rm)
        {
            // Fully visible until 12s, then fading linearly: at 14s t=0.5, at 16s t=0. Values
            // before 12s exceed 1 and are clamped.
            float t = Mathf.Clamp01(1f - (rm.RunTime - 12f) / 4f);
            const float w = 640f;
            Rect r = new Rect((Screen.width - w) * 0.5f, 112f, w, 54f);
            Fill(r, new Color(0.02f, 0.03f, 0.05f, 0.55f * t));
            var s = Clone(_tinyC, TextAnchor.MiddleCenter);
            // The text alpha uses the same t as the backdrop, so both fade together.
            s.normal.textColor = new Color(Dim.r, Dim.g, Dim.b, t);
            GUI.Label(new Rect(r.x, r.y + 8f, w, 18f), "WASD MOVE   ·   SPACE DASH   ·   MOUSE AIM   ·   AUTO-FIRE", s);
            GUI.Label(new Rect(r.x, r.y + 28f, w, 18f), "GREED IS THE ONLY ENEMY YOU CARRY BACK", s);
        }

        // ---------------- Progression screens ----------------

        static Color RarityColor(Rarity r)
        {
            // The default branch covers Relic and any other value.
            switch (r)
            {
                case Rarity.Common: return new Color(0.66f, 0.74f, 0.82f);
                case Rarity.Rare:   return Cyan;
                default:            return new Color(0.86f, 0.62f, 1.00f);
            }
        }
        static string RarityName(Rarity r)
        {
            // As in RarityColor, anything not Rare or Common is labelled RELIC.
            switch (r) { case Rarity.Rare: return "RARE"; case Rarity.Common: return "COMMON"; default: return "RELIC"; }
        }

        void DrawHangar(RunManager rm)
        {
            // A translucent full-screen dim laid over the scene behind the hangar.
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0.01f, 0.015f, 0.025f, 0.8f));
            // Title + bank
            GUI.Label(new Rect(0f, Screen.height * 0.085f, Screen.width, 40f), "THE HANGAR", _hugeC);
            var sub = Clone(_tinyC, TextAnchor.MiddleCenter);
            GUI.Label(new Rect(0f, Screen.height * 0.085f + 44f, Screen.width, 20f), "BANKED SALVAGE  " + Meta.Total + "   ·   PERMANENT UPGRADES   ·   RUNS " + Meta.Runs, sub);

            // Three columns; rows is n/3 rounded up, so six modules make two rows. Grid width is
            // 3*300 + 2*16 = 932, centred horizontally.
            int n = Meta.Defs.Length;
            int rows = (n + 2) / 3;
            const float cw = 300f, ch = 96f, gapx = 16f, gapy = 16f;
            const float w = cw * 3f + gapx * 2f;
            float x0 = (Screen.width - w) * 0.5f;
            float y0 = Screen.height * 0.30f;

            for (int i = 0; i < n; i++)
            {
                var d = Meta.Defs[i];
                int col = i % 3, row = i / 3;
                // Example: i=4 gives column 1, row 1, so the cell sits at x0+316, y0+112.
                Rect cell = new Rect(x0 + col * (cw + gapx), y0 + row * (ch + gapy), cw, ch);
                bool hover = Hovering(cell);
                int rank = Meta.Rank(d.Id);
                int cost = Meta.NextCost(d.Id);
                // A negative next cost marks a maxed module; affordable needs not maxed and a bank
                // at least as large as the cost.
                bool max = cost < 0;
                bool afford = !max && Meta.Total >= cost;

                Fill(cell, hover && afford ? new Color(0.085f, 0.150f, 0.190f, 0.98f) : new Color(0.045f, 0.065f, 0.095f, 0.97f));
                Color edge = max ? Amber : (afford ? Cyan : new Color(0.42f, 0.50f, 0.58f));
                // The white, thicker outline appears only when hovering an affordable cell;
                // otherwise the state colour is kept.
                Bordered(cell, hover && afford ? Color.white : edge, hover && afford ? 2.5f : 1f);

                var nameStyle = Clone(_label, TextAnchor.UpperLeft); nameStyle.fontSize = 14;
                nameStyle.normal.textColor = max ? Amber : (afford ? Text : Dim);
                GUI.Label(new Rect(cell.x + 12f, cell.y + 10f, cw - 24f, 18f), d.Name, nameStyle);
                var desc = Clone(_small, TextAnchor.UpperLeft); desc.fontSize = 11; desc.normal.textColor = Dim;
                GUI.Label(new Rect(cell.x + 12f, cell.y + 30f, cw - 24f, 16f), d.Desc, desc);

                // Rank pips
                for (int p = 0; p < d.MaxRank; p++)
                    Fill(new Rect(cell.x + 12f + p * 15f, cell.y + 52f, 11f, 5f), p < rank ? edge : Track);
                var rankStyle = Clone(_tiny, TextAnchor.LowerRight); rankStyle.fontSize = 12;
                rankStyle.normal.textColor = max ? Amber : (afford ? Cyan : Dim);
                GUI.Label(new Rect(cell.x + cw - 12f - 120f, cell.y + 60f, 120f, 20f), max ? "MAX" : cost + " SALV", rankStyle);

                if (hover)
                {
                    var buy = Clone(_tiny, TextAnchor.LowerLeft); buy.fontSize = 10;
                    buy.normal.textColor = afford ? Cyan : Red;
                    GUI.Label(new Rect(cell.x + 12f, cell.y + 62f, 150f, 16f), max ? "FULLY UPGRADED" : (afford ? "CLICK TO BUY" : "NOT ENOUGH SALVAGE"), buy);
                }
                // The press is consumed first so no other control reacts to it; a maxed module
                // skips TryBuy and plays the deny sound. After a successful buy the run manager's
                // total is set to Meta.Total.
                if (Clicked(cell)) { Event.current.Use(); if (max || !Meta.TryBuy(d.Id)) SoundManager.PlayDeny(); else { SoundManager.PlayBuy(); rm.TotalSalvage = Meta.Total; } }
            }

            // The deploy button sits 24 px below the last grid row, so it moves down as modules
            // are added.
            float rows0 = y0 + rows * (ch + gapy);
            const float btnW = 360f, btnH = 54f;
            Rect deploy = new Rect((Screen.width - btnW) * 0.5f, rows0 + 24f, btnW, btnH);
            // BeginRun comes before the player reset, and the reset is skipped when no player
            // exists.
            if (Button(deploy, "DEPLOY"))
            {
                SoundManager.PlayDeploy();
                rm.BeginRun();
                if (PlayerController.I != null) PlayerController.I.ResetForRun();
            }
            var foot = Clone(_tinyC, TextAnchor.MiddleCenter);
            foot.normal.textColor = Dim;
            GUI.Label(new Rect(0f, rows0 + 24f + 66f, Screen.width, 18f), "UPGRADES ARE PERMANENT  ·  CLICK A MODULE TO BUY  ·  DEPLOY WHEN READY", foot);
            // The first-time hint shows only with an empty bank and no runs recorded.
            if (Meta.Total <= 0 && Meta.Runs <= 0)
            {
                var hint = Clone(_tinyC, TextAnchor.MiddleCenter); hint.normal.textColor = Amber;
                GUI.Label(new Rect(0f, rows0 + 24f + 90f, Screen.width, 18f), "NO SALVAGE BANKED YET — DEPLOY, KILL, THEN EXTRACT TO BANK IT", hint);
            }
        }

        /// <summary>Drawn button with explicit hover and click tests against the live mouse position.</summary>
        bool Button(Rect r, string label)
        {
            // Hover brightens the fill and thickens the border to 2.5 px.
            bool hover = Hovering(r);
            Fill(r, hover ? new Color(0.09f, 0.20f, 0.23f, 0.95f) : new Color(0.03f, 0.06f, 0.08f, 0.78f));
            Bordered(r, hover ? Cyan : new Color(0.31f, 0.84f, 0.88f, 0.45f), hover ? 2.5f : 1f);
            var s = Clone(_midC, TextAnchor.MiddleCenter);
            // When not hovered the label alpha pulses between 0.25 and 0.85 on sin(t*3.4); hovered
            // it is fully opaque.
            s.normal.textColor = new Color(Cyan.r, Cyan.g, Cyan.b, hover ? 1f : 0.55f + Mathf.Sin(Time.unscaledTime * 3.4f) * 0.3f);
            GUI.Label(new Rect(r.x, r.y + 12f, r.width, 26f), label, s);
            // True only on the mouse-down pass, so one press yields one true; the event is
            // consumed and a click sound plays.
            if (Clicked(r)) { Event.current.Use(); SoundManager.PlayClick(); return true; }
            return false;
        }

        void DrawLevelUp(RunManager rm)
        {
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.74f));
            GUI.Label(new Rect(0f, Screen.height * 0.16f, Screen.width, 44f), "SYSTEM UPGRADE", _hugeC);
            GUI.Label(new Rect(0f, Screen.height * 0.16f + 42f, Screen.width, 22f), "AUGMENT LV " + rm.Level + "  ·  CLICK A CARD  OR  PRESS 1 / 2 / 3", _tinyC);

            // With an empty offer the title and hint are drawn but no cards.
            int n = rm.Offer.Count;
            if (n == 0) return;
            Rect[] rects = CardRects(n, Screen.width, Screen.height);
            // Clicks need rm.CanChoose and more than 0.25s since the last focus gain, so a click
            // that returns focus to the window inside that span does not also pick a card.
            bool canClick = rm.CanChoose && (Time.unscaledTime - _focusGainAt > 0.25f);
            // Unhovered card borders breathe between alpha 0.35 and 0.75 on rm.Pulse.
            float glow = 0.55f + Mathf.Sin(rm.Pulse * 3f) * 0.2f;
            int chosen = -1;
            // Every card is still drawn after a click; only the first index clicked is kept, and
            // Choose is called once after the loop.
            for (int i = 0; i < n; i++) { if (DrawCard(rects[i], rm.Offer[i], i, canClick, glow) && chosen < 0) chosen = i; }
            if (chosen >= 0) rm.Choose(chosen, "CLICK");
        }

        bool DrawCard(Rect rect, UpgradeOption o, int index, bool canClick, float glow)
        {
            bool hover = Hovering(rect);
            var rarity = RarityColor(o.Rarity);
            // A hovered card grows 4 px on each side and 6 px top and bottom; hover is tested on
            // the original rect, the click on the grown one.
            Rect r = hover ? new Rect(rect.x - 4f, rect.y - 6f, rect.width + 8f, rect.height + 12f) : rect;
            Fill(r, hover ? new Color(0.085f, 0.135f, 0.185f, 0.98f) : new Color(0.055f, 0.075f, 0.110f, 0.97f));
            Bordered(r, hover ? Color.white : new Color(rarity.r, rarity.g, rarity.b, glow), hover ? 2.5f : 1f);
            // A 3 px rarity-coloured strip across the top, full strength when hovered and 0.85
            // alpha otherwise.
            Fill(new Rect(r.x, r.y, r.width, 3f), hover ? rarity : new Color(rarity.r, rarity.g, rarity.b, 0.85f));
            if (hover) Fill(new Rect(r.x, r.y + r.height - 26f, r.width, 26f), new Color(0.31f, 0.84f, 0.88f, 0.16f));

            GUI.Label(new Rect(r.x + 14f, r.y + 14f, 60f, 22f), "[" + (index + 1) + "]", _mid);
            GUI.Label(new Rect(r.x + r.width - 90f, r.y + 17f, 76f, 18f), o.Glyph, _tinyC);
            var rarityStyle = Clone(_tiny, TextAnchor.UpperRight); rarityStyle.fontSize = 10;
            rarityStyle.normal.textColor = rarity;
            GUI.Label(new Rect(r.x + r.width - 110f, r.y + 36f, 96f, 14f), RarityName(o.Rarity), rarityStyle);
            var title = Clone(_label, TextAnchor.UpperLeft); title.fontSize = 18; title.wordWrap = true;
            title.normal.textColor = hover ? Color.white : Text;
            GUI.Label(new Rect(r.x + 14f, r.y + 46f, r.width - 28f, 46f), o.Title, title);
            var body = Clone(_small, TextAnchor.UpperLeft); body.wordWrap = true;
            body.normal.textColor = hover ? Text : Dim;
            GUI.Label(new Rect(r.x + 14f, r.y + 96f, r.width - 28f, 60f), o.Desc, body);
            if (hover && canClick)
            {
                var hint = Clone(_tinyC, TextAnchor.MiddleCenter); hint.normal.textColor = Cyan;
                GUI.Label(new Rect(r.x, r.y + r.height - 24f, r.width, 20f), "CLICK TO INSTALL", hint);
            }

            // The press is consumed only when clicking is allowed; otherwise it is left for other
            // controls.
            if (canClick && Clicked(r)) { Event.current.Use(); return true; }
            return false;
        }

        void DrawEndScreen(RunManager rm)
        {
            // Only Extracted counts as success; any other state reaching this screen gets the red
            // breach styling.
            bool ok = rm.State == RunState.Extracted;
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.78f));
            float top = Screen.height * 0.20f;
            var title = Clone(_hugeC, TextAnchor.MiddleCenter); title.fontSize = 46;
            title.normal.textColor = ok ? Cyan : Red;
            GUI.Label(new Rect(0f, top, Screen.width, 60f), ok ? "EXTRACTED" : "HULL BREACH", title);
            GUI.Label(new Rect(0f, top + 62f, Screen.width, 22f), ok ? "SALVAGE BANKED · THE ANCHOR GROWS" : "SALVAGE LOST · THE SWARM KEEPS IT", _tinyC);

            const float bw = 560f;
            // A 560-wide stats box centred under the title, 104 px below it.
            Rect box = new Rect((Screen.width - bw) * 0.5f, top + 104f, bw, 196f);
            Fill(box, PanelCol); Bordered(box, new Color(1f, 1f, 1f, 0.14f), 1f);
            float rowY = box.y + 20f;
            StatRow(box.x + 24f, rowY, "TIME SURVIVED", Clock(rm.FinalTime), Text);
            rowY += 32f;
            StatRow(box.x + 24f, rowY, (ok ? "SALVAGE BANKED" : "SALVAGE LOST"), Mathf.FloorToInt(rm.FinalSalvage).ToString(), ok ? Amber : Red);
            rowY += 32f;
            StatRow(box.x + 24f, rowY, "SWARM DESTROYED", rm.FinalKills.ToString(), Text);
            rowY += 32f;
            StatRow(box.x + 24f, rowY, "AUGMENT LEVEL", rm.FinalLevel.ToString(), Text);
            rowY += 38f;
            GUI.Label(new Rect(box.x + 24f, rowY, bw - 48f, 18f), "TOTAL SALVAGE EVER " + rm.TotalSalvage + "   ·   BEST RUN " + rm.BestRunSalvage + "   ·   RUNS " + rm.Runs, _tiny);

            const float btnW = 300f, btnH = 48f;
            // The two buttons and their 18 px gap form a 618-wide pair centred on screen.
            Rect btn = new Rect((Screen.width - (btnW * 2 + 18f)) * 0.5f, top + 322f, btnW, btnH);
            Rect btn2 = new Rect(btn.x + btnW + 18f, top + 322f, btnW, btnH);
            // Both buttons call Restart; they differ only in the AutoDeploy value set just before
            // it.
            if (Button(btn, "REDEPLOY"))   { RunManager.AutoDeploy = true; rm.Restart(); }
            if (Button(btn2, "OPEN THE FORGE")) { RunManager.AutoDeploy = false; rm.Restart(); }
            var foot = Clone(_tinyC, TextAnchor.MiddleCenter); foot.normal.textColor = Dim;
            GUI.Label(new Rect(0f, top + 378f, Screen.width, 18f), "REDEPLOY DROPS YOU STRAIGHT BACK IN   ·   THE FORGE SPENDS BANKED SALVAGE", foot);
        }

        void StatRow(float x, float y, string label, string value, Color valueColor)
        {
            GUI.Label(new Rect(x, y, 320f, 20f), label, _tiny);
            var v = Clone(_label, TextAnchor.MiddleRight); v.normal.textColor = valueColor;
            // The value column starts 320 px in and is 192 wide, so it ends at the box's inner
            // right edge (320 + 192 = 560 - 48); it is raised 4 px to line up the larger font with
            // the label.
            GUI.Label(new Rect(x + 320f, y - 4f, 192f, 22f), value, v);
        }
    }
}
