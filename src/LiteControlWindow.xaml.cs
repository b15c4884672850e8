/*
 * Runs the control window. At construction it loads saved settings into the share-code box, and
 * once the window has loaded it asks an update endpoint whether a newer build exists. If an update
 * is accepted, the zip is downloaded to a temp folder, checked against the server's SHA-256 value
 * and extracted. A hidden PowerShell script is then started that waits for this process to exit,
 * swaps the executable while keeping a .bak copy, and restarts it, while this process shuts down.
 * Button handlers keep LiteAppSettings in step with the text box and the overlay's position and
 * scale, and save through LiteSettingsStore, which normalizes values on every load and save.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace renveren;

public partial class LiteControlWindow : Window
{
    /// <summary>
    /// Replaced wholesale by LoadSettingsToUi; after that, every handler mutates and saves this
    /// same instance, and it is handed to each new overlay window.
    /// </summary>
    private LiteAppSettings _settings = new();
    /// <summary>
    /// Null until the overlay is first shown, and set back to null by its Closed handler so the
    /// next show builds a new window.
    /// </summary>
    private OverlayLiteWindow? _overlayWindow;
    /// <summary>
    /// True while LoadSettingsToUi writes into the text box, so the TextChanged handler does not
    /// save settings that are only half loaded.
    /// </summary>
    private bool _loading;

    // 앱 자체 업데이트 설정
    private static readonly string UPDATE_API_BASE_URL = Environment.GetEnvironmentVariable("BRALEVEX_UPDATE_API_BASE_URL") ?? "https://api.overlay-updates.example";
    /// <summary>
    /// Sent as the channel query parameter together with the running assembly version.
    /// </summary>
    private const string UPDATE_CHANNEL = "lite-stable";
    /// <summary>
    /// Set for the whole of CheckForUpdateOnStartupAsync so a second call returns at once instead
    /// of overlapping.
    /// </summary>
    private bool _updateChecking;

    public LiteControlWindow()
    {
        InitializeComponent();
        // Settings are loaded before the window is shown, so the text box and status line already
        // hold saved values.
        LoadSettingsToUi();

        // The update check runs after the window is on screen, so startup is not held up by the
        // network call; the awaited method catches every exception, so none escape this async
        // lambda.
        Loaded += async (_, _) =>
        {
            await CheckForUpdateOnStartupAsync();
        };
    }

    /// <summary>
    /// Queries the update endpoint and, when it reports a required update with a download URL,
    /// either proceeds (mandatory) or asks the user, then hands off to DownloadAndApplyUpdateAsync.
    /// Any failure, including one during the download, is swallowed and the app keeps running on
    /// the current version.
    /// </summary>
    private async Task CheckForUpdateOnStartupAsync()
    {
        if (_updateChecking)
            return;

        _updateChecking = true;

        try
        {
            var current =
                GetCurrentVersionString();

            var metaUrl =
                UPDATE_API_BASE_URL +
                "/api/app/check?current=" +
                Uri.EscapeDataString(current) +
                "&channel=" +
                Uri.EscapeDataString(UPDATE_CHANNEL);

            // The 15-second timeout bounds the metadata request; the client is disposed when the
            // method exits.
            using var http = new HttpClient
            {
                Timeout =
                    TimeSpan.FromSeconds(15)
            };

            using var response =
                await http.GetAsync(metaUrl);

            if (!response.IsSuccessStatusCode)
                return;

            var json =
                await response.Content.ReadAsStringAsync();

            // Case-insensitive matching lets camelCase JSON fields bind to the PascalCase
            // properties of AppCheckResponse.
            var data =
                JsonSerializer.Deserialize<AppCheckResponse>(
                    json,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive =
                            true
                    });

            if (data == null)
                return;

            // Each of these exits leaves the app unchanged: no body, no update needed, or nowhere
            // to download from.
            if (!data.UpdateRequired)
                return;

            if (string.IsNullOrWhiteSpace(
                data.DownloadUrl))
                return;

            // Used only for display; DownloadAndApplyUpdateAsync has its own fallback when it
            // builds file names.
            var latest =
                string.IsNullOrWhiteSpace(
                    data.LatestVersion)
                    ? "최신 버전"
                    : data.LatestVersion;

            // The || short-circuits, so a mandatory update never shows the Yes/No prompt, and yes
            // is always true in that case.
            var yes =
                data.Mandatory
                    ||
                    MessageBox.Show(
                        $"라이트 새 버전이 있습니다.\n\n현재: {current}\n최신: {latest}\n\n지금 업데이트할까요?",
                        "bralevex lite 업데이트",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information)
                    ==
                    MessageBoxResult.Yes;

            // A mandatory update shows an OK-only notice instead, so the user learns why the app
            // is about to close.
            if (data.Mandatory)
            {
                MessageBox.Show(
                    "라이트 필수 업데이트를 진행합니다.\n\n" +
                    "현재: " + current +
                    "\n최신: " + latest,
                    "bralevex lite 업데이트",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            if (!yes)
                return;

            await DownloadAndApplyUpdateAsync(data);
        }
        catch
        {
            // 네트워크 실패/서버 준비 안 됨 등은 실행 막지 않음
        }
        finally
        {
            // Reset in finally so an exception does not leave later checks blocked.
            _updateChecking = false;
        }
    }

    private static string GetCurrentVersionString()
    {
        var v =
            Assembly.GetExecutingAssembly()
                .GetName()
                .Version;

        if (v == null)
            return "0.0.0.0";

        return
            $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
    }

    /// <summary>
    /// Downloads the update zip, verifies its hash, extracts it to a staging folder, writes a
    /// PowerShell script that swaps the executable after this process exits, starts that script and
    /// shuts the app down. Every early return leaves the current version in place, and thrown
    /// exceptions reach the caller's catch.
    /// </summary>
    private async Task DownloadAndApplyUpdateAsync(
        AppCheckResponse data)
    {
        var url =
            data.DownloadUrl ?? "";

        if (string.IsNullOrWhiteSpace(url))
            return;

        // Throws if the URL is not absolute; the caller's catch absorbs it.
        var uri =
            new Uri(
                url,
                UriKind.Absolute);

        // The extension comes from the URI path, so a query string after the file name does not
        // hide a .zip ending.
        var ext =
            Path.GetExtension(
                uri.LocalPath)
                .ToLowerInvariant();

        if (ext != ".zip")
        {
            MessageBox.Show(
                "라이트 업데이트 파일은 .zip 형식이어야 합니다.\n" +
                "서버에는 bralevex-overlay-lite.exe를 zip으로 묶어서 업로드하세요.",
                "bralevex lite 업데이트",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Names the zip and the staging folder; without a server version, a local yyyyMMddHHmmss
        // timestamp keeps the names distinct.
        var latest =
            string.IsNullOrWhiteSpace(
                data.LatestVersion)
                ? DateTime.Now
                    .ToString(
                        "yyyyMMddHHmmss")
                : data.LatestVersion;

        // All update files share one folder under the user's temp path, which is also the script's
        // working directory.
        var tempRoot =
            Path.Combine(
                Path.GetTempPath(),
                "renveren_update");

        Directory.CreateDirectory(
            tempRoot);

        var zipPath =
            Path.Combine(
                tempRoot,
                "bralevex-overlay-lite-" +
                latest +
                ".zip");

        var stageDir =
            Path.Combine(
                tempRoot,
                "stage_" +
                latest);

        // A staging folder left by an earlier attempt at the same version is deleted, so old files
        // cannot mix with the new extraction.
        if (Directory.Exists(
            stageDir))
        {
            Directory.Delete(
                stageDir,
                true);
        }

        Directory.CreateDirectory(
            stageDir);

        // ResponseHeadersRead streams the body straight to disk instead of buffering the whole zip
        // in memory.
        using (var http =
            new HttpClient())
        using (var response =
            await http.GetAsync(
                url,
                HttpCompletionOption
                    .ResponseHeadersRead))
        {
            // A non-success status throws here, before any file is written.
            response.EnsureSuccessStatusCode();

            using var inStream =
                await response.Content
                    .ReadAsStreamAsync();

            // FileMode.Create overwrites a zip of the same name from an earlier run; the stream is
            // closed at the end of this block, before Sha256File reopens the file.
            using var outStream =
                new FileStream(
                    zipPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None);

            await inStream.CopyToAsync(
                outStream);
        }

        // An empty hash from the server counts as a failure, so nothing is extracted unless the
        // downloaded bytes match a supplied digest; case is ignored because Sha256File returns
        // lowercase hex.
        if (string.IsNullOrWhiteSpace(
                data.Sha256)
            ||
            !string.Equals(
                Sha256File(zipPath),
                data.Sha256,
                StringComparison
                    .OrdinalIgnoreCase))
        {
            MessageBox.Show(
                "라이트 업데이트 ZIP 검증에 실패했습니다.\n" +
                "다운로드 파일이 서버 정보와 일치하지 않습니다.",
                "bralevex lite 업데이트",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            return;
        }

        ZipFile.ExtractToDirectory(
            zipPath,
            stageDir,
            true);

        // The expected layout has the executable at the root of the zip.
        var stageExe =
            Path.Combine(
                stageDir,
                "bralevex-overlay-lite.exe");

        // zip 안에 폴더가 한 번 더 들어간 형태도 방어
        if (!File.Exists(stageExe))
        {
            // Falls back to the first matching executable anywhere below the staging folder;
            // stageDir then points at that file's own folder.
            var found =
                Directory.GetFiles(
                    stageDir,
                    "bralevex-overlay-lite.exe",
                    SearchOption.AllDirectories)
                .FirstOrDefault();

            if (string.IsNullOrWhiteSpace(found))
            {
                MessageBox.Show(
                    "업데이트 ZIP 안에서 bralevex-overlay-lite.exe를 찾지 못했습니다.\n" +
                    "압축 구조를 확인하세요.",
                    "bralevex lite 업데이트",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return;
            }

            stageDir =
                Path.GetDirectoryName(found)
                ?? stageDir;

            stageExe = found;
        }

        // This is the running executable the script will overwrite; if its path is unknown, the
        // update stops before anything is launched.
        var currentExePath =
            Environment.ProcessPath;

        if (
            string.IsNullOrWhiteSpace(
                currentExePath)
            ||
            !File.Exists(
                currentExePath))
        {
            MessageBox.Show(
                "현재 실행 파일 경로를 찾지 못했습니다.",
                "bralevex lite 업데이트",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            return;
        }

        // The script waits on this process id, so the executable is no longer locked when the
        // script moves it.
        var currentPid =
            Environment.ProcessId;

        var logPath =
            Path.Combine(
                tempRoot,
                "bralevex-overlay-lite-update.log");

        // This log records the launch parameters before the script starts; the script writes its
        // own progress to logPath.
        var launcherLog =
            Path.Combine(
                tempRoot,
                "bralevex-overlay-lite-launcher.log");

        await File.WriteAllTextAsync(
            launcherLog,
            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] launcher start{Environment.NewLine}" +
            $"mode=zip-stage-powershell{Environment.NewLine}" +
            $"target={currentExePath}{Environment.NewLine}" +
            $"stageDir={stageDir}{Environment.NewLine}" +
            $"stageExe={stageExe}{Environment.NewLine}" +
            $"pid={currentPid}{Environment.NewLine}");

        // Paths go into single-quoted here-strings, whose content is taken literally, so spaces or
        // $ in paths are not expanded; each closing '@ must start its own line. The script waits
        // for this process, moves the old executable to .bak, copies the new one and checks that
        // the sizes match, then starts it. It tries up to 30 times, one second apart, restores the
        // backup if the target is missing, and starts whatever target exists if every try fails.
        // Once the old executable is in .bak, later tries keep it there and only copy again.
        // Doubled braces are C# escapes for literal braces.
        var script =
            $@"
$ErrorActionPreference = 'Stop'

$target = @'
{currentExePath}
'@

$stageDir = @'
{stageDir}
'@

$stageExe = @'
{stageExe}
'@

$pidToWait = {currentPid}

$log = @'
{logPath}
'@

$backup = $target + '.bak'

function Write-UpdateLog([string]$message) {{
    try {{
        $dir = Split-Path -Parent $log
        if (-not [string]::IsNullOrWhiteSpace($dir)) {{
            New-Item -ItemType Directory -Force -Path $dir | Out-Null
        }}

        Add-Content -LiteralPath $log -Value ('[' + (Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + '] ' + $message) -Encoding UTF8
    }} catch {{}}
}}

Write-UpdateLog 'update start'
Write-UpdateLog ('target=' + $target)
Write-UpdateLog ('stageDir=' + $stageDir)
Write-UpdateLog ('stageExe=' + $stageExe)
Write-UpdateLog ('pid=' + $pidToWait)

try {{
    Wait-Process -Id $pidToWait -ErrorAction SilentlyContinue
    Write-UpdateLog 'process closed'
}} catch {{
    Write-UpdateLog ('wait process skipped: ' + $_.Exception.Message)
}}

if (-not (Test-Path -LiteralPath $stageExe)) {{
    Write-UpdateLog 'stage exe not found'
    if (Test-Path -LiteralPath $target) {{
        Start-Process -FilePath $target
    }}
    exit 1
}}

$newSize = (Get-Item -LiteralPath $stageExe).Length
Write-UpdateLog ('newSize=' + $newSize)

$backedUp = $false

for ($i = 1; $i -le 30; $i++) {{
    try {{
        Write-UpdateLog ('replace try ' + $i)

        if (-not $backedUp) {{
            Remove-Item -LiteralPath $backup -Force -ErrorAction SilentlyContinue

            if (Test-Path -LiteralPath $target) {{
                Move-Item -LiteralPath $target -Destination $backup -Force
                $backedUp = $true
                Write-UpdateLog 'target moved to backup'
            }}
        }}

        Copy-Item -LiteralPath $stageExe -Destination $target -Force

        $targetSize = (Get-Item -LiteralPath $target).Length
        Write-UpdateLog ('targetSize=' + $targetSize)

        if ($targetSize -ne $newSize) {{
            throw ('size mismatch new=' + $newSize + ' target=' + $targetSize)
        }}

        Write-UpdateLog 'replace success'
        Start-Process -FilePath $target
        exit 0
    }} catch {{
        Write-UpdateLog ('replace failed: ' + $_.Exception.Message)

        try {{
            if ((Test-Path -LiteralPath $backup) -and (-not (Test-Path -LiteralPath $target))) {{
                Copy-Item -LiteralPath $backup -Destination $target -Force
                Write-UpdateLog 'backup restored'
            }}
        }} catch {{
            Write-UpdateLog ('backup restore failed: ' + $_.Exception.Message)
        }}

        Start-Sleep -Seconds 1
    }}
}}

Write-UpdateLog 'update failed after retry'

if (Test-Path -LiteralPath $target) {{
    Start-Process -FilePath $target
}}

exit 1
";

        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, and
        // avoids quoting the multi-line script on the command line.
        var encoded =
            Convert.ToBase64String(
                Encoding.Unicode.GetBytes(
                    script));

        // No shell and no window, so the script runs unseen and keeps running after this process
        // exits.
        var psi =
            new ProcessStartInfo
            {
                FileName =
                    "powershell.exe",

                Arguments =
                    "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " +
                    encoded,

                WorkingDirectory =
                    tempRoot,

                UseShellExecute =
                    false,

                CreateNoWindow =
                    true,

                WindowStyle =
                    ProcessWindowStyle.Hidden
            };

        // The script starts first and then the app closes; the script's Wait-Process returns once
        // this shutdown completes.
        Process.Start(psi);

        _overlayWindow?.Close();

        Application.Current.Shutdown();
    }

    /// <summary>
    /// Hashes the file as a stream and returns 64 lowercase hex characters, the form compared
    /// against the server value.
    /// </summary>
    private static string Sha256File(
        string path)
    {
        using var sha =
            SHA256.Create();

        using var fs =
            File.OpenRead(path);

        return Convert
            .ToHexString(
                sha.ComputeHash(fs))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Stands in for the title bar removed by WindowStyle None; DragMove throws if the button is no
    /// longer down, which both the check and the empty catch absorb.
    /// </summary>
    private void TitleBar_MouseLeftButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
            return;

        try
        {
            DragMove();
        }
        catch
        {
        }
    }

    private void MinimizeWindow_Click(
        object sender,
        RoutedEventArgs e)
    {
        WindowState =
            WindowState
                .Minimized;
    }

    /// <summary>
    /// The X button takes the same save-and-close path as the exit button.
    /// </summary>
    private void CloseWindow_Click(
        object sender,
        RoutedEventArgs e)
    {
        Exit_Click(
            sender,
            e);
    }

    /// <summary>
    /// The status line reports a saved code only when server sharing is on and a code exists.
    /// </summary>
    private void LoadSettingsToUi()
    {
        _loading = true;

        try
        {
            _settings =
                LiteSettingsStore.Load();

            // Setting Text raises TextChanged, which the _loading flag suppresses.
            ShareCodeTextBox.Text = _settings.ShareCode;

            StatusTextBlock.Text =
                _settings.UseServerShare && !string.IsNullOrWhiteSpace(_settings.ShareCode)
                    ? "서버 공유 저장됨: " + _settings.ShareCode
                    : "공유 코드를 입력하고 연결을 눌러주세요";
        }
        finally
        {
            _loading = false;
        }
    }

    private void PullUiToSettings()
    {
        _settings.ShareCode = (ShareCodeTextBox.Text ?? "").Trim();
        // JsonPath is always blanked here; Normalize refills it on save with the default file next
        // to the executable.
        _settings.JsonPath = "";

        // Clearing the code also turns server sharing off; a non-empty code leaves the flag as it
        // was, because only the connect and show handlers turn it on.
        if (string.IsNullOrWhiteSpace(_settings.ShareCode))
            _settings.UseServerShare = false;

        if (_overlayWindow != null)
        {
            _settings.OverlayLeft = _overlayWindow.Left;
            _settings.OverlayTop = _overlayWindow.Top;
            _settings.OverlayScale = _overlayWindow.OverlayScaleValue;
        }
    }

    private void SaveSettings()
    {
        PullUiToSettings();
        LiteSettingsStore.Save(_settings);
    }

    private void ShareCodeTextBox_TextChanged(
        object sender,
        TextChangedEventArgs e)
    {
        // Saves on every keystroke, so the stored code always follows the box.
        if (_loading)
            return;

        SaveSettings();
    }

    /// <summary>
    /// Passes the trimmed code to the overlay only when an overlay exists and the code is not
    /// blank.
    /// </summary>
    private void ApplyCurrentSourceToOverlay()
    {
        if (_overlayWindow == null)
            return;

        var shareCode =
            (ShareCodeTextBox.Text ?? "").Trim();

        if (!string.IsNullOrWhiteSpace(shareCode))
            _overlayWindow.SetRemoteShareCode(shareCode, true);
    }

    private void ConnectCode_Click(
        object sender,
        RoutedEventArgs e)
    {
        var shareCode =
            (ShareCodeTextBox.Text ?? "").Trim();

        // The first save may switch sharing off for a blank code; for a non-blank code, sharing is
        // turned on and saved again so the flag is persisted.
        SaveSettings();

        if (string.IsNullOrWhiteSpace(shareCode))
        {
            MessageBox.Show(
                "공유 코드를 입력하세요.",
                "bralevex",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        _settings.UseServerShare = true;
        SaveSettings();

        if (_overlayWindow != null)
        {
            // An open overlay gets the new code immediately; otherwise the code is applied on the
            // next show.
            _overlayWindow.SetRemoteShareCode(shareCode);
        }

        StatusTextBlock.Text =
            "서버 공유 저장됨: " + shareCode;

        MessageBox.Show(
            "공유 코드 연결 준비 완료\n\n" +
            "코드: " + shareCode +
            "\n[오버레이 보기]를 누르면 서버에서 필보 시간을 받아옵니다.",
            "bralevex",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void ShowOverlay_Click(
        object sender,
        RoutedEventArgs e)
    {
        var shareCode =
            (ShareCodeTextBox.Text ?? "").Trim();

        if (string.IsNullOrWhiteSpace(shareCode))
        {
            MessageBox.Show(
                "공유 코드를 입력하세요.",
                "bralevex",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        _settings.UseServerShare = true;

        SaveSettings();

        // A closed WPF window cannot be shown again, so a new overlay is built when none exists or
        // the old one is not loaded.
        if (_overlayWindow == null || !_overlayWindow.IsLoaded)
        {
            _overlayWindow =
                new OverlayLiteWindow(
                    "",
                    _settings);

            // Clearing the reference on close lets the next show build a fresh window.
            _overlayWindow.Closed += (_, _) =>
            {
                _overlayWindow = null;
            };
        }

        ApplyCurrentSourceToOverlay();

        _overlayWindow.Show();

        StatusTextBlock.Text =
            "서버 공유 표시중: " + shareCode;
    }

    private void HideOverlay_Click(
        object sender,
        RoutedEventArgs e)
    {
        SaveSettings();

        // Hiding keeps the overlay instance, so the next show reuses it in place.
        _overlayWindow?.Hide();

        StatusTextBlock.Text =
            "오버레이 숨김";
    }

    private void Exit_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Settings are saved before the overlay closes so its last position and scale are
        // captured; Close then runs OnClosed, which saves once more.
        SaveSettings();

        _overlayWindow?.Close();

        Close();
    }

    /// <summary>
    /// Covers closes that bypass the buttons; closing the overlay here keeps it from outliving the
    /// control window.
    /// </summary>
    protected override void OnClosed(
        EventArgs e)
    {
        SaveSettings();

        _overlayWindow?.Close();

        base.OnClosed(e);
    }
}

/// <summary>
/// Shape of the update endpoint's JSON reply; CurrentVersion and Notes are bound but never read in
/// this code.
/// </summary>
public sealed class AppCheckResponse
{
    public bool UpdateRequired { get; set; }

    public bool Mandatory { get; set; }

    public string LatestVersion { get; set; } = "";

    public string CurrentVersion { get; set; } = "";

    public string DownloadUrl { get; set; } = "";

    public string Sha256 { get; set; } = "";

    public string Notes { get; set; } = "";
}

/// <summary>
/// Persisted settings; the property initializers supply the values used when the JSON omits a
/// field.
/// </summary>
public sealed class LiteAppSettings
{
    public bool UseServerShare { get; set; }

    public string ShareCode { get; set; } = "";

    public string JsonPath { get; set; } = "";

    public double OverlayLeft { get; set; } = 80;
    public double OverlayTop { get; set; } = 80;
    public double OverlayScale { get; set; } = 1.0;
}

/// <summary>
/// Stores LiteAppSettings as indented JSON in config.json under the roaming application data
/// folder, normalizing on both load and save.
/// </summary>
public static class LiteSettingsStore
{
    public static string ConfigDir =>
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder
                    .ApplicationData),
            "bralevex-overlay-lite");

    public static string ConfigPath =>
        Path.Combine(
            ConfigDir,
            "config.json");

    /// <summary>
    /// A missing file, unreadable JSON or a literal null all yield defaults, so callers never
    /// receive null.
    /// </summary>
    public static LiteAppSettings Load()
    {
        try
        {
            if (!File.Exists(ConfigPath))
                return CreateDefault();

            var json =
                File.ReadAllText(ConfigPath);

            return
                Normalize(
                    JsonSerializer.Deserialize<LiteAppSettings>(
                        json,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        })
                    ?? CreateDefault());
        }
        catch
        {
            return CreateDefault();
        }
    }

    /// <summary>
    /// Errors are swallowed, so a failed write keeps the old file and the app keeps running; the
    /// passed object is normalized in place before it is serialized.
    /// </summary>
    public static void Save(
        LiteAppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(
                ConfigDir);

            var json =
                JsonSerializer.Serialize(
                    Normalize(settings),
                    JsonOptions);

            File.WriteAllText(
                ConfigPath,
                json);
        }
        catch
        {
        }
    }

    private static LiteAppSettings CreateDefault()
    {
        return new LiteAppSettings
        {
            ShareCode = "",
            JsonPath =
                Path.Combine(
                    AppContext.BaseDirectory,
                    "fieldboss_share.json"),

            OverlayLeft = 80,
            OverlayTop = 80,
            OverlayScale = 1.0
        };
    }

    /// <summary>
    /// Mutates and returns the same instance: a blank JsonPath gets the default file, and NaN or
    /// infinite coordinates reset to 80.
    /// </summary>
    private static LiteAppSettings Normalize(
        LiteAppSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.JsonPath))
        {
            settings.JsonPath =
                Path.Combine(
                    AppContext.BaseDirectory,
                    "fieldboss_share.json");
        }

        if (double.IsNaN(settings.OverlayLeft)
            ||
            double.IsInfinity(settings.OverlayLeft))
        {
            settings.OverlayLeft = 80;
        }

        if (double.IsNaN(settings.OverlayTop)
            ||
            double.IsInfinity(settings.OverlayTop))
        {
            settings.OverlayTop = 80;
        }

        if (double.IsNaN(settings.OverlayScale)
            ||
            double.IsInfinity(settings.OverlayScale))
        {
            settings.OverlayScale = 1.0;
        }

        // A non-finite scale was already reset to 1.0, and every scale is then clamped to
        // 0.65–2.40, e.g. 3.0 becomes 2.40 and 0.5 becomes 0.65.
        settings.OverlayScale =
            Math.Max(
                0.65,
                Math.Min(
                    2.40,
                    settings.OverlayScale));

        return settings;
    }

    /// <summary>
    /// Used only for writing; reading uses separate case-insensitive options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
}
