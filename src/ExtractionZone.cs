/*
 * Runs the extraction gate's timed windows from RunManager.RunTime, tracks whether the player
 * stands inside on the flat plane, and accumulates channel progress while the player holds E
 * during an open window. Once per frame, Update measures the player position, calls UpdateWindow
 * to set the public window fields and fire logs or the warning sound, updates or decays Progress,
 * then calls UpdateVisuals. UpdateVisuals reads those same fields to pulse the gate and show a
 * blinking ring. When Progress reaches 1, RunManager.OnExtracted is called.
 */
using UnityEngine;

namespace Voidforged
{
    /// <summary>
    /// The revealed Extraction Gate. It only opens in timed windows: the first after a fixed
    /// delay, then repeating on a cycle. Standing inside while the window is open starts a
    /// channel; otherwise the progress decays gradually.
    /// </summary>
    public class ExtractionZone : MonoBehaviour
    {
        /// <summary>
        /// Times are in seconds of run time. Windows are open from 50 to 62, 105 to 117, 160 to
        /// 172, and so on, and the warning starts 5 seconds before each.
        /// </summary>
        public const float FirstWindow = 50f;
        public const float Cycle = 55f;
        public const float WindowLength = 12f;
        public const float WarningLead = 5f;

        public float radius = 3.2f;
        public float channelTime = 3.5f;

        public float Progress;       // 0..1 channel progress (for the HUD)
        public bool PlayerInside;
        public bool Channeling;
        public bool WindowOpen;
        public float TimeLeft;
        public float UntilNext;
        public bool WindowSoon;

        /// <summary>
        /// The authored scale is stored once so the pulse multiplies it instead of compounding
        /// frame over frame.
        /// </summary>
        Vector3 _baseScale;
        float _pulse;
        float _ringPulse;
        bool _wasOpen;
        bool _warned;
        Transform _ring;
        MeshRenderer _ringMr;

        void Awake()
        {
            _baseScale = transform.localScale;
            BuildRing();
        }

        void BuildRing()
        {
            // Without a GameBootstrap no ring is built, and _ring stays null, so UpdateVisuals
            // skips all ring work.
            if (GameBootstrap.I == null) return;
            var go = new GameObject("WindowRing");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 0.05f, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = VfMesh.Ring(40, 0.92f, 1f);
            _ringMr = go.AddComponent<MeshRenderer>();
            _ringMr.sharedMaterial = GameBootstrap.I.GlowMaterial(new Color(0.36f, 0.96f, 1f), 1.6f);
            _ringMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _ringMr.receiveShadows = false;
            _ring = go.transform;
            _ring.gameObject.SetActive(false);
        }

        void Update()
        {
            // Unscaled time keeps the gate animating even when the game time scale is zero.
            _pulse += Time.unscaledDeltaTime;
            var p = PlayerController.I;
            var rm = RunManager.I;
            if (p == null || rm == null) return;

            Vector3 flatPos = new Vector3(p.transform.position.x, 0f, p.transform.position.z);
            Vector3 flatZone = new Vector3(transform.position.x, 0f, transform.position.z);
            PlayerInside = Vector3.Distance(flatPos, flatZone) <= radius;

            UpdateWindow(rm);

            // All four conditions are required, and releasing E or leaving the radius drops
            // straight into decay.
            bool channel = PlayerInside && rm.IsRunning && WindowOpen && Input.GetKey(KeyCode.E);
            Channeling = channel;

            if (channel)
            {
                // The 0.5 floor on channelTime keeps the fill from being instant. With 3.5,
                // progress rises about 0.286 per second, so a full channel takes 3.5 seconds.
                Progress += Time.deltaTime / Mathf.Max(0.5f, channelTime);
                if (Progress >= 1f)
                {
                    Progress = 1f;
                    rm.OnExtracted();
                }
            }
            else if (Progress > 0f)
            {
                // Progress drains slower while the window is open than while it is closed. At 0.5
                // progress, a closed window empties it in about 0.45 seconds.
                float decay = WindowOpen ? 0.65f : 1.1f;
                Progress = Mathf.Max(0f, Progress - Time.deltaTime * decay);
            }

            UpdateVisuals();
        }

