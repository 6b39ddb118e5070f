/*
 * Plays named tone cues. Each Play call returns early when muted, otherwise creates the shared
 * AudioSource on first use, then looks up the cue's clip by name or synthesises and caches it, and
 * fires it as a one-shot. Clips are cached by name alone, so the pitch and length given on a cue's
 * first play fix its sound from then on.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Voidforged
{
    /// <summary>
    /// Every sound cue is a short tone made once in code and played through one AudioSource that
    /// outlives scene reloads; there are no sound files.
    /// </summary>
    public static class SoundManager
    {
        /// <summary>
        /// Checked only when a cue starts, so muting drops new cues but lets one already playing
        /// finish.
        /// </summary>
        public static bool Muted;
        static AudioSource _source;
        /// <summary>
        /// Static, so cached clips survive scene reloads along with the source.
        /// </summary>
        static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();

        public static void ToggleMute() { Muted = !Muted; }

        public static void PlayWindow() { Play("window", 660f, 0.4f, 0.5f); }
        public static void PlayHit() { Play("hit", 880f, 0.04f, 0.15f); }
        public static void PlayPickup() { Play("pickup", 1320f, 0.06f, 0.2f); }
        public static void PlayShoot() { Play("shoot", 990f, 0.05f, 0.12f); }
        public static void PlayDamage() { Play("damage", 160f, 0.18f, 0.5f); }
        public static void PlayLevelUp() { Play("levelup", 740f, 0.35f, 0.5f); }
        public static void PlayExtract() { Play("extract", 520f, 0.8f, 0.6f); }
        public static void PlayKill(bool big) { if (big) Play("killbig", 70f, 0.7f, 0.8f); else Play("kill", 300f, 0.08f, 0.25f); }
        public static void PlayBoom() { Play("boom", 55f, 0.6f, 0.8f); }
        public static void PlayDeny() { Play("deny", 120f, 0.15f, 0.4f); }
        public static void PlayBuy() { Play("buy", 1050f, 0.2f, 0.4f); }
        public static void PlayDeploy() { Play("deploy", 440f, 0.45f, 0.5f); }
        public static void PlayClick() { Play("click", 1500f, 0.03f, 0.3f); }

        static void Play(string name, float pitch, float seconds, float volume)
        {
            if (Muted) return;
            // Unity's null check also matches a destroyed source, so a lost source is rebuilt
            // here.
            if (_source == null)
            {
                var go = new GameObject("Sound");
                Object.DontDestroyOnLoad(go);
                _source = go.AddComponent<AudioSource>();
                _source.playOnAwake = false;
            }
            AudioClip clip;
            if (!_clips.TryGetValue(name, out clip))
            {
                const int rate = 22050;
                // Max(1, ...) keeps a clip at least one sample long; the hit cue gets 0.04 s ×
                // 22050 = 882 samples.
                int n = Mathf.Max(1, Mathf.RoundToInt(seconds * rate));
                var data = new float[n];
                // A sine at the cue's pitch, fading out linearly so it ends without a click.
                for (int i = 0; i < n; i++) data[i] = Mathf.Sin(2f * Mathf.PI * pitch * i / rate) * (1f - (float)i / n);
                clip = AudioClip.Create(name, n, 1, rate, false);
                clip.SetData(data, 0);
                _clips[name] = clip;
            }
            // PlayOneShot lets cues overlap on the one source, each at its own volume.
            _source.PlayOneShot(clip, volume);
        }
    }
}
