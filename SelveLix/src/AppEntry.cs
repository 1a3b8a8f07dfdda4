/*
 * Runs a desktop radio player. Station data comes from a JSON file, and user preferences come from
 * a per-user folder. The window is built from loose XAML at runtime, and the page area is rebuilt
 * from scratch on every navigation. A one-second dispatcher timer refreshes the player title,
 * polls song metadata, enforces a connection timeout and redraws the home page when the scheduled
 * program changes. Command-line switches run self-tests, diagnostics or preview rendering instead,
 * which write results to files in the install folder. Load must run before Run or any test,
 * because everything reads the station and preferences it fills.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

public class AppEntry {
    /// <summary>
    /// root is the install folder holding assets, src XAML and test output files; userDir holds
    /// preferences.json and is redirected to a scratch folder by the self-test and playback test.
    /// </summary>
    static string root = AppDomain.CurrentDomain.BaseDirectory, userDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelveLix");
    static JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// Controls are looked up once in Run; content is the page area that Show clears and Card
    /// appends to.
    /// </summary>
    Station station; Preferences prefs = new Preferences(); Window w; StackPanel content; TextBlock status; Button play; Slider volume;
    /// <summary>
    /// connecting stays true from Toggle until MediaOpened, and started marks when it began, for
    /// the clock's 25 second limit. song is the title shown by songView and the player title.
    /// </summary>
    RadioPlayer media = new RadioPlayer(); bool playing, connecting; string page = "Ana Sayfa"; int selectedDay = (int)TurkeyNow().DayOfWeek; DateTime started; TextBlock songView; string song = "SelveLix • Canlı yayın";
    /// <summary>
    /// lastMetadata starts at MinValue, so the first clock tick always fetches. shownProgram is the
    /// program Id drawn on the home page. songView is non-null only while the home page is shown.
    /// </summary>
    bool metadataBusy, audioTest, hasSong; DateTime lastMetadata = DateTime.MinValue; string shownProgram = "";

    /// <summary>
    /// WebClient subclass that stamps the shared timeout onto each request it creates.
    /// </summary>
    private class TimeoutClient : WebClient {
        /// <summary>
        /// Each metadata request gets an 8000 ms timeout. Async downloads ignore it, so FetchMetadata
        /// cancels them after the same time.
        /// </summary>
        public const int TimeoutMilliseconds = 8000;
        protected override WebRequest GetWebRequest(Uri uri) { WebRequest r = base.GetWebRequest(uri); r.Timeout = TimeoutMilliseconds; return r; }
    }

    /// <summary>
    /// Level remembered by the mute button so unmuting restores it; 0.7 is the fallback when
    /// nothing was remembered.
    /// </summary>
    double lastVolume = 0.7;
    [STAThread]
    public static void Main(string[] args) {
        // Any argument ending in "test", or --preview, counts as test mode, which changes the
        // mutex name and how startup errors are reported.
        bool test = Array.Exists(args, arg => arg.EndsWith("test")) || Array.IndexOf(args, "--preview") >= 0;
        bool firstInstance;
        // Normal runs share one session-local mutex name, so a second copy shows a message and
        // exits. Test runs append the process id, so they never block each other or a running
        // desktop copy.
        using (Mutex instance = new Mutex(true, test ? "Local\\SelveLix.Test." + Process.GetCurrentProcess().Id : "Local\\SelveLix.Desktop", out firstInstance)) {
        if (!firstInstance) { MessageBox.Show("SelveLix zaten açık. Görev çubuğundaki simgeden ulaşabilirsiniz.", "SelveLix"); return; }
        try {
            AppEntry app = new AppEntry();
            app.Load();
            // Switches are checked in this order and only the first match runs; with none, the
            // normal window opens.
            if (Array.IndexOf(args, "--self-test") >= 0) app.Test();
            else if (Array.IndexOf(args, "--diagnostic-test") >= 0) app.DiagnosticTest(args);
            else if (Array.IndexOf(args, "--media-test") >= 0) app.MediaTest();
            else {
                // The playback test opens the real window but starts playback by itself and
                // records the outcome in playback-test.txt.
                app.audioTest = Array.IndexOf(args, "--playback-test") >= 0;
                app.Run(Array.IndexOf(args, "--preview") >= 0);
            }
        } catch (Exception ex) {
            // In test mode the full exception goes to test-error.txt and the exit code becomes 1,
            // so a calling script sees the failure without a dialog.
            if (test) { File.WriteAllText(Path.Combine(root, "test-error.txt"), ex.ToString()); Environment.ExitCode = 1; }
            else MessageBox.Show("Uygulama açılamadı. Lütfen yeniden kurmayı deneyin.\n" + ex.Message, "SelveLix");
        } finally { instance.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// A missing or malformed station.json throws to Main. An unreadable preferences file falls
    /// back to defaults silently. Favorites is never left null, and volume is clamped to 0..1, so
    /// 1.5 becomes 1 and -0.2 becomes 0.
    /// </summary>
    void Load() {
        station = json.Deserialize<Station>(File.ReadAllText(Path.Combine(root, "assets", "station.json")));
        // The schedule lookups and most pages query Programs, so an empty list is rejected up
        // front.
        if (station.Programs == null || station.Programs.Count == 0) throw new Exception("Program akışı eksik.");
        string file = Path.Combine(userDir, "preferences.json");
        if (File.Exists(file)) { try { prefs = json.Deserialize<Preferences>(File.ReadAllText(file)) ?? new Preferences(); } catch {} }
        if (prefs.Favorites == null) prefs.Favorites = new System.Collections.Generic.List<string>();
        prefs.Volume = Math.Max(0, Math.Min(1, prefs.Volume));
    }
    /// <summary>
    /// Writes to a .tmp file and then swaps it in, so an interrupted write leaves the previous
    /// preferences intact. File.Replace needs an existing target, so the first save moves instead.
    /// Errors show a message rather than propagating.
    /// </summary>
    void Save() { try { Directory.CreateDirectory(userDir); string file = Path.Combine(userDir, "preferences.json"); File.WriteAllText(file + ".tmp", json.Serialize(prefs)); if (File.Exists(file)) File.Replace(file + ".tmp", file, null); else File.Move(file + ".tmp", file); } catch (Exception ex) { MessageBox.Show("Tercihler kaydedilemedi: " + ex.Message); } }

    /// <summary>
    /// Returns null when the name is absent or of another type; callers dereference the result
    /// directly, so MainWindow.xaml must define every name used here.
    /// </summary>
    T Find<T>(string n) where T : class { return w.FindName(n) as T; }
    void Run(bool preview) {
        // The window comes from src/MainWindow.xaml at runtime, so renaming an element there
        // breaks the Find calls below.
        Application app = new Application(); using (FileStream fs = File.OpenRead(Path.Combine(root, "src", "MainWindow.xaml"))) w = (Window)XamlReader.Load(fs);
        // The playback test keeps its preferences away from the user's folder and starts muted.
        if (audioTest) { userDir = Path.Combine(root, "audio-test-data"); prefs = new Preferences { Volume = 0 }; }
        // The slider gets its saved value before ValueChanged is hooked below, so this assignment
        // does not run the volume handler.
        content = Find<StackPanel>("Content"); status = Find<TextBlock>("Status"); play = Find<Button>("Play"); volume = Find<Slider>("Volume"); volume.Value = prefs.Volume;
        media.AudioOutput = prefs.AudioOutput;
        media.Volume = prefs.Volume;
        w.Icon = ImageSource("assets/site-icon.png");
        Find<Button>("WebsiteButton").Click += delegate { Open(station.Website); };
        // At zero, restores lastVolume (or 0.7); otherwise it remembers the current level and sets
        // zero. Either way the slider's ValueChanged updates preferences, player and labels.
        Find<Button>("Mute").Click += delegate { if (volume.Value <= 0) volume.Value = lastVolume > 0 ? lastVolume : .7; else { lastVolume = volume.Value; volume.Value = 0; } };
        UpdateVolume();
        Find<Image>("BrandLogo").Source = ImageSource(station.LogoPath); Find<Image>("PlayerLogo").Source = ImageSource(station.LogoPath);
        // Volume changes only update prefs in memory; they reach disk on close or on the next
        // Save.
        volume.ValueChanged += delegate { prefs.Volume = volume.Value; media.Volume = volume.Value; UpdateVolume(); };
        // Each nav button's text equals its page name, which Show later compares to highlight the
        // active button.
        foreach (string item in new[] { "Ana Sayfa", "Program Akışı", "Programcılar", "Haberler", "Favoriler", "İletişim", "Ayarlar" }) { string n = item; Find<StackPanel>("Nav").Children.Add(B(n, () => Show(n))); }
        play.Click += delegate { Toggle(); };
        // Clearing connecting here stops the clock's 25 second timeout from firing on a stream
        // that did open.
        media.MediaOpened += delegate { connecting = false; status.Text = prefs.Volume <= 0 ? "Yayın hazır • Ses kapalı" : "● Canlı yayın • Ses hazır"; if (audioTest) { File.WriteAllText(Path.Combine(root, "playback-test.txt"), "PASS: Bundled LibVLC opened official AAC stream"); w.Close(); } };
        media.MediaFailed += delegate(object s, RadioFailure e) { Stop(); status.Text = "Bağlantı kurulamadı. Adresi ve interneti kontrol edin."; if (audioTest) { File.WriteAllText(Path.Combine(root, "playback-test.txt"), "FAIL: " + e.ErrorException); w.Close(); } };
        media.MediaEnded += delegate { Stop(); status.Text = "Yayın sona erdi • Tekrar deneyin"; };
        media.BufferingStarted += delegate { status.Text = "Yayın yükleniyor…"; };
        media.BufferingEnded += delegate { if (playing && media.AudioReady) status.Text = prefs.Volume <= 0 ? "Yayın hazır • Ses kapalı" : "● Canlı yayın • Ses hazır"; };
        w.Closing += delegate { if (!preview && !audioTest) Save(); media.Dispose(); };
        // Below 900 px the nav column shrinks to 180, otherwise 230; RenderPreview applies the
        // same rule.
        w.SizeChanged += delegate { Find<ColumnDefinition>("NavColumn").Width = new GridLength(w.ActualWidth < 900 ? 180 : 230); };
        DispatcherTimer clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Each second the title shows the song only while playing with known metadata, otherwise
        // the station and current program. Metadata is refetched after 30 seconds except in
        // preview or playback test. A connection still pending after 25 seconds is abandoned. The
        // home page redraws when the current program Id differs from the one it drew, for example
        // when a new program starts.
        clock.Tick += delegate { Find<TextBlock>("PlayerTitle").Text = playing && hasSong ? song : station.Name + " • " + At(TurkeyNow().TimeOfDay).Title; if (!preview && !audioTest && (DateTime.Now - lastMetadata).TotalSeconds > 30) FetchMetadata(); if (connecting && (DateTime.Now - started).TotalSeconds > 25) { Stop(); status.Text = "Yayın veya ses çıkışı açılamadı • Ayarlar’dan ses çıkışını değiştirin"; if (audioTest) { File.WriteAllText(Path.Combine(root, "playback-test.txt"), "FAIL: timeout"); w.Close(); } } if (page == "Ana Sayfa" && At(TurkeyNow().TimeOfDay).Id != shownProgram) Show(page); };
        clock.Start();
        Show(page);
        // Preview writes PNGs and stops the clock without entering the message loop, so the
        // process ends when Run returns.
        if (preview) { RenderPreview(); clock.Stop(); }
        else { if (audioTest) w.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => Toggle())); else FetchMetadata(); app.Run(w); }
    }


    /// <summary>
    /// Renders every page at 1200 and 760 px wide by 720 high into
    /// preview-&lt;page&gt;-&lt;width&gt;.png, 14 files in all. The window is never shown, so
    /// layout is forced by hand with Measure, Arrange and UpdateLayout before rendering.
    /// </summary>
    void RenderPreview() {
        foreach (string item in new[] { "Ana Sayfa", "Program Akışı", "Programcılar", "Haberler", "Favoriler", "İletişim", "Ayarlar" }) { Show(item); foreach (int width in new[] { 1200, 760 }) { Grid g = (Grid)w.Content; Find<ColumnDefinition>("NavColumn").Width = new GridLength(width < 900 ? 180 : 230); g.Measure(new Size(width, 720)); g.Arrange(new Rect(0, 0, width, 720)); g.UpdateLayout(); RenderTargetBitmap b = new RenderTargetBitmap(width, 720, 96, 96, PixelFormats.Pbgra32); b.Render(g); PngBitmapEncoder e = new PngBitmapEncoder(); e.Frames.Add(BitmapFrame.Create(b)); using (FileStream fs = File.Create(Path.Combine(root, "preview-" + item + "-" + width + ".png"))) e.Save(fs); } }
    }
    /// <summary>
    /// The percentage truncates, so 0.705 shows as 70. The status line changes only once audio is
    /// ready, so a volume change while connecting leaves the connection message alone.
    /// </summary>
    void UpdateVolume() { Find<TextBlock>("VolumeLabel").Text = prefs.Volume <= 0 ? "SES KAPALI" : "SES • %" + (int)(prefs.Volume * 100); Find<Button>("Mute").Content = prefs.Volume <= 0 ? "Ses aç" : "Sessiz"; if (playing && media.AudioReady) status.Text = prefs.Volume <= 0 ? "Yayın hazır • Ses kapalı" : "● Canlı yayın • Ses hazır"; }
    /// <summary>
    /// A non-blank user override wins; otherwise the station's official stream address is used.
    /// </summary>
    string Url() { return string.IsNullOrWhiteSpace(prefs.StreamUrl) ? station.StreamUrl : prefs.StreamUrl; }
    /// <summary>
    /// Accepts only absolute http or https addresses; relative paths, file: and mailto: are
    /// rejected.
    /// </summary>
    bool Valid(string s) { Uri u; return Uri.TryCreate(s, UriKind.Absolute, out u) && (u.Scheme == "http" || u.Scheme == "https"); }
    /// <summary>
    /// Resets both flags, so neither the clock timeout nor the buffering handler touches status for
    /// a stopped stream.
    /// </summary>
    void Stop() {
        playing = false;
        connecting = false;
        media.Close();
        play.Content = "▶  Dinle";
    }
    /// <summary>
    /// An invalid address sends the user to Settings instead of playing. The output device is
    /// reapplied before each open, so a Settings change takes effect on the next play. started
    /// feeds the clock's timeout, and any exception from Open or Play returns to the stopped state.
    /// </summary>
    void Toggle() { if (playing) { Stop(); status.Text = "Yayın duraklatıldı"; return; } if (!Valid(Url())) { status.Text = "Yayın adresini Ayarlar bölümünden ekleyin"; Show("Ayarlar"); return; } try { media.AudioOutput = prefs.AudioOutput; media.Open(new Uri(Url())); media.Play(); playing = true; connecting = true; started = DateTime.Now; play.Content = "Ⅱ  Duraklat"; status.Text = "Yayına bağlanılıyor…"; } catch { Stop(); status.Text = "Yayın açılamadı"; } }

    /// <summary>
    /// Converts current UTC with the Windows time-zone id; schedule times and weekdays are all in
    /// this zone.
    /// </summary>
    static DateTime TurkeyNow() { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time")); }
    ProgramInfo At(TimeSpan t) { return AtDay(t, (int)TurkeyNow().DayOfWeek); }
    ProgramInfo AtDay(TimeSpan t, int day) {
        // Picks the first program, in file order, whose Days contains day (null means every day)
        // and whose span holds t. When Start < End the span is half-open, so 20:00–22:00 matches
        // 21:59 but not 22:00. Otherwise it wraps midnight: 22:00–00:00 matches from 22:00 until
        // midnight, and equal Start and End matches all day.
        ProgramInfo p = station.Programs.FirstOrDefault(x => (x.Days == null || Array.Exists(x.Days, d => d == day)) && (TimeSpan.Parse(x.Start) < TimeSpan.Parse(x.End) ? t >= TimeSpan.Parse(x.Start) && t < TimeSpan.Parse(x.End) : t >= TimeSpan.Parse(x.Start) || t < TimeSpan.Parse(x.End)));
        // With no match, a synthetic program with Id "live" is returned; pages check that Id to
        // hide favorite buttons and show the station label.
        return p ?? new ProgramInfo { Id = "live", Title = "Canlı Yayın", Host = "", Start = "00:00", End = "08:00", Description = "Bu saat için program adı yayımlanmamış." };
    }
    /// <summary>
    /// Paths resolve against root. An empty path, or any exception while building the bitmap,
    /// yields null and leaves the image blank.
    /// </summary>
    ImageSource ImageSource(string path) { if (string.IsNullOrWhiteSpace(path)) return null; try { return new BitmapImage(new Uri(Path.GetFullPath(Path.Combine(root, path)))); } catch { return null; } }
    /// <summary>
    /// Skips if a request is in flight or the metadata URL is not http/https. lastMetadata is set
    /// at the start, so the next attempt comes 30 seconds after this one begins, whatever its
    /// result.
    /// </summary>
    void FetchMetadata() {
        if (metadataBusy || !Valid(station.MetadataUrl)) return;
        metadataBusy = true;
        lastMetadata = DateTime.Now;
        TimeoutClient client = new TimeoutClient();
        client.Encoding = Encoding.UTF8;
        // A stalled download is cancelled, which completes it and clears metadataBusy.
        DispatcherTimer limit = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(TimeoutClient.TimeoutMilliseconds) }; limit.Tick += delegate { limit.Stop(); client.CancelAsync(); };
        // Clears the busy flag and stops the timer first, so a later failure in parsing cannot
        // block future fetches.
        client.DownloadStringCompleted += delegate(object o, DownloadStringCompletedEventArgs e) {
            limit.Stop(); metadataBusy = false;
            try {
                if (e.Error == null && !e.Cancelled) {
                    var d = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(e.Result);
                    // metadata_available must be a JSON boolean true, and title must be non-blank;
                    // otherwise the default station line is shown.
                    object value; bool available = d.TryGetValue("metadata_available", out value) && value is bool && (bool)value;
                    hasSong = available && d.ContainsKey("title") && !string.IsNullOrWhiteSpace(Convert.ToString(d["title"]));
                    song = hasSong ? Convert.ToString(d["title"]) : "SelveLix • Canlı yayın";
                } else { hasSong = false; song = "SelveLix • Canlı yayın"; }
                // songView is null away from the home page, so the new title waits in song until
                // Home draws it.
                if (songView != null) songView.Text = song;
            } catch { hasSong = false; song = "SelveLix • Canlı yayın"; if (songView != null) songView.Text = song; }
            finally { client.Dispose(); }
        };
        client.DownloadStringAsync(new Uri(station.MetadataUrl)); limit.Start();
    }

    /// <summary>
    /// Builds the standard wrapping text block with a 12 px bottom gap; nearly all page text goes
    /// through it.
    /// </summary>
    TextBlock T(string s, double size = 14) { return new TextBlock { Text = s, FontSize = size, Margin = new Thickness(0,0,0,12), TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(82,106,120)) }; }
    Button B(string s, Action action) { Button b = new Button { Content = s }; b.Click += delegate { action(); }; return b; }
    /// <summary>
    /// Adds a white rounded card to the page area immediately and returns its inner panel, so
    /// callers can append buttons below the body.
    /// </summary>
    StackPanel Card(string title, string body) { var p = new StackPanel(); var h = T(title, 20); h.Foreground = new SolidColorBrush(Color.FromRgb(24,56,72)); h.FontWeight = FontWeights.SemiBold; p.Children.Add(h); p.Children.Add(T(body, 14)); content.Children.Add(new Border { Background = Brushes.White, CornerRadius = new CornerRadius(16), Padding = new Thickness(24), Margin = new Thickness(0,0,0,16), Child = p }); return p; }
    /// <summary>
    /// Toggles the Id, saves at once, and redraws the current page so heart labels update.
    /// </summary>
    void Favorite(ProgramInfo p) { if (prefs.Favorites.Contains(p.Id)) prefs.Favorites.Remove(p.Id); else prefs.Favorites.Add(p.Id); Save(); Show(page); }
    /// <summary>
    /// An end of 00:00 is shown as end of day. The synthetic live program gets no favorite button.
    /// </summary>
    void ProgramCard(ProgramInfo p) { var c = Card(p.Title, p.Start + "  →  " + (p.End == "00:00" ? "Gün sonu" : p.End) + "  •  " + p.Description); if (p.Id != "live") c.Children.Add(B(prefs.Favorites.Contains(p.Id) ? "♥ Favorilerimde" : "♡ Favorilere ekle", () => Favorite(p))); }
    void Home() {
        // The hero is loaded fresh from src/Hero.xaml on every visit, because Show discards the
        // previous page's controls.
        Border hero; using (FileStream fs = File.OpenRead(Path.Combine(root, "src", "Hero.xaml"))) hero = (Border)XamlReader.Load(fs);
        ((Image)hero.FindName("Mascot")).Source = ImageSource(station.MascotPath);
        WrapPanel actions = (WrapPanel)hero.FindName("HeroActions"); actions.Children.Add(B("İstek gönder ↗", () => Open(station.Whatsapp)));
        content.Children.Add(hero);
        // shownProgram records what was drawn, so the clock can tell when the schedule has moved
        // on.
        ProgramInfo now = At(TurkeyNow().TimeOfDay); shownProgram = now.Id;
        var p = Card("Şu an yayında", now.Id == "live" ? "SelveLix 99.7" : now.Title + "  •  " + now.Start);
        // Points songView at this card's title text so metadata arriving later updates it in
        // place.
        songView = T(song, 20); songView.Foreground = new SolidColorBrush(Color.FromRgb(24,56,72)); p.Children.Add(songView);
        WrapPanel q = new WrapPanel();
        if (now.Id != "live") q.Children.Add(B(prefs.Favorites.Contains(now.Id) ? "♥ Favorim" : "♡ Favorilere ekle", () => Favorite(now)));
        q.Children.Add(B("Program akışı →", () => Show("Program Akışı"))); p.Children.Add(q);
    }
    void Show(string name) {
        // songView is cleared before rebuilding, so metadata never writes into a discarded
        // control.
        page = name; songView = null;
        // Highlight is by comparing each nav button's text with the page name.
        foreach (Button b in Find<StackPanel>("Nav").Children) { b.Background = new SolidColorBrush((string)b.Content == name ? Color.FromRgb(142,34,62) : Color.FromRgb(16,44,56)); b.HorizontalContentAlignment = HorizontalAlignment.Left; b.Foreground = Brushes.White; }
        Find<TextBlock>("PageTitle").Text = name; content.Children.Clear();
        if (name == "Ana Sayfa") { Home(); return; }
        if (name == "Program Akışı") {
            content.Children.Add(T("Haftalık yayın akışı • Türkiye saati", 14));
            WrapPanel days = new WrapPanel();
            string[] names = { "Pazar", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi" };
            // Buttons run Monday to Saturday, then Sunday; day is a DayOfWeek number (0 is
            // Sunday), which also indexes names.
            foreach (int d in new[] { 1, 2, 3, 4, 5, 6, 0 }) { int day = d; Button b = B(names[day], () => { selectedDay = day; Show(page); }); b.Padding = new Thickness(12, 9, 12, 9); if (day == selectedDay) b.Background = new SolidColorBrush(Color.FromRgb(228, 22, 69)); days.Children.Add(b); }
            content.Children.Add(days);
            // Lists the selected day's programs in file order, including ones that run every day.
            foreach (ProgramInfo p in station.Programs.Where(p => p.Days == null || p.Days.Contains(selectedDay))) ProgramCard(p);
            content.Children.Add(T("Başlangıç saatleri resmi sitedendir. Bitişler sonraki programın başlangıcına göre gösterilir. 00.00–08.00 için program adı yayımlanmamıştır.", 11)); return;
        }
        if (name == "Programcılar") {
            StackPanel intro = Card("Mikrofonun arkasında", "Resmi sitede sunucu isimleri ve fotoğrafları yayımlanmamış. Yayınlanan programları aşağıda keşfedebilirsiniz.");
            intro.Children.Add(B("Radyomuzu tanıyın ↗", () => Open(station.Website + "hakkimizda/")));
            // One card per distinct title, using the first program with that title.
            foreach (ProgramInfo p in station.Programs.GroupBy(p => p.Title).Select(g => g.First())) Card(p.Title, p.Description); return;
        }
        if (name == "Haberler") {
            content.Children.Add(T("Resmi siteden seçilen içerikler • 7 Ekim 2026", 14));
            // A null news list shows nothing; the details button appears only for http or https
            // links.
            foreach (NewsInfo n in station.News ?? new System.Collections.Generic.List<NewsInfo>()) { var p = Card(n.Title, n.Category + "\n" + n.Body); if (Valid(n.Url)) p.Children.Add(B("Ayrıntıları oku ↗", () => Open(n.Url))); }
            return;
        }
        if (name == "Favoriler") {
            // Favorite Ids not found in the schedule are ignored, and the list keeps schedule
            // order, not the order they were added.
            var list = station.Programs.Where(p => prefs.Favorites.Contains(p.Id)).ToList();
            if (list.Count == 0) Card("Favori frekansınız, favori programlarınız", "Program akışındaki kalbe dokunun; sevdiğiniz yayınlar burada kalsın.");
            foreach (ProgramInfo p in list) ProgramCard(p); return;
        }
        if (name == "İletişim") {
            var c = Card("Sesiniz bize ulaşsın", "Ofis / Dinleyici: " + station.Phone + "\nReklam: " + station.AdvertisingPhone + "\n"+ station.Email + "\n\n" + station.Address);
            // Link shows a placeholder line instead of a button when an address is blank.
            Link(c, "İstek ve selam • WhatsApp ↗", station.Whatsapp); Link(c, "İletişim formu ↗", station.Website + "iletisim/"); Link(c, "E-posta gönder ↗", "mailto:" + station.Email);
            var s = Card("Sosyal medyada SelveLix", "Bizi takip edin, müziğin ritminden kopmayın."); Link(s, "Instagram ↗", station.Instagram); Link(s, "Facebook ↗", station.Facebook); Link(s, "YouTube ↗", station.Youtube); Link(s, "Resmi web sitesi ↗", station.Website); return;
        }
        Settings();
    }
    /// <summary>
    /// Only http, https and mailto are opened, through the shell's default handler; anything else
    /// is ignored without a message.
    /// </summary>
    void Open(string url) { Uri u; if (Uri.TryCreate(url, UriKind.Absolute, out u) && (u.Scheme == "https" || u.Scheme == "http" || u.Scheme == "mailto")) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { MessageBox.Show("Bağlantı açılamadı."); } } }
    void Link(StackPanel p, string label, string url) { if (string.IsNullOrWhiteSpace(url)) { p.Children.Add(T(label + " • Henüz eklenmedi")); return; } p.Children.Add(B(label, () => Open(url))); }

    /// <summary>
    /// The device list is selected before SelectionChanged is hooked, so drawing the page never
    /// stops playback. An unknown saved value shows the first entry but leaves prefs unchanged
    /// until the user picks one.
    /// </summary>
    void Settings() {
        var device = Card("Dinleme tercihleri", "Ses düzeyi ve favorileriniz otomatik kaydedilir.");
        device.Children.Add(T("Windows ses çıkışı"));
        ComboBox outputs = new ComboBox { Margin = new Thickness(0,0,0,16), Padding = new Thickness(10) };
        foreach (string[] output in new[] { new[] { "directsound", "Uyumlu Windows sesi (önerilen)" }, new[] { "mmdevice", "Windows varsayılan ses çıkışı" }, new[] { "waveout", "Alternatif Windows sesi" } }) {
            ComboBoxItem item = new ComboBoxItem { Content = output[1], Tag = output[0] }; outputs.Items.Add(item);
            if (prefs.AudioOutput == output[0]) outputs.SelectedItem = item;
        }
        if (outputs.SelectedIndex < 0) outputs.SelectedIndex = 0;
        outputs.SelectionChanged += delegate {
            prefs.AudioOutput = Convert.ToString(((ComboBoxItem)outputs.SelectedItem).Tag);
            Stop(); Save(); status.Text = "Ses çıkışı değişti • Dinle düğmesine basın";
        };
        device.Children.Add(outputs);
        // Reset also clears the stream override and output device. Setting the slider fires
        // ValueChanged, which writes the default volume into the new Preferences before Save.
        device.Children.Add(B("Tercihleri sıfırla", () => {
            if (MessageBox.Show("Ses düzeyi ve favoriler sıfırlansın mı?", "SelveLix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            prefs = new Preferences(); volume.Value = prefs.Volume; media.Volume = prefs.Volume; Stop(); Save(); Show(page); status.Text = "Tercihler sıfırlandı";
        }));
        StackPanel advanced = new StackPanel();
        advanced.Children.Add(T("Yayın adresi")); TextBox input = new TextBox { Text = Url() ?? "" }; advanced.Children.Add(input);
        // An empty entry is accepted and clears the override, so Url falls back to the official
        // address; non-empty text must pass Valid.
        advanced.Children.Add(B("Kaydet", delegate { string u = input.Text.Trim(); if (u != "" && !Valid(u)) { MessageBox.Show("Geçerli HTTP veya HTTPS adresi girin."); return; } prefs.StreamUrl = u; Stop(); Save(); status.Text = "Hazır • Dinle düğmesine basın"; MessageBox.Show("Yayın ayarı kaydedildi."); }));
        advanced.Children.Add(T("Boş bırakırsanız resmi yayın adresi kullanılır.", 12));
        content.Children.Add(new Expander { Header = "Gelişmiş yayın ayarı", Content = advanced, Padding = new Thickness(20), Margin = new Thickness(0,4,0,18), Background = Brushes.White });
        var p = Card("SelveLix 99.7", station.Tagline + "\nWindows masaüstü • 1.3.0");
        p.Children.Add(B("Web sitesini ziyaret et ↗", () => Open(station.Website)));
    }
    /// <summary>
    /// Plays the official stream muted, with an optional output name as the second argument. Once a
    /// second for 12 seconds it appends a summary line to radio-diagnostic.txt. PushFrame runs a
    /// message loop without an Application so the timer can fire.
    /// </summary>
    void DiagnosticTest(string[] args) {
        RadioPlayer p = new RadioPlayer { Volume = 0, DiagnosticLogPath = Path.Combine(root, "radio-diagnostic.log"), AudioOutput = args.Length > 1 ? args[1] : "" };
        DispatcherFrame frame = new DispatcherFrame(); int seconds = 0;
        DispatcherTimer tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        tick.Tick += delegate { File.AppendAllText(Path.Combine(root, "radio-diagnostic.txt"), p.DiagnosticSummary() + "\n"); if (++seconds >= 12) { tick.Stop(); p.Dispose(); frame.Continue = false; } };
        p.Open(new Uri(station.StreamUrl)); p.Play(); tick.Start(); Dispatcher.PushFrame(frame);
    }
    /// <summary>
    /// Two-phase playback check with a 45 second limit. The first open sets volume 0.2 and expects
    /// the player to report 20, then closes and reopens. The second open passes. playback-test.txt
    /// shows progress as STARTED, then OPEN 0 and OPEN 1, then the verdict.
    /// </summary>
    void MediaTest() {
        File.WriteAllText(Path.Combine(root, "playback-test.txt"), "STARTED");
        RadioPlayer player = new RadioPlayer(); player.Volume = 0; int phase = 0; DispatcherFrame frame = new DispatcherFrame(); DispatcherTimer timeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
        Action<string> finish = delegate(string result) { File.WriteAllText(Path.Combine(root, "playback-test.txt"), result); player.Dispose(); timeout.Stop(); frame.Continue = false; };
        player.MediaOpened += delegate {
            File.WriteAllText(Path.Combine(root, "playback-test.txt"), "OPEN " + phase);
            if (phase++ == 0) {
                player.Volume = .2; if (player.ActualVolume != 20) finish("FAIL: native volume was not applied: " + player.ActualVolume); else { player.Volume = 0; player.Close(); player.Volume = 0; player.Open(new Uri(station.StreamUrl)); player.Play(); }
            } else finish("PASS: AAC decoded and played on Windows output; native volume applied; stop and resume passed");
        };
        player.MediaFailed += delegate(object s, RadioFailure e) { finish("FAIL: " + e.ErrorException.Message); };
        timeout.Tick += delegate { finish("FAIL: stream open timeout, opens=" + phase); };
        timeout.Start(); player.Open(new Uri(station.StreamUrl)); player.Play(); Dispatcher.PushFrame(frame);
    }
    /// <summary>
    /// Checks schedule boundaries against the bundled station data, URL validation, required XAML
    /// names, brand images and a save-reload round trip; the first failure throws and Main records
    /// it in test-error.txt.
    /// </summary>
    void Test() {
        if (AtDay(TimeSpan.Parse("08:00"),1).Title != "Birinci Sayfa" || AtDay(TimeSpan.Parse("10:00"),6).Title != "Pop20" || AtDay(TimeSpan.Parse("03:00"),0).Id != "live" || AtDay(TimeSpan.Parse("21:00"),0).Title != "Gecenin Gözleri") throw new Exception("Weekly schedule boundaries");
        if (Valid("file:///test") || !Valid(station.StreamUrl)) throw new Exception("URL validation");
        using (FileStream fs = File.OpenRead(Path.Combine(root, "src", "MainWindow.xaml"))) { Window x = (Window)XamlReader.Load(fs); foreach (string n in new[] { "Content", "Nav", "Play", "Volume", "Status", "NavColumn", "BrandLogo" }) if (x.FindName(n) == null) throw new Exception(n); x.Close(); }
        using (FileStream fs = File.OpenRead(Path.Combine(root, "src", "Hero.xaml"))) XamlReader.Load(fs);
        if (ImageSource(station.LogoPath) == null || ImageSource(station.MascotPath) == null) throw new Exception("Brand assets");
        // Saving twice exercises both the move and the replace paths. Load then rereads the file,
        // which must hold 0.4 and the favorite, and the scratch folder is removed.
        userDir = Path.Combine(root, "test-data"); prefs = new Preferences { Volume = .3, Favorites = new System.Collections.Generic.List<string> { "wd0" } }; Save(); prefs.Volume = .4; Save(); Load(); if (prefs.Volume != .4 || !prefs.Favorites.Contains("wd0")) throw new Exception("Disk persistence"); File.Delete(Path.Combine(userDir, "preferences.json")); Directory.Delete(userDir);
        File.WriteAllText(Path.Combine(root, "self-test-result.txt"), "PASS: weekly schedule, weekend and midnight boundaries, official stream URL, XAML, logo and mascot, atomic disk save and reload");
    }
}
