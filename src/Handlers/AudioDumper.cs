using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Stitchwork.Util;

namespace Stitchwork.Handlers
{
    // Plays game sounds for preview and records them as .wav files beside the sprite dump.
    public static class AudioDumper
    {
        private static GameObject _previewGO;

        public static string DumpPath => Path.Combine(SpriteDumper.DumpPath, "Sounds");

        // Starts (or restarts) the given clip on the audition source, from its beginning.
        public static void Preview(AudioClip clip)
        {
            if (clip == null) return;
            if (_previewGO == null)
            {
                // Created once on first use. Hidden and kept across scene loads, so later previews
                // reuse the same source.
                _previewGO = new GameObject("StitchworkAudioPreview") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(_previewGO);
                var src = _previewGO.AddComponent<AudioSource>(); // 2D: full volume whatever is on screen
                src.spatialBlend = 0f;
                src.playOnAwake = false;
            }
            var source = _previewGO.GetComponent<AudioSource>();
            // Stopping first makes a repeat call restart from the beginning rather than carry on.
            source.Stop();
            source.clip = clip;
            source.volume = 1f;
            source.Play();
        }

        /// <summary>The plug-in's own preview and capture sources, which play the game's clip as it is.</summary>
        internal static bool IsOwnSource(AudioSource source) =>
            source.gameObject == _previewGO || source.GetComponent<AudioCaptureFilter>() != null;

        public static bool PreviewPlaying
        {
            get
            {
                if (_previewGO == null) return false;
                var src = _previewGO.GetComponent<AudioSource>();
                return src != null && src.isPlaying;
            }
        }

        public static void StopPreview()
        {
            if (_previewGO == null) return;
            var src = _previewGO.GetComponent<AudioSource>();
            if (src == null) return;
            src.Stop();
        }

        // Plays the clip on its own 2D source at full volume with a capturing filter after it, then writes what
        // was captured out as a 16-bit PCM wav at the clip's own rate and channel count.
        // onDone(ok, lineForTheLog).
        public static IEnumerator CaptureClipAsync(AudioClip clip, Action<bool, string> onDone)
        {
            if (clip == null) { onDone(false, "no vanilla clip in memory for that name."); yield break; }
            var go = new GameObject("StitchworkAudioCapture") { hideFlags = HideFlags.HideAndDontSave };
            var src = go.AddComponent<AudioSource>();
            var cap = go.AddComponent<AudioCaptureFilter>(); // after the source, so it reads the source's output
            src.spatialBlend = 0f;
            src.volume = 1f;
            src.playOnAwake = false;
            src.clip = clip;
            cap.Capturing = true;
            src.Play();
            // Real time ignores the game's time scale. The 2 s margin ends the wait even if the
            // source never reports that it stopped.
            var deadline = Time.realtimeSinceStartup + clip.length + 2f;
            // One frame lets playback start before isPlaying is tested.
            yield return null;
            while (src.isPlaying && Time.realtimeSinceStartup < deadline) yield return null;
            cap.Capturing = false;
            yield return null; // let the last filter callbacks finish
            yield return null;
            src.Stop();
            // The filter reports the mixer's channel count. The clip's count, at least 1, is used
            // only if no callback ran.
            var channels = cap.Channels > 0 ? cap.Channels : Mathf.Max(1, clip.channels);
            // A mono clip captured as stereo is folded back to mono.
            var rate = AudioSettings.outputSampleRate;
            // Copied before the filter's object is destroyed.
            var samples = cap.Samples.ToArray();
            UnityEngine.Object.Destroy(go);
            if (samples.Length == 0) { onDone(false, $"'{clip.name}' capture produced no samples (clip didn't play — muted or zero-length?)."); yield break; }
            // Converted off the main thread so a long clip doesn't freeze the game.
            var clipRate = clip.frequency > 0 ? clip.frequency : rate;
            var clipChannels = clip.channels == 1 && channels == 2 ? 1 : channels;
            // The conversion works on the copied array. Stereo is folded to mono first, so
            // Resample gets the final channel count.
            var convert = System.Threading.Tasks.Task.Run(() => Resample(clipChannels == 1 && channels == 2 ? ToMono(samples) : samples, clipChannels, rate, clipRate));
            while (!convert.IsCompleted) yield return null;
            if (convert.IsFaulted) { onDone(false, $"'{clip.name}': the conversion to {clipRate} Hz failed ({convert.Exception?.GetBaseException().Message})."); yield break; }
            samples = convert.Result;
            IOUtil.EnsureDirectoryExists(DumpPath);
            // The prefix is stripped so a dump is named after the stock clip.
            var name = T2DUtil.SanitizeForFilesystem(clip.name.Replace("PATCHWORK_", ""));
            var path = Path.Combine(DumpPath, name + ".wav");
            WriteWav16(path, samples, clipChannels, clipRate);
            // Frames are samples over channels: 96000 mono samples at 48000 Hz give 96000 frames,
            // 2 s.
            onDone(true, $"{path}  ({samples.Length / Mathf.Max(1, clipChannels)} frames @ {clipRate} Hz, {clipChannels}ch" + (clipRate != rate || clipChannels != channels ? $", converted from {rate} Hz {channels}ch" : "") + ")");
        }

