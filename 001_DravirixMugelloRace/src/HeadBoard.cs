using System;
using BepInEx.Configuration;
using FistVR;
using UnityEngine;

namespace Dravirix.MugelloRace
{
    /// <summary>
    /// Leaderboard panel placed in front of the player's head, on the head's own axes.
    /// The text borrows the font of the level's "MR_BOARD_TEXT" TextMesh and sits on a
    /// dark backdrop fitted to the text.
    /// </summary>
    public class HeadBoard : MonoBehaviour
    {
        public static HeadBoard Instance;

        private TextMesh _text;
        private Font _asciiFont;

        private Material _depthMat;
        private Material _overlayMat;

        private Transform _bg;
        private Material _bgMatOverlay;
        private Material _bgMatDepth;

        private int _fitQueued;
        private float _nextCfgPoll;
        private float _fitSx = -1f;
        private float _fitSy = -1f;
        private bool _visible;
        private bool _materialLogged;

        public bool Visible { get { return _visible; } }

        public static HeadBoard Create()
        {
            if (Instance != null) return Instance;
            GameObject go = new GameObject("LB_HEAD_BOARD");
            UnityEngine.Object.DontDestroyOnLoad(go);
            HeadBoard hb = go.AddComponent<HeadBoard>();
            hb.Build();
            Instance = hb;
            return hb;
        }

        private void Build()
        {
            _text = gameObject.AddComponent<TextMesh>();

            // Fallback used when the config entry is absent; PollConfig later keeps characterSize
            // in step with the config.
            float baselineSize = MugelloRacePlugin.CfgBoardScale != null ? MugelloRacePlugin.CfgBoardScale.Value : 0.0026f;

            // Borrow the font of the level's own board text.
            Font sharedFont = null;
            GameObject levelText = MugelloRacePlugin.FindByName("MR_BOARD_TEXT");
            if (levelText != null)
            {
                TextMesh levelTM = levelText.GetComponent<TextMesh>();
                if (levelTM != null) sharedFont = levelTM.font;
            }
            if (sharedFont == null) sharedFont = Resources.GetBuiltinResource<Font>("Arial.ttf");    // last resort
            Debug.Log("[MugelloRace] head board font: " + (sharedFont != null ? sharedFont.name : "none"));

            _asciiFont = sharedFont;
            _text.font = sharedFont;
            // A large font size with a tiny characterSize keeps glyphs sharp while the world size
            // stays small, e.g. 64 x 0.0026.
            _text.fontSize = 64;
            _text.characterSize = baselineSize;
            _text.anchor = TextAnchor.UpperLeft;
            _text.alignment = TextAlignment.Left;
            _text.color = new Color(1f, 0.78f, 0.28f);
            _text.richText = false;
            // _pending may already hold text set before the board was built; the board starts
            // hidden until Toggle.
            _text.text = _pending;

            MeshRenderer mr = GetComponent<MeshRenderer>();
            if (mr != null && sharedFont != null)
            {
                // Depth-tested copy of the font material with the mod's own text shader.
                Shader sdf = Shader.Find("Dravirix/MugelloText");
                if (sdf != null)
                {
                    // A copy is made so changing the shader and queue does not alter the shared
                    // font material used by the level text.
                    _depthMat = new Material(sharedFont.material);
                    _depthMat.shader = sdf;
                    // 2450 draws after the backdrop at 2440, so the text lies over the plate.
                    _depthMat.renderQueue = 2450;
                }
                // The font's own material, used when the board is drawn on top.
                _overlayMat = sharedFont.material;

                // The initial choice ignores AlwaysOnTop; ApplyDepthTest picks the final material on
                // the first config poll.
                mr.sharedMaterial = _depthMat != null ? _depthMat : _overlayMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }

            BuildBackground();
            gameObject.SetActive(false);
        }

