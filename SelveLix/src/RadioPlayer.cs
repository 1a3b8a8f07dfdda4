/*
 * Plays a network audio stream through libVLC, which it calls directly over P/Invoke with video
 * turned off. Ensure creates the native instance and player once, Open picks a Windows audio
 * output and loads a URL, and Play starts playback along with a 250 ms DispatcherTimer. Each timer
 * tick reads the player state, retries any pending volume change, and turns state changes into
 * MediaOpened, buffering, MediaEnded and MediaFailed events. Close stops playback but keeps the
 * native handles for reuse. Dispose also releases the handles. Ticks run on the dispatcher of the
 * thread that first called Open or Play.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Threading;

/// <summary>
/// Wraps the message in a new Exception, so handlers read ErrorException but get no native error
/// detail or inner exception.
/// </summary>
public class RadioFailure : EventArgs { public Exception ErrorException; public RadioFailure(string message) { ErrorException = new Exception(message); } }

public sealed class RadioPlayer : IDisposable {
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool SetDllDirectory(string path);
    /// <summary>
    /// The options argument is an array of pointers to null-terminated strings, which Ensure builds
    /// with Utf8.
    /// </summary>
    [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr libvlc_new(int count, [In] IntPtr[] options);
    [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern void libvlc_release(IntPtr i);
    [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr libvlc_media_player_new(IntPtr i);
    [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern void libvlc_media_player_release(IntPtr p);
    [DllImport("libvlc.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern IntPtr libvlc_media_new_location(IntPtr i, string url);
    [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern void libvlc_media_release(IntPtr m);
    [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern void libvlc_media_player_set_media(IntPtr p, IntPtr m);
    [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern int libvlc_media_player_play(IntPtr p);
    [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern void libvlc_media_player_stop(IntPtr p);
    [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern int libvlc_media_player_get_state(IntPtr p);
    [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr libvlc_media_player_get_media(IntPtr p);
    /// <summary>
    /// The fields must match the native stats struct in count, order and type. Sequential layout
    /// keeps that order, so libvlc_media_get_stats can fill the struct in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MediaStats { public int ReadBytes; public float InputBitrate; public int DemuxBytes; public float DemuxBitrate; public int DemuxCorrupted; public int DemuxDiscontinuity; public int DecodedVideo; public int DecodedAudio; public int DisplayedPictures; public int LostPictures; public int PlayedBuffers; public int LostBuffers; public int SentPackets; public int SentBytes; public float SendBitrate; }
    [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern int libvlc_media_get_stats(IntPtr m, out MediaStats s);
    [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern int libvlc_audio_get_track_count(IntPtr p);
    [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern int libvlc_audio_get_track(IntPtr p);
    [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern int libvlc_audio_get_mute(IntPtr p);
    [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern void libvlc_audio_set_mute(IntPtr p, int mute);
    [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern int libvlc_audio_get_volume(IntPtr p);
    [DllImport("libvlc.dll", CallingConvention = CallingConvention.Cdecl)] static extern int libvlc_audio_set_volume(IntPtr p, int volume);
    [DllImport("libvlc.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern int libvlc_audio_output_set(IntPtr p, string name);
    [DllImport("libvlc.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern void libvlc_audio_output_device_set(IntPtr p, string module, string id);
    /// <summary>
    /// volume is a fraction from 0 to 1. previous holds the last state a tick saw and starts at -1,
    /// so the first real state counts as a change. volumePending stays true until libVLC accepts
    /// the volume. ActualVolume is -1 when there is no player.
    /// </summary>
    IntPtr instance, player; bool opened; double volume = 0.7; DispatcherTimer poll; int previous = -1; bool volumePending = true; public string DiagnosticLogPath; public string AudioOutput = "directsound"; public event EventHandler MediaOpened, MediaEnded, BufferingStarted, BufferingEnded; public event EventHandler<RadioFailure> MediaFailed; public int ActualVolume { get { return player == IntPtr.Zero ? -1 : libvlc_audio_get_volume(player); } }
    /// <summary>
    /// Clamps the value, so 1.3 becomes 1 and -0.2 becomes 0. It then marks the volume pending, so
    /// ticks keep retrying if the player cannot take it yet.
    /// </summary>
    public double Volume { get { return volume; } set { volume = Math.Max(0, Math.Min(1, value)); volumePending = true; ApplyVolume(); } }
    /// <summary>
    /// A negative get_volume means no audio output exists yet, so nothing is tried. Otherwise the
    /// player is unmuted first, and 0.7 is sent as 70. The pending flag clears only when set_volume
    /// returns 0.
    /// </summary>
    void ApplyVolume() { if(player != IntPtr.Zero && libvlc_audio_get_volume(player) >= 0) { if(volumePending) { libvlc_audio_set_mute(player, 0); if(libvlc_audio_set_volume(player, (int)Math.Round(volume * 100d)) == 0) volumePending = false; } } }
    /// <summary>
    /// The caller owns the unmanaged buffer and must free it with Marshal.FreeHGlobal.
    /// </summary>
    static IntPtr Utf8(string s) { byte[] b = System.Text.Encoding.UTF8.GetBytes(s + "\0"); IntPtr p = Marshal.AllocHGlobal(b.Length); Marshal.Copy(b, 0, p, b.Length); return p; }
    /// <summary>
    /// Returns at once when a player exists. The options are therefore read only on the first call,
    /// and changing DiagnosticLogPath later has no effect.
    /// </summary>
    void Ensure() {
        if (player != IntPtr.Zero) return;
        // Both the DLL directory and VLC_PLUGIN_PATH are set before the first libvlc call, so
        // libvlc.dll and its plugins load from the native folder next to the application.
        string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native"); SetDllDirectory(root);
        Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH", Path.Combine(root, "plugins"));
        // network-caching is in milliseconds, so streams buffer about 1.2 seconds.
        var args = new System.Collections.Generic.List<string>{"--no-video", "--no-media-library", "--network-caching=1200"};
        if (!string.IsNullOrEmpty(DiagnosticLogPath)) { args.Add("--verbose=2"); args.Add("--file-logging"); args.Add("--logfile=" + DiagnosticLogPath); } else args.Add("--quiet");
        // libVLC reads its options as UTF-8, so a log path with any letters survives. The native
        // strings are freed in the finally block, so they are released even when libvlc_new throws.
        IntPtr[] o = Array.ConvertAll(args.ToArray(), Utf8); try { instance = libvlc_new(o.Length, o); } finally { foreach(IntPtr p in o) Marshal.FreeHGlobal(p); }
        if (instance == IntPtr.Zero) throw new Exception("Ses motoru başlatılamadı.");
        player = libvlc_media_player_new(instance);
        if (player == IntPtr.Zero) throw new Exception("Ses oynatıcısı oluşturulamadı.");
        // The timer is created but not started. Play starts it after playback begins.
        poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // MediaOpened fires once per Open, and only when the state is 3, audio has been decoded
        // and played, and the volume is readable. player is re-checked after the handler in case
        // the handler disposed this object. After that, only state changes raise events. For
        // example, states 1, 2, 3 give BufferingStarted at 2 and BufferingEnded at 3.
        // BufferingEnded needs a direct move from 2 to 3.
        poll.Tick += delegate { if(player == IntPtr.Zero) return; int s = libvlc_media_player_get_state(player); ApplyVolume(); MediaStats st = Stats(); if(s == 3 && !opened && st.DecodedAudio > 0 && st.PlayedBuffers > 0 && ActualVolume >= 0) { opened = true; if(MediaOpened != null) MediaOpened(this, EventArgs.Empty); if(player == IntPtr.Zero) return; } if (s == previous) return; int old = previous; previous = s; if (s == 3 && old == 2 && BufferingEnded != null) BufferingEnded(this, EventArgs.Empty); else if (s == 2 && BufferingStarted != null) BufferingStarted(this, EventArgs.Empty); else if (s == 6 && MediaEnded != null) MediaEnded(this, EventArgs.Empty); else if (s == 7 && MediaFailed != null) MediaFailed(this, new RadioFailure("Yayın veya Windows ses çıkışı açılamadı. Ayarlar’dan ses çıkışını değiştirebilirsiniz.")); };
    }
    /// <summary>
    /// Stops any earlier stream first. Output names other than mmdevice and waveout fall back to
    /// directsound, so "alsa" becomes directsound. The media is released right after set_media
    /// because the player keeps its own reference. The flags are reset so the next play is tracked
    /// from scratch.
    /// </summary>
    public void Open(Uri uri) { Ensure(); Close(); string output = AudioOutput == "mmdevice" || AudioOutput == "waveout" ? AudioOutput : "directsound"; if(libvlc_audio_output_set(player, output) != 0) throw new Exception("Windows ses çıkışı bulunamadı."); libvlc_audio_output_device_set(player, output, null); IntPtr m = libvlc_media_new_location(instance, uri.AbsoluteUri); if (m == IntPtr.Zero) throw new Exception("Yayın adresi açılamadı."); try { libvlc_media_player_set_media(player, m); } finally { libvlc_media_release(m); } previous = -1; opened = false; volumePending = true; }
    /// <summary>
    /// Throws when play returns nonzero, and in that case polling is not started.
    /// </summary>
    public void Play() { Ensure(); if (libvlc_media_player_play(player) != 0) throw new Exception("Yayın başlatılamadı."); poll.Start(); }
    /// <summary>
    /// Stopping the timer before the player means no tick reads a half-stopped player.
    /// </summary>
    public void Close() {
        if (poll != null) poll.Stop();
        if (player != IntPtr.Zero) libvlc_media_player_stop(player);
        // These resets let the next Open and Play raise MediaOpened and state events again.
        previous = -1; opened = false; volumePending = true;
    }
    /// <summary>
    /// The player is released before the instance it came from. The handles are then zeroed, so a
    /// second Dispose does nothing and the tick handler exits early.
    /// </summary>
    public void Dispose() { Close(); if (player != IntPtr.Zero) { libvlc_media_player_release(player); player = IntPtr.Zero; } if (instance != IntPtr.Zero) { libvlc_release(instance); instance = IntPtr.Zero; } }
    /// <summary>
    /// With no player or no media this returns an all-zero struct. get_media hands back a retained
    /// media, so it is released after the read.
    /// </summary>
    MediaStats Stats() { MediaStats s = new MediaStats(); if (player != IntPtr.Zero) { IntPtr m = libvlc_media_player_get_media(player); if (m != IntPtr.Zero) { libvlc_media_get_stats(m, out s); libvlc_media_release(m); } } return s; }
    /// <summary>
    /// True only after a tick has confirmed playing state and audible output. Open and Close set it
    /// back to false.
    /// </summary>
    public bool AudioReady { get { return opened; } }
    /// <summary>
    /// Each read fetches fresh native stats, and returns 0 when no media is loaded.
    /// </summary>
    public int DecodedAudio { get { return Stats().DecodedAudio; } }
    public int PlayedBuffers { get { return Stats().PlayedBuffers; } }
    /// <summary>
    /// Builds a one-line snapshot of the raw libVLC numbers. It returns "stopped" only when no
    /// player exists, before the first Ensure or after Dispose.
    /// </summary>
    public string DiagnosticSummary() { if(player == IntPtr.Zero) return "stopped"; MediaStats s = Stats(); return "state=" + libvlc_media_player_get_state(player) + " volume=" + ActualVolume + " mute=" + libvlc_audio_get_mute(player) + " tracks=" + libvlc_audio_get_track_count(player) + " selected=" + libvlc_audio_get_track(player) + " decoded=" + s.DecodedAudio + " played=" + s.PlayedBuffers + " read=" + s.ReadBytes; }
}
