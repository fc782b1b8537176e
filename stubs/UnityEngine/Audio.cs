// Stand-in for Unity's audio: clips hold samples; sources record what they played, as nothing can sound.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loaded }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioClip : Object
    {
        private float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public AudioDataLoadState loadState { get; private set; }

        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }

        // A silent clip of lengthSamples per channel, already loaded.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip
        {
            name = name, samples = lengthSamples, channels = channels, frequency = frequency,
            _data = new float[lengthSamples * channels], loadState = AudioDataLoadState.Loaded
        };

        // Copies interleaved samples in from sample offsetSamples on.
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels, n = Math.Min(data.Length, _data.Length - start);
            if (n > 0) Array.Copy(data, 0, _data, start, n);
            return n > 0;
        }
    }

    public class AudioSource : Behaviour
    {
        // Stand-in only: every sound any source played, oldest first ("clip at (x, y, z)").
        public static readonly List<string> History = new List<string>();
        [NonSerialized] private float _playingUntil = -1f;
        [NonSerialized] private bool _playingLoop;

        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public bool playOnAwake = true, loop;

        // True while a clip or one-shot is still running by Time.time.
        public bool isPlaying => isActiveAndEnabled && (_playingLoop || Time.time < _playingUntil);

        public void Play()
        {
            if (clip == null || !isActiveAndEnabled) return;
            _playingLoop = loop;
            _playingUntil = Time.time + Duration(clip);
            Record(clip);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null || !isActiveAndEnabled) return;
            _playingUntil = Math.Max(_playingUntil, Time.time + Duration(clip));
            Record(clip);
        }

        private float Duration(AudioClip c) => c.length / Math.Max(Math.Abs(pitch), 0.01f);

        private void Record(AudioClip c)
        {
            History.Add(c.name + " at " + transform.position.ToString("F1", null));
        }

        // Play on awake: the clip starts when the source becomes active and enabled.
        internal override void EngineEnable()
        {
            if (playOnAwake && clip != null && !isPlaying) Play();
        }
    }
}