        // ---------------------------------------------------------------------
        // BACKDROP - translucent black quad behind the text, fitted to the text
        // bounds at runtime.
        // ---------------------------------------------------------------------
        private void BuildBackground()
        {
            GameObject bgGo = new GameObject("LB_BG");
            bgGo.transform.SetParent(transform, false);
            MeshFilter mf = bgGo.AddComponent<MeshFilter>();
            mf.sharedMesh = QuadMesh();

            // Plate material for AlwaysOnTop, built on the text's own shader.
            Shader overlay = _overlayMat != null ? _overlayMat.shader : null;
            if (overlay != null)
            {
                _bgMatOverlay = new Material(overlay);
                _bgMatOverlay.SetTexture("_MainTex", WhiteTexture());
                // Same queue as the depth plate; both stay below the text's 2450.
                _bgMatOverlay.renderQueue = 2440;
            }

            // Builtin unlit shader, used only when AlwaysOnTop is switched off.
            Shader depth = Shader.Find("Sprites/Default");
            if (depth == null) depth = Shader.Find("UI/Default");
            if (depth != null)
            {
                _bgMatDepth = new Material(depth);
                if (_bgMatDepth.HasProperty("_MainTex"))
                    _bgMatDepth.SetTexture("_MainTex", WhiteTexture());
                _bgMatDepth.renderQueue = 2440;
            }

            if (_bgMatOverlay == null && _bgMatDepth == null)
                Debug.LogError("[MugelloRace] board backdrop: no usable shader, plate skipped");

            MeshRenderer bgMr = bgGo.AddComponent<MeshRenderer>();
            bgMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            bgMr.receiveShadows = false;

            _bg = bgGo.transform;
            ApplyBackground();
        }

        private static Texture2D _white;
        private static Texture2D WhiteTexture()
        {
            if (_white != null) return _white;
            _white = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            _white.SetPixel(0, 0, Color.white);
            _white.Apply();
            // Shared by both plate materials and kept across scene loads like the
            // DontDestroyOnLoad board.
            _white.hideFlags = HideFlags.HideAndDontSave;
            return _white;
        }

        // Unit quad on the XY plane: (-0.5..0.5, -0.5..0.5, 0).
        private static Mesh QuadMesh()
        {
            Mesh m = new Mesh();
            m.name = "LB_BG_Quad";
            m.vertices = new Vector3[] {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f),   new Vector3(-0.5f, 0.5f, 0f)
            };
            m.uv = new Vector2[] {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
            };
            m.colors = new Color[] { Color.white, Color.white, Color.white, Color.white };
            m.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        private void ApplyBackground()
        {
            if (_bg == null) return;
            float alpha = (MugelloRacePlugin.CfgBoardBackground != null) ? MugelloRacePlugin.CfgBoardBackground.Value : 0.55f;
            // With AlwaysOnTop off, the overlay material stands in only when no builtin unlit shader
            // was found.
            Material backdrop = OnTop ? _bgMatOverlay : (_bgMatDepth != null ? _bgMatDepth : _bgMatOverlay);
            if (backdrop == null) return;

            MeshRenderer bgMr = _bg.GetComponent<MeshRenderer>();
            if (bgMr != null && bgMr.sharedMaterial != backdrop)
                bgMr.sharedMaterial = backdrop;

            // An alpha of 0 (or near it) hides the plate entirely instead of drawing an invisible
            // quad.
            _bg.gameObject.SetActive(alpha > 0.001f);
            // Near-black, so the plate reads as a card and not a grey smudge.
            Color c = new Color(0.03f, 0.03f, 0.03f, alpha);
            // Both the property and Material.color are set because shaders name their tint
            // differently.
            if (backdrop.HasProperty("_Color")) backdrop.SetColor("_Color", c);
            backdrop.color = c;
        }

        /// <summary>True when the board is drawn over the scene (AlwaysOnTop, on when unset).</summary>
        private static bool OnTop
        {
            get { return MugelloRacePlugin.CfgBoardOnTop == null || MugelloRacePlugin.CfgBoardOnTop.Value; }
        }