        void UpdateWindow(RunManager rm)
        {
            float t = rm.RunTime;
            if (t < FirstWindow)
            {
                WindowOpen = false;
                TimeLeft = 0f;
                UntilNext = FirstWindow - t;
            }
            else
            {
                // For example, at t=108 the phase is 58 mod 55 = 3, so the window is open with
                // TimeLeft 9. At t=120 the phase is 15, so it is closed with UntilNext 40.
                float phase = Mathf.Repeat(t - FirstWindow, Cycle);
                if (phase < WindowLength)
                {
                    WindowOpen = true;
                    TimeLeft = WindowLength - phase;
                    UntilNext = 0f;
                }
                else
                {
                    WindowOpen = false;
                    TimeLeft = 0f;
                    UntilNext = Cycle - phase;
                }
            }

            // This also becomes true before the first window, from t=45.
            WindowSoon = !WindowOpen && UntilNext <= WarningLead;

            // Logging happens only on transitions. _wasOpen starts false, so the first log is the
            // opening at t=50.
            if (WindowOpen != _wasOpen)
            {
                _wasOpen = WindowOpen;
                Trace.Log("WINDOW " + (WindowOpen ? "open" : "close") + " t=" + t.ToString("0.0") +
                          " salvage=" + Mathf.FloorToInt(rm.SalvageCarried).ToString());
            }

            // _warned latches, so the sound plays once per approach. It clears while a window is
            // open, re-arming the warning for the next cycle.
            if (WindowSoon && !_warned)
            {
                _warned = true;
                Trace.Log("WINDOW warn t=" + t.ToString("0.0") + " until=" + UntilNext.ToString("0.0"));
                SoundManager.PlayWindow();
            }

            if (WindowOpen) _warned = false;
        }

        void UpdateVisuals()
        {
            // The pulse is stronger while open and gets a constant 5% enlargement. Only X and Z
            // are scaled, so the gate keeps its height.
            float pulse = 1f + Mathf.Sin(_pulse * 2.2f) * (WindowOpen ? 0.035f : 0.015f);
            if (WindowOpen) pulse += 0.05f;
            transform.localScale = new Vector3(_baseScale.x * pulse, _baseScale.y, _baseScale.z * pulse);
            transform.Rotate(0f, 20f * Time.unscaledDeltaTime, 0f, Space.World);

            if (_ring == null) return;
            // The ring is toggled only when its state differs, avoiding a SetActive call every
            // frame.
            if (_ring.gameObject.activeSelf != WindowOpen) _ring.gameObject.SetActive(WindowOpen);
            if (!WindowOpen) return;

            _ringPulse += Time.unscaledDeltaTime;
            float ringPulse = 1f + Mathf.Sin(_ringPulse * 6f) * 0.03f;
            float ringScale = radius * 1.02f * ringPulse;
            _ring.localScale = new Vector3(ringScale, 1f, ringScale);
            _ring.Rotate(0f, -70f * Time.unscaledDeltaTime, 0f, Space.Self);

            if (_ringMr != null)
            {
                // In the last 3 seconds of a window the ring flickers between full and 0.25
                // brightness, signalling that it is closing.
                float blink = TimeLeft > 3f ? 1f : (Mathf.Sin(_ringPulse * 22f) > 0f ? 1f : 0.25f);
                Color ringColor = new Color(0.36f, 0.96f, 1f) * (1.2f + blink * 0.6f);
                _ringMr.sharedMaterial = GameBootstrap.I.GlowMaterial(ringColor, 1.6f + blink * 0.8f);
            }
        }
    }
}
