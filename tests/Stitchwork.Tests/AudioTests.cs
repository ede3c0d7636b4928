using System.IO;
using Stitchwork.Handlers;
using UnityEngine;
using Xunit;

namespace Stitchwork.Tests;

/// <summary>
/// Tests in one xUnit collection run one at a time, which matters here because they share the sound
/// folder, the dump folder and the handler's static state.
/// </summary>
[Collection("Plugin")]
public class AudioTests
{
    /// <summary>
    /// Builds a 16-bit PCM WAV in memory with samples interleaved by channel; a LIST chunk sits
    /// between fmt and data, so the reader has to skip unknown chunks instead of expecting data
    /// right after fmt.
    /// </summary>
    static byte[] Wav16(short[] samples, int channels, int rate)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write("RIFF"u8.ToArray()); w.Write(36 + samples.Length * 2); w.Write("WAVE"u8.ToArray());
        w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write((short)channels);
        // Byte rate and block align follow from 16-bit samples: for 2 channels at 22050 Hz that is
        // 88200 bytes per second and 4 bytes per frame.
        w.Write(rate); w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write("LIST"u8.ToArray()); w.Write(3); w.Write(new byte[] { 1, 2, 3, 0 });   // an odd chunk, padded
        w.Write("data"u8.ToArray()); w.Write(samples.Length * 2);
        foreach (short s in samples) w.Write(s);
        return ms.ToArray();
    }

    [Fact]
    public void APlayedClipIsReplacedByItsWavFileAndAMutedClipIsSilent()
    {
        Directory.CreateDirectory(AudioHandler.SoundFolder);
        // Four stereo samples make two frames, so the replacement should report 2 samples per
        // channel at 22050 Hz.
        File.WriteAllBytes(Path.Combine(AudioHandler.SoundFolder, "hornet_jump.wav"), Wav16(new short[] { 16384, -16384, 0, 32767 }, 2, 22050));
        // The first line is wholly a comment; on the second, the text after # is dropped and the
        // spaces trimmed, leaving bell_toll.
        File.WriteAllText(Path.Combine(AudioHandler.SoundFolder, "mute.txt"), "# too loud\nbell_toll  # the bell\n");
        AudioHandler.Reload();

        var source = new GameObject("Hornet").AddComponent<AudioSource>();
        source.clip = AudioClip.Create("hornet_jump", 100, 1, 44100, false);
        source.Play();
        AudioClip heard = source.LastPlayed;
        // The replacement is heard instead of the 100-sample mono clip and carries the PATCHWORK_
        // prefix.
        Assert.Equal("PATCHWORK_hornet_jump", heard.name);
        Assert.Equal((2, 22050, 2), (heard.channels, heard.frequency, heard.samples));
        var data = new float[4];
        heard.GetData(data, 0);
        // Each 16-bit value is divided by 32768: 16384 gives 0.5 and 32767 gives just under 1.
        Assert.Equal(new[] { 0.5f, -0.5f, 0f, 32767 / 32768f }, data);

        source.PlayOneShot(AudioClip.Create("bell_toll", 100, 1, 44100, false));
        Assert.Equal(("PATCHWORK_bell_toll", 1), (source.LastPlayed.name, source.LastPlayed.samples));   // a one-sample silence
        Assert.True(AudioHandler.IsRootMuted("bell_toll"));
        // Unmuting rewrites mute.txt; the check below shows the bell_toll line is removed while
        // the comment line is kept.
        AudioHandler.SetRootMute("bell_toll", false);
        Assert.False(AudioHandler.IsMuted("bell_toll"));
        Assert.Equal("# too loud", File.ReadAllText(Path.Combine(AudioHandler.SoundFolder, "mute.txt")).Trim());

        File.AppendAllText(Path.Combine(AudioHandler.SoundFolder, "mute.txt"), "needle\n");
        // Up to 200 waits of 50 ms, ticking the engine after each so the watcher's reload of the
        // edited list can be applied.
        for (int i = 0; i < 200 && !AudioHandler.IsMuted("needle"); i++)     // the watcher sees the edit
        {
            System.Threading.Thread.Sleep(50);
            StandInEngine.Tick();
        }
        Assert.True(AudioHandler.IsMuted("needle"));
        AudioHandler.SetRootMute("needle", false);

        var fine = AudioClip.Create("needle", 10, 1, 44100, false);
        Assert.Same(fine, AudioHandler.Heard(fine));                  // no file, no mute: the game's own clip
        Assert.Contains(AudioHandler.GetClipInventory(), e => e.ClipName == "hornet_jump" && e.HasReplacement);
        Directory.Delete(AudioHandler.SoundFolder, true);
        AudioHandler.Reload();
    }

    [Fact]
    public void ADumpedClipIsRecordedAsAWavThatLoadsBackAsItsReplacement()
    {
        var clip = AudioClip.Create("PATCHWORK_lace_laugh", 4800, 1, 48000, false);   // the dump drops the prefix
        var tone = new float[4800];
        // A sawtooth stepping by 0.01 from -0.5 to 0.49 and repeating every 100 samples, so any
        // shift or scaling in the round trip shows.
        for (int i = 0; i < tone.Length; i++) tone[i] = i % 100 / 100f - 0.5f;
        clip.SetData(tone, 0);
        bool? ok = null;
        string message = null;
        Plugin.Instance.StartCoroutine(AudioDumper.CaptureClipAsync(clip, (o, m) => { ok = o; message = m; }));
        // The capture runs as a coroutine; the engine is ticked until the callback sets ok, for at
        // most 200 rounds.
        for (int i = 0; i < 200 && ok == null; i++) { StandInEngine.Tick(); System.Threading.Thread.Sleep(1); }
        Assert.True(ok, message);

        string dumped = Path.Combine(AudioDumper.DumpPath, "lace_laugh.wav");
        Directory.CreateDirectory(AudioHandler.SoundFolder);
        File.Copy(dumped, Path.Combine(AudioHandler.SoundFolder, "lace_laugh.wav"), true);
        AudioHandler.Reload();
        AudioClip back = AudioHandler.Heard(AudioClip.Create("lace_laugh", 1, 1, 48000, false));
        Assert.Equal((1, 48000), (back.channels, back.frequency));      // the stereo capture folds back to mono
        var got = new float[back.samples];
        back.GetData(got, 0);
        Assert.True(got.Length >= 4800, got.Length.ToString());
        // Matching to three decimal places leaves room for 16-bit quantisation; a result longer
        // than the tone is accepted.
        for (int i = 0; i < 4800; i++) Assert.Equal(tone[i], got[i], 3);
        Directory.Delete(AudioHandler.SoundFolder, true);
        AudioHandler.Reload();
    }

    [Fact]
    public void TheDumpAndThePreviewOfAReplacedClipGiveTheGamesOwnSound()
    {
        Directory.CreateDirectory(AudioHandler.SoundFolder);
        File.WriteAllBytes(Path.Combine(AudioHandler.SoundFolder, "shaw.wav"), Wav16(new short[4800], 1, 48000));   // a silent replacement
        AudioHandler.Reload();
        var clip = AudioClip.Create("shaw", 4800, 1, 48000, false);
        var tone = new float[4800];
        for (int i = 0; i < tone.Length; i++) tone[i] = i % 100 / 100f - 0.5f;
        clip.SetData(tone, 0);

        AudioDumper.Preview(clip);
        // Preview plays the game's own clip, not the silent shaw.wav replacement; passing true
        // also finds the preview source if it is inactive.
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(true), s => s.name == "StitchworkAudioPreview" && s.LastPlayed == clip);
        AudioDumper.StopPreview();
        bool? ok = null;
        Plugin.Instance.StartCoroutine(AudioDumper.CaptureClipAsync(clip, (o, _) => ok = o));
        for (int i = 0; i < 200 && ok == null; i++) { StandInEngine.Tick(); System.Threading.Thread.Sleep(1); }
        var wav = File.ReadAllBytes(Path.Combine(AudioDumper.DumpPath, "shaw.wav"));
        // tone[75] is 0.25; the 16-bit value read after a 44-byte header must scale back to it,
        // showing the dump recorded the tone rather than the silent replacement.
        Assert.Equal(tone[75], System.BitConverter.ToInt16(wav, 44 + 2 * 75) / 32768f, 3);
        Directory.Delete(AudioHandler.SoundFolder, true);
        AudioHandler.Reload();
    }

    [Fact]
    public void TheClipsOfASessionAreInTheCatalogAtItsEndAndOnAReload()
    {
        Directory.CreateDirectory(AudioHandler.SoundFolder);
        File.WriteAllText(Path.Combine(AudioHandler.SoundFolder, "mute.txt"), "bell_toll\n");
        AudioHandler.Reload();
        string catalog = Path.Combine(Plugin.BasePath, "audio-catalog.txt");
        var source = new GameObject("Organ").AddComponent<AudioSource>();
        source.PlayOneShot(AudioClip.Create("organ_drone", 10, 1, 44100, false));
        // Quitting writes the catalog with the clips played so far; Reload writes it again,
        // picking up organ_swell, which was played after the quit.
        Application.Quit();
        Assert.Contains("organ_drone", File.ReadAllLines(catalog));
        source.PlayOneShot(AudioClip.Create("organ_swell", 10, 1, 44100, false));
        AudioHandler.Reload();
        Assert.Contains("organ_swell", File.ReadAllLines(catalog));
        Object.Destroy(source.gameObject);
        Directory.Delete(AudioHandler.SoundFolder, true);
        AudioHandler.Reload();
    }

}