        /// <summary>
        /// Size the backdrop to the TextMesh's rendered bounds.
        /// </summary>
        private void FitBackground()
        {
            if (_bg == null || _text == null) return;
            MeshRenderer tr = GetComponent<MeshRenderer>();
            if (tr == null) return;
            // Measured unrotated: the world bounds of a rolled or pitched board would mix the
            // text's width into its height and the other way round.
            Quaternion facing = transform.rotation;
            transform.rotation = Quaternion.identity;
            Bounds b = tr.bounds;
            Vector3 localCenter = transform.InverseTransformPoint(b.center);
            transform.rotation = facing;
            // Empty or not-yet-built text gives zero bounds; skipping keeps the previous plate
            // size.
            if (b.size.y < 0.0001f) return;

            // Horizontal extent of the text.
            float width = Mathf.Sqrt(b.size.x * b.size.x + b.size.z * b.size.z);
            if (width < 0.0001f) return;

            float sx = MugelloRacePlugin.CfgBoardBgScaleX != null ? MugelloRacePlugin.CfgBoardBgScaleX.Value : 1f;
            float sy = MugelloRacePlugin.CfgBoardBgScaleY != null ? MugelloRacePlugin.CfgBoardBgScaleY.Value : 1f;
            // Remembered so PollConfig can tell when the scale keys change and queue another fit.
            _fitSx = sx;
            _fitSy = sy;

            // Extra metres of breathing room beyond the scale factor.
            const float WIDTH_PAD  = 0.012f;
            const float HEIGHT_PAD = 0.004f;

            // bg scale 1 = quad is 1 local unit, so scale == size once at localScale 1.
            _bg.localScale = new Vector3(width * sx + WIDTH_PAD, b.size.y * sy + HEIGHT_PAD, 1f);
            // Just behind the text plane.
            _bg.localPosition = new Vector3(localCenter.x, localCenter.y, +0.003f);
        }

        // ---------------------------------------------------------------------
        // FONT
        // ---------------------------------------------------------------------

        /// <summary>
        /// Adopt the font of the level's "MR_BOARD_TEXT" TextMesh once it exists
        /// and has changed.
        /// </summary>
        private void RefreshAsciiFont()
        {
            GameObject go = MugelloRacePlugin.FindByName("MR_BOARD_TEXT");
            if (go == null) return;
            TextMesh tm = go.GetComponent<TextMesh>();
            if (tm == null || tm.font == null || tm.font == _asciiFont) return;
            _asciiFont = tm.font;
            // Font choice depends on the text, so BoardFonts picks between the level font and
            // others per string.
            ApplyFont(BoardFonts.For(_pending, _asciiFont));
        }

        public void SetText(string text)
        {
            _pending = text;
            RefreshAsciiFont();
            if (_visible && _text != null)
            {
                ApplyFont(BoardFonts.For(text, _asciiFont));
                _text.text = text;
                // The fit waits two frames so the TextMesh bounds reflect the new text before
                // measuring.
                _fitQueued = 2;
            }
        }

        private void ApplyFont(Font f)
        {
            // Unchanged fonts return early so materials are not re-created on every text update.
            if (f == null || _text == null || _text.font == f) return;
            _text.font = f;

            // New font means new pass materials, rebuilt exactly as in Build().
            Shader sdf = Shader.Find("Dravirix/MugelloText");
            // Each font change makes a new Material, so the previous copy is destroyed first.
            if (_depthMat != null) Destroy(_depthMat);
            _depthMat = (sdf != null && f.material != null) ? new Material(f.material) : null;
            if (_depthMat != null) { _depthMat.shader = sdf; _depthMat.renderQueue = 2450; }
            _overlayMat = f.material;
            MeshRenderer mr = GetComponent<MeshRenderer>();
            if (mr != null && _overlayMat != null)
                mr.sharedMaterial = OnTop ? _overlayMat : (_depthMat != null ? _depthMat : _overlayMat);
            _fitQueued = 2;
        }

        public void Toggle()
        {
            _visible = !_visible;
            // The object is activated before Place and the fit, since LateUpdate does not run
            // while inactive.
            gameObject.SetActive(_visible);

            // Pick up the level's font on open.
            RefreshAsciiFont();

            if (_visible && _text != null)
            {
                ApplyFont(BoardFonts.For(_pending, _asciiFont));
                _text.text = _pending;
                // Config is read at once on open rather than waiting up to a second for
                // LateUpdate's poll.
                PollConfig();
                _fitQueued = 2;
                Place();
            }
        }

