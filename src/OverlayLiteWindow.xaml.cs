/*
 * Runs a borderless, always-on-top overlay that lists field-boss spawns still ahead of the current
 * time, each with a live countdown. Boss data comes from a local JSON file, or in server mode from
 * an HTTP GET repeated every five seconds whose Date header also sets a clock offset. Both sources
 * go through ApplyShareData, which chooses rows in ApplyDisplayRule and merges them into the bound
 * Items collection with ApplyRows. A one-second timer then updates the countdown text and drops
 * expired rows. The mode, share code, file path, position and scale are saved to the settings
 * store whenever they change and on close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Threading;

namespace renveren
{
    public partial class OverlayLiteWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Win32 extended-style values. WS_EX_NOACTIVATE stops a click from making the overlay the
        /// active window, and WS_EX_TOOLWINDOW keeps it out of the taskbar and Alt+Tab.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Bound to RouteTextBlock. It holds either the names of the rows shown, joined by " &gt; " and
        /// wrapped by FormatRouteText, or the NoBossWithinOneHourText notice.
        /// </summary>
        public string RouteText
        {
            get { return _routeText; }
            set
            {
                // RefreshItems assigns this every second, so this check raises PropertyChanged
                // only when the text really changes.
                if (_routeText == value) return;

                _routeText = value;
                OnChanged("RouteText");
            }
        }
        public double OverlayScaleValue
        {
            get { return _overlayScale; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Bound to the ItemsControl. It is only ever changed in place (Remove, Move, Insert), so
        /// rows that already exist keep their item objects and bindings.
        /// </summary>
        public ObservableCollection<OverlayLiteBossItem> Items { get; } = new ObservableCollection<OverlayLiteBossItem>();

        private readonly DispatcherTimer _screenTimer;
        private readonly DispatcherTimer _serverTimer;
        private readonly HttpClient _http = new HttpClient();
        private string _shareJsonPath;
        private string _shareCode = "";
        private bool _useServerShare;
        /// <summary>
        /// Set while a server request is running. LoadServerShareAsync checks it so that a timer
        /// tick arriving during a slow request does not start a second one. Every touch happens on
        /// the dispatcher thread, so no lock is needed.
        /// </summary>
        private bool _serverLoading;
        /// <summary>
        /// The server's Korea-time clock minus the local DateTime.Now. It therefore covers both
        /// clock drift and any time-zone difference. For example, a machine set to UTC with an
        /// accurate clock gets an offset of about +9 hours.
        /// </summary>
        private TimeSpan _serverTimeOffset = TimeSpan.Zero;
        private bool _hasServerTimeOffset;
        private double _overlayScale = 1.0;
        private string _routeText = "";
        private static readonly string ApiBaseUrl = Environment.GetEnvironmentVariable("BRALEVEX_SHARE_API_BASE_URL") ?? "https://api.share-service.example";
        private const string NoBossWithinOneHourText = "1시간 이내 출현 예정 없음";

        /// <summary>
        /// Uses fieldboss_share.json beside the executable and the settings that are currently
        /// stored.
        /// </summary>
        public OverlayLiteWindow()
            : this(System.IO.Path.Combine(AppContext.BaseDirectory, "fieldboss_share.json"), LiteSettingsStore.Load())
        {
        }

        public OverlayLiteWindow(string shareJsonPath, LiteAppSettings settings)
        {
            InitializeComponent();
            DataContext = this;

            _shareJsonPath = shareJsonPath;
            _shareCode = settings.ShareCode ?? "";
            _useServerShare = settings.UseServerShare;

            // Scale is kept between 0.65 and 2.4 here and in ResizeThumb_DragDelta. A stored value
            // of 3.0 loads as 2.4.
            _overlayScale = Math.Max(0.65, Math.Min(2.4, settings.OverlayScale));
            Left = settings.OverlayLeft;
            Top = settings.OverlayTop;
            ApplyOverlayScale();

            _screenTimer = new DispatcherTimer();
            _screenTimer.Interval = TimeSpan.FromSeconds(1);
            _screenTimer.Tick += (_, __) => RefreshItems();
            // The countdown timer runs in every mode from construction onward. The server timer
            // starts only in Window_Loaded or SetServerShare.
            _screenTimer.Start();

            _serverTimer = new DispatcherTimer();
            _serverTimer.Interval = TimeSpan.FromSeconds(5);
            _serverTimer.Tick += async (_, __) => await LoadServerShareAsync();
        }

        /// <summary>
        /// Server mode awaits the first fetch before it starts polling, so the first list appears
        /// without waiting five seconds. File mode reads the file once and reloads it only through
        /// SetShareJsonPath or SetServerShare.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Also called from SourceInitialized. Whichever call runs once the window handle
            // exists applies the style; a call made before that returns at the zero-handle check.
            ApplyNoActivateStyle();

            if (_useServerShare)
            {
                await LoadServerShareAsync();
                _serverTimer.Start();
            }
            else
            {
                LoadShareJson();
            }

            RefreshItems();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            ApplyNoActivateStyle();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            SaveOverlaySettings();
        }

        /// <summary>
        /// Right-click hides the window instead of closing it. Timers and the HTTP client stay
        /// alive, so the window can be shown again with its state intact.
        /// </summary>
        private void Window_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            SaveOverlaySettings();
            Hide();
        }

        /// <summary>
        /// A null path is stored as "", and LoadShareJson then skips it. In server mode the path is
        /// only saved, not read.
        /// </summary>
        public void SetShareJsonPath(string shareJsonPath)
        {
            _shareJsonPath = shareJsonPath ?? "";

            if (!_useServerShare)
            {
                LoadShareJson();
                RefreshItems();
            }

            SaveOverlaySettings();
        }

        public void SetServerShare(string shareCode, bool useServerShare)
        {
            _shareCode = (shareCode ?? "").Trim();
            _useServerShare = useServerShare;

            if (_useServerShare)
            {
                // The timer starts before the first fetch. The fetch is not awaited, so this
                // method returns at once and the result arrives later on the dispatcher.
                _serverTimer.Start();
#pragma warning disable CS4014
                LoadServerShareAsync();
#pragma warning restore CS4014
            }
            else
            {
                _serverTimer.Stop();
                // Leaving server mode drops the offset, so GetCountdownNow goes back to the plain
                // local clock for file data.
                _hasServerTimeOffset = false;
                _serverTimeOffset = TimeSpan.Zero;
                LoadShareJson();
                RefreshItems();
            }

            SaveOverlaySettings();
        }

        public void SetRemoteShareCode(string shareCode, bool useRemoteShare)
        {
            SetServerShare(shareCode, useRemoteShare);
        }

        public void SetRemoteShareCode(string shareCode)
        {
            SetServerShare(shareCode, true);
        }


        /// <summary>
        /// A missing file, unreadable file or invalid JSON leaves the current Items unchanged.
        /// Every failure is swallowed.
        /// </summary>
        private void LoadShareJson()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_shareJsonPath))
                {
                    return;
                }

                if (!System.IO.File.Exists(_shareJsonPath))
                {
                    return;
                }

                string json = System.IO.File.ReadAllText(_shareJsonPath);
                FieldBossShareJson data = JsonSerializer.Deserialize<FieldBossShareJson>(
                    json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                ApplyShareData(data);
            }
            catch
            {
                // 오버레이는 조용히 fallback.
            }
        }

        /// <summary>
        /// Returns early when server mode is off, a request is already running, or no share code is
        /// set. The flag is cleared in finally, so a failed request does not block later ticks.
        /// </summary>
        private async Task LoadServerShareAsync()
        {
            if (!_useServerShare)
            {
                return;
            }

            if (_serverLoading)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_shareCode))
            {
                return;
            }

            _serverLoading = true;

            try
            {
                string escapedCode = Uri.EscapeDataString(_shareCode.Trim());
                string url = ApiBaseUrl + "/api/fieldboss-share/" + escapedCode;

                using (HttpResponseMessage response = await _http.GetAsync(url))
                {
                    // The offset is taken before the status check, so an error response still
                    // corrects the clock. The Date header has one-second resolution.
                    if (response.Headers.Date != null)
                    {
                        DateTime serverDate = ConvertUtcToKoreaTime(response.Headers.Date.Value);
                        _serverTimeOffset = serverDate - DateTime.Now;
                        _hasServerTimeOffset = true;
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        // On a non-success status the rows from the last good response stay on
                        // screen.
                        return;
                    }

                    string json = await response.Content.ReadAsStringAsync();
                    FieldBossShareJson data = JsonSerializer.Deserialize<FieldBossShareJson>(
                        json,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    // A switch to file mode while this request ran keeps the file rows.
                    if (!_useServerShare)
                    {
                        return;
                    }

                    ApplyShareData(data);
                }
            }
            catch
            {
            }
            finally
            {
                _serverLoading = false;
            }
        }

        /// <summary>
        /// Null data or a null Bosses list keeps the current rows. Null entries are skipped.
        /// </summary>
        private void ApplyShareData(FieldBossShareJson data)
        {
            if (data == null || data.Bosses == null)
            {
                return;
            }

            HashSet<string> usedKeys = new HashSet<string>();
            List<OverlayLiteBossItem> source = data.Bosses
                .Where(x => x != null)
                .Select(x =>
                {
                    // ShortName is the display text and falls back to Name. Key prefers Name and
                    // falls back to the short name. For example, a boss with an empty Name and
                    // ShortName "X" gets both Key and Name set to "X". ApplyRows matches rows
                    // across reloads by Key, so a repeated key gets a counter in entry order:
                    // two entries named "X" get the keys "X" and "X#2".
                    string shortName = string.IsNullOrWhiteSpace(x.ShortName) ? x.Name : x.ShortName;
                    string baseKey = (string.IsNullOrWhiteSpace(x.Name) ? shortName : x.Name) ?? "";
                    string key = baseKey;
                    for (int n = 2; !usedKeys.Add(key); n++)
                    {
                        key = baseKey + "#" + n;
                    }

                    return new OverlayLiteBossItem
                    {
                        Key = key,
                        Name = shortName,
                        SpawnAt = x.SpawnAt
                    };
                })
                .ToList();

            ApplyDisplayRule(source);
        }

        /// <summary>
        /// In server mode with a known offset, this gives the server's time in Korea. Otherwise it
        /// gives the local clock. SpawnAt values are compared with it directly, with no conversion
        /// of DateTime kind.
        /// </summary>
        private DateTime GetCountdownNow()
        {
            if (_useServerShare && _hasServerTimeOffset)
            {
                return DateTime.Now + _serverTimeOffset;
            }

            return DateTime.Now;
        }

        /// <summary>
        /// If the "Korea Standard Time" zone cannot be found, the fallback adds a fixed nine hours
        /// to UTC.
        /// </summary>
        private static DateTime ConvertUtcToKoreaTime(DateTimeOffset serverDate)
        {
            try
            {
                TimeZoneInfo koreanTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time");
                DateTimeOffset koreanTime = TimeZoneInfo.ConvertTime(serverDate, koreanTimeZone);
                return koreanTime.DateTime;
            }
            catch
            {
                return serverDate.UtcDateTime.AddHours(9);
            }
        }

        /// <summary>
        /// Shows every upcoming spawn within one hour, inclusive, as the route. If none is that
        /// close, it shows only the earliest spawn together with the notice text. If nothing lies
        /// in the future, it clears the list and the route.
        /// </summary>
        private void ApplyDisplayRule(List<OverlayLiteBossItem> source)
        {
            DateTime now = GetCountdownNow();

            List<OverlayLiteBossItem> upcoming = source
                .Where(x => x.SpawnAt > now)
                .OrderBy(x => x.SpawnAt)
                .ToList();

            if (upcoming.Count <= 0)
            {
                Items.Clear();
                RouteText = "";
                return;
            }

            List<OverlayLiteBossItem> within = upcoming
                .Where(x => (x.SpawnAt - now).TotalHours <= 1)
                .ToList();

            if (within.Count > 0)
            {
                ApplyRows(within, string.Join(" > ", within.Select(x => x.Name)));
                return;
            }

            ApplyRows(upcoming.Take(1).ToList(), NoBossWithinOneHourText);
        }

        /// <summary>
        /// Merges rows into Items in place. Stale keys are removed first. Then each wanted row is
        /// updated and moved to index i, or inserted at i. After step i, positions 0 to i hold the
        /// wanted order, so the insert or move index is always valid.
        /// </summary>
        private void ApplyRows(List<OverlayLiteBossItem> rows, string routeText)
        {
            Dictionary<string, OverlayLiteBossItem> existingByKey = Items.ToDictionary(x => x.Key, x => x);
            HashSet<string> wantedKeys = rows.Select(x => x.Key).ToHashSet();

            foreach (OverlayLiteBossItem old in Items.Where(x => !wantedKeys.Contains(x.Key)).ToList())
            {
                Items.Remove(old);
            }

            for (int i = 0; i < rows.Count; i++)
            {
                OverlayLiteBossItem row = rows[i];
                OverlayLiteBossItem item;

                if (existingByKey.TryGetValue(row.Key, out item))
                {
                    item.Name = row.Name;
                    item.SpawnAt = row.SpawnAt;

                    int current = Items.IndexOf(item);
                    if (current != i && current >= 0)
                    {
                        Items.Move(current, i);
                    }
                }
                else
                {
                    item = new OverlayLiteBossItem
                    {
                        Key = row.Key,
                        Name = row.Name,
                        SpawnAt = row.SpawnAt
                    };

                    if (i >= Items.Count)
                    {
                        Items.Add(item);
                    }
                    else
                    {
                        Items.Insert(i, item);
                    }
                }
            }

            // RefreshItems runs right after. It removes rows that have already expired and, unless
            // the notice is showing, rebuilds the route from the rows that remain.
            RouteText = FormatRouteText(routeText);
            RefreshItems();
        }

        /// <summary>
        /// Runs every second. An item whose time has come, meaning zero or less remaining, is
        /// removed, and the others get new countdown text. The list is copied first because items
        /// are removed while it is walked.
        /// </summary>
        private void RefreshItems()
        {
            DateTime now = GetCountdownNow();

            foreach (OverlayLiteBossItem item in Items.ToList())
            {
                TimeSpan remain = item.SpawnAt - now;

                if (remain.TotalSeconds <= 0)
                {
                    Items.Remove(item);
                    continue;
                }

                item.RemainText = FormatRemain(remain);
                item.LineText = item.Name + " " + item.RemainText;
            }

            // The notice from ApplyDisplayRule is kept, so the one-row fallback does not get its
            // route replaced by that row's name.
            if (RouteText != NoBossWithinOneHourText)
            {
                RouteText = Items.Count == 0
                    ? ""
                    : FormatRouteText(string.Join(" > ", Items.Select(x => x.Name)));
            }
        }

        /// <summary>
        /// Splits on '&gt;' and puts at most four names on each line. Six names give "A &gt; B &gt;
        /// C &gt; D" on one line and "E &gt; F" on the next. Four names or fewer return the input
        /// trimmed, without re-joining it.
        /// </summary>
        private static string FormatRouteText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            List<string> parts = value
                .Split('>')
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            if (parts.Count <= 4)
            {
                return value.Trim();
            }

            List<string> lines = new List<string>();
            for (int i = 0; i < parts.Count; i += 4)
            {
                lines.Add(string.Join(" > ", parts.Skip(i).Take(4)));
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Rounds up to whole seconds and shows total hours without wrapping at days. 3725.4
        /// seconds becomes 3726, shown as 01:02:06, and 90000 seconds is shown as 25:00:00.
        /// </summary>
        private static string FormatRemain(TimeSpan remain)
        {
            TimeSpan value = TimeSpan.FromSeconds(Math.Max(0, (int)Math.Ceiling(remain.TotalSeconds)));
            return string.Format("{0:00}:{1:00}:{2:00}", (int)value.TotalHours, value.Minutes, value.Seconds);
        }

        private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Moving right and moving down both enlarge the overlay. A drag of 22 pixels right and
            // 22 down adds 0.2 to the scale. The result is then clamped to 0.65–2.4.
            double delta = (e.HorizontalChange + e.VerticalChange) / 220.0;
            _overlayScale = Math.Max(0.65, Math.Min(2.4, _overlayScale + delta));
            ApplyOverlayScale();
            // Each drag step saves the settings, so the scale is stored even if the app closes
            // during the drag.
            SaveOverlaySettings();
        }

        private void ApplyOverlayScale()
        {
            // This is reached from the constructor after InitializeComponent. The null check only
            // covers the case where the named transform is missing.
            if (OverlayScale == null)
            {
                return;
            }

            OverlayScale.ScaleX = _overlayScale;
            OverlayScale.ScaleY = _overlayScale;
        }

        /// <summary>
        /// Loads the stored settings and overwrites only the fields this window owns, so other
        /// stored settings keep their values.
        /// </summary>
        private void SaveOverlaySettings()
        {
            LiteAppSettings settings = LiteSettingsStore.Load();
            settings.ShareCode = _shareCode;
            settings.UseServerShare = _useServerShare;
            settings.JsonPath = _shareJsonPath;
            settings.OverlayLeft = Left;
            settings.OverlayTop = Top;
            settings.OverlayScale = _overlayScale;
            LiteSettingsStore.Save(settings);
        }


        private void TitleDragText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            try
            {
                // DragMove does not return until the mouse button is released, so the save
                // afterwards records where the drag ended. If DragMove throws, the catch block
                // ignores it.
                DragMove();
                SaveOverlaySettings();
            }
            catch
            {
            }
        }

        private void ApplyNoActivateStyle()
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;

                if (hwnd == IntPtr.Zero)
                {
                    return;
                }

                int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                // Adds the two styles with OR and keeps every existing extended style bit.
                SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves settings and stops both timers before the HTTP client is disposed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            SaveOverlaySettings();
            _screenTimer.Stop();
            _serverTimer.Stop();
            _http.Dispose();
            base.OnClosed(e);
        }

        private void OnChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>
    /// JSON shape of the share data from the file or the server, read with case-insensitive
    /// property names. This window reads only Bosses.
    /// </summary>
    public sealed class FieldBossShareJson
    {
        public string Version { get; set; } = "";
        public string Source { get; set; } = "";
        public DateTime UpdatedAt { get; set; }
        public string UpdatedAtText { get; set; } = "";
        public string RouteText { get; set; } = "";
        public List<FieldBossShareItem> Bosses { get; set; } = new List<FieldBossShareItem>();
    }

    /// <summary>
    /// One boss entry. This window uses Name, ShortName and SpawnAt.
    /// </summary>
    public sealed class FieldBossShareItem
    {
        public string Name { get; set; } = "";
        public string ShortName { get; set; } = "";
        public string Location { get; set; } = "";
        public int RespawnHours { get; set; }
        public DateTime SpawnAt { get; set; }
        public string SpawnAtText { get; set; } = "";
        public string Remain { get; set; } = "";
    }

    /// <summary>
    /// One displayed row. Every setter raises PropertyChanged, even when the value is the same. All
    /// string setters store null as "". The item template binds only LineText.
    /// </summary>
    public sealed class OverlayLiteBossItem : INotifyPropertyChanged
    {
        private string _key = "";
        private string _name = "";
        private DateTime _spawnAt;
        private string _remainText = "";
        private string _lineText = "";
        public event PropertyChangedEventHandler PropertyChanged;

        public string Key
        {
            get { return _key; }
            set
            {
                _key = value ?? "";
                OnChanged("Key");
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value ?? "";
                OnChanged("Name");
            }
        }

        public DateTime SpawnAt
        {
            get { return _spawnAt; }
            set
            {
                _spawnAt = value;
                OnChanged("SpawnAt");
            }
        }

        public string RemainText
        {
            get { return _remainText; }
            set
            {
                _remainText = value ?? "";
                OnChanged("RemainText");
            }
        }

        public string LineText
        {
            get { return _lineText; }
            set
            {
                _lineText = value ?? "";
                OnChanged("LineText");
            }
        }

        private void OnChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