        // Interleaved-stereo to mono, straight average of the two channels.
        internal static float[] ToMono(float[] stereo)
        {
            // An odd trailing sample is dropped.
            var mono = new float[stereo.Length / 2];
            for (var i = 0; i < mono.Length; i++) mono[i] = 0.5f * (stereo[2 * i] + stereo[2 * i + 1]);
            return mono;
        }

        // Interleaved resample from fromRate to toRate with a Lanczos-windowed sinc, 16 new samples to each side.
        // The cutoff is 0.95x the lower rate's Nyquist. Where the rates are equal it returns the input as-is.
        internal static float[] Resample(float[] src, int channels, int fromRate, int toRate)
        {
            // Equal or non-positive rates return the same array, not a copy.
            if (fromRate == toRate || fromRate <= 0 || toRate <= 0) return src;
            var srcFrames = src.Length / channels;
            // Computed in long so that large frame counts times the rate don't overflow int. 48000
            // frames from 48000 to 44100 Hz give 44100.
            var dstFrames = (int)((long)srcFrames * toRate / fromRate);
            var dst = new float[dstFrames * channels];
            var srcPerDst = (double)fromRate / toRate;
            // Downsampling 48000 to 44100 Hz gives 0.95 × 0.91875 ≈ 0.873. Upsampling always gives
            // 0.95.
            var cutoff = 0.95 * Math.Min(1.0, (double)toRate / fromRate);
            // For 0.873 that is about 18.3 source samples each side.
            var a = 16.0 / cutoff; // window half-width in source samples
            // Holds at most floor(2a)+1 taps, so this size always fits.
            var taps = new double[(int)Math.Ceiling(2 * a) + 2];
            for (var i = 0; i < dstFrames; i++)
            {
                var center = i * srcPerDst;
                var lo = Math.Max(0, (int)Math.Ceiling(center - a));
                var hi = Math.Min(srcFrames - 1, (int)Math.Floor(center + a));
                // Dividing by the sum keeps a constant signal at its level near the ends, where
                // fewer taps fall inside the source.
                var sum = 0.0; // normalize by the weights that actually landed inside the source
                for (var j = lo; j <= hi; j++)
                {
                    var x = (j - center) * cutoff; // distance in new samples, <= 16 inside the window
                    var w = Sinc(x) * Sinc(x / 16.0);
                    taps[j - lo] = w;
                    sum += w;
                }
                for (var c = 0; c < channels; c++)
                {
                    var acc = 0.0;
                    for (var j = lo; j <= hi; j++) acc += src[j * channels + c] * taps[j - lo];
                    // If every weight came to zero, the output is silence.
                    dst[i * channels + c] = sum != 0 ? (float)(acc / sum) : 0f;
                }
            }
            return dst;
        }

        /// <summary>
        /// Sinc(0) is taken as 1 rather than 0/0.
        /// </summary>
        private static double Sinc(double x) => Math.Abs(x) < 1e-9 ? 1.0 : Math.Sin(Math.PI * x) / (Math.PI * x);

        private static void WriteWav16(string path, float[] samples, int channels, int frequency)
        {
            var byteRate = frequency * channels * 2;
            var blockAlign = channels * 2;
            // Byte counts. The RIFF size below is the file length minus its 8-byte header: 36
            // header bytes plus the data.
            var dataSize = samples.Length * 2;
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            using var bw = new BinaryWriter(fs);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            bw.Write(36 + dataSize);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            bw.Write(16);
            bw.Write((short)1); // PCM
            bw.Write((short)channels);
            bw.Write(frequency);
            bw.Write(byteRate);
            bw.Write((short)blockAlign);
            bw.Write((short)16);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            bw.Write(dataSize);
            foreach (float s in samples)
                bw.Write((short)Mathf.Clamp(Mathf.RoundToInt(s * 32767f), -32768, 32767));
        }
    }

    // Appends the source's output as it passes through; does nothing until Capturing is set.
    public class AudioCaptureFilter : MonoBehaviour
    {
        public readonly List<float> Samples = new();
        public int Channels;
        /// <summary>
        /// Set from the main thread and read on the audio thread, which calls OnAudioFilterRead.
        /// </summary>
        public volatile bool Capturing;

        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (!Capturing) return;
            Channels = channels;
            Samples.AddRange(data);
            // Zeroing the buffer keeps the capture inaudible.
            Array.Clear(data, 0, data.Length); // the capture itself stays silent
        }
    }
}