        private void LateUpdate()
        {
            if (!_visible) return;
            Place();

            // Counts down 2 to 0 and fits exactly once on reaching zero; later requests restart
            // the count.
            if (_fitQueued > 0 && --_fitQueued == 0)
                FitBackground();

            // Re-read the config once a second.
            if (Time.unscaledTime < _nextCfgPoll) return;
            _nextCfgPoll = Time.unscaledTime + 1f;
            PollConfig();
        }

        private void PollConfig()
        {
            if (MugelloRacePlugin.CfgBoardScale != null && _text != null)
                if (Mathf.Abs(_text.characterSize - MugelloRacePlugin.CfgBoardScale.Value) > 0.00001f)
                {
                    _text.characterSize = MugelloRacePlugin.CfgBoardScale.Value;
                    _fitQueued = 2;
                }

            // Background resize is driven by the background scale keys.
            float sx = MugelloRacePlugin.CfgBoardBgScaleX != null ? MugelloRacePlugin.CfgBoardBgScaleX.Value : 1f;
            float sy = MugelloRacePlugin.CfgBoardBgScaleY != null ? MugelloRacePlugin.CfgBoardBgScaleY.Value : 1f;
            // Tolerance avoids refits from float noise; the initial -1 values force one fit on the
            // first poll.
            if (Mathf.Abs(sx - _fitSx) > 0.001f || Mathf.Abs(sy - _fitSy) > 0.001f) _fitQueued = 2;

            if (MugelloRacePlugin.CfgBoardForward != null) _fwd = MugelloRacePlugin.CfgBoardForward.Value;
            if (MugelloRacePlugin.CfgBoardRight != null) _right = MugelloRacePlugin.CfgBoardRight.Value;
            if (MugelloRacePlugin.CfgBoardDown != null) _down = MugelloRacePlugin.CfgBoardDown.Value;
            ApplyBackground();
            ApplyDepthTest();
        }

        // Metres from the head, on the head's own axes.
        private float _fwd = 0.62f;
        private float _right = 0.19f;
        private float _down = 0.13f;
        private string _pending = "LEADERBOARD";

        private void Place()
        {
            // Player head if there is one, else the main camera.
            FistVR.FVRPlayerBody body = FistVR.GM.CurrentPlayerBody;
            Transform head;
            if (body != null && body.Head != null)
                head = body.Head;
            else
            {
                Camera cam = Camera.main;
                if (cam == null) return;
                head = cam.transform;
            }
            // Example with defaults: 0.62 m ahead, 0.19 m right and 0.13 m below the head.
            transform.position = head.position + head.forward * _fwd + head.right * _right - head.up * _down;
            // Facing away from the head makes the TextMesh read the right way round; head.up keeps
            // it level with head roll.
            transform.rotation = Quaternion.LookRotation(transform.position - head.position, head.up);
        }

        /// <summary>
        /// Pick the text material: the depth-tested pass only when AlwaysOnTop is off
        /// and DepthTested is on, otherwise the font's own material.
        /// </summary>
        private void ApplyDepthTest()
        {
            MeshRenderer mr = GetComponent<MeshRenderer>();
            if (mr == null) return;
            // A missing DepthTested key counts as on; AlwaysOnTop wins over it.
            Material want = (!OnTop && (MugelloRacePlugin.CfgBoardDepthTested == null || MugelloRacePlugin.CfgBoardDepthTested.Value))
                ? (_depthMat != null ? _depthMat : _overlayMat) : _overlayMat;
            if (want != null && mr.sharedMaterial != want)
            {
                mr.sharedMaterial = want;
                // Logged once only, because this runs every config poll.
                if (!_materialLogged)
                {
                    _materialLogged = true;
                    Debug.Log("[MugelloRace] head board material: "
                        + (want.shader != null ? want.shader.name : "?") + " onTop=" + OnTop);
                }
            }
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
