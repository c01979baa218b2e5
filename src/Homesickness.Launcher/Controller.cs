/*
 * Sits between the web page hosted in MainForm and the patching and game-client code. JSON
 * messages from the page arrive through MessageReceived, are parsed in Handle and dispatched to
 * actions, and results go back as named posts such as status, toast, site and folder. In game mode
 * the constructor builds PatchEngine, GameClient and Settings, and the form's Load starts
 * RunUpdateAsync. A five-second timer, started on the page's ready message, drives auto-retry,
 * running-game tracking, site refresh and background manifest rechecks. In install mode those
 * objects stay null and only folder picking and installing are allowed. The _status dictionary is
 * the shared record of the current phase: SetStatus and ReportProgress replace it, and Play, Tick
 * and Fail read it to decide what is allowed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Homesickness.Launcher.Game;
using Homesickness.Launcher.Patching;
using Homesickness.Launcher.Ui;

namespace Homesickness.Launcher
{
    /// <summary>
    /// Переводит интерфейс (JSON-сообщения) в действия над обновлятором и клиентом и обратно.
    /// Работает в двух режимах: полном лаунчере и мини-установщике: тот же интерфейс,
    /// но урезанное меню и без игровых функций.
    /// </summary>
    internal sealed class Controller
    {
        /// <summary>
        /// How long a ready, idle launcher trusts its manifest before Tick fetches it again in the
        /// background; Play uses its own five-minute threshold instead.
        /// </summary>
        private static readonly TimeSpan ManifestRecheck = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Minimum gap between site-data fetches started from Tick; _siteAt records the start of
        /// the last one.
        /// </summary>
        private static readonly TimeSpan SiteRefresh = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Delay before Tick restarts an update after a PatchException marked Transient;
        /// non-transient failures leave _retryAt at MaxValue, so no retry is scheduled.
        /// </summary>
        private static readonly TimeSpan AutoRetry = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Message types refused in game mode; GameOnly is the mirror set refused in install mode.
        /// Types in neither set are accepted in both modes.
        /// </summary>
        private static readonly HashSet<string> InstallOnly = new HashSet<string> { "pickFolder", "install" };
        private static readonly HashSet<string> GameOnly = new HashSet<string>
        {
            "play", "update", "pause", "resume", "saveSettings", "saveGame", "runAsAdmin", "uninstall", "openPath"
        };

        private readonly MainForm _form;
        private readonly LaunchOptions _options;
        private readonly string _gameDir;
        private readonly bool _installMode;
        /// <summary>
        /// Null in install mode, as are _game and _settings; Handle's GameOnly filter keeps the
        /// game actions away from them there.
        /// </summary>
        private PatchEngine _engine;
        private GameClient _game;
        private Settings _settings;

        /// <summary>
        /// _manifest is the last manifest fetched by RunUpdateAsync and _manifestAt is when, in
        /// UTC; Tick also advances _manifestAt before a background recheck so rechecks stay
        /// ManifestRecheck apart.
        /// </summary>
        private Manifest _manifest;
        private DateTime _manifestAt;
        /// <summary>
        /// _site holds the last fetched site data. _status starts in phase connect, which OnReady
        /// reads as "no update has run yet".
        /// </summary>
        private Dictionary<string, object> _site;
        private Dictionary<string, object> _status = new Dictionary<string, object> { ["phase"] = "connect" };

        /// <summary>
        /// _updateTask starts as a completed task, so IsCompleted means "no update running" from
        /// the very first check; StartUpdate replaces both fields together.
        /// </summary>
        private CancellationTokenSource _updateCts;
        private Task _updateTask = Task.CompletedTask;
        /// <summary>
        /// Set by Pause just before cancelling, so RunUpdateAsync can tell a user pause from the
        /// cancellation done on close.
        /// </summary>
        private bool _pauseRequested;
        /// <summary>
        /// Set when Play defers a launch behind a manifest refresh; RunUpdateAsync launches on
        /// success, while Fail, the wait for a running game and cancellation clear it.
        /// </summary>
        private bool _playAfterUpdate;
        /// <summary>
        /// Self-update is attempted at most once per launcher session, whatever its outcome.
        /// </summary>
        private bool _selfUpdateTried;
        /// <summary>
        /// Set by OnClosing when it defers closing; Play refuses to start the game while it is set.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// _launchedAt marks the last successful start and is used by OnGameExited to look for
        /// crash dumps; _playClickedAt drives the three-second double-click guard in Play.
        /// </summary>
        private DateTime _launchedAt;
        private DateTime _playClickedAt;
        /// <summary>
        /// UTC time of the next automatic retry; MaxValue means none is scheduled.
        /// </summary>
        private DateTime _retryAt = DateTime.MaxValue;
        /// <summary>
        /// Speed state for ReportProgress: bytes and time of the last sample and the smoothed rate
        /// in bytes per second. A _speedBytes of -1 makes the next download report only take a
        /// baseline.
        /// </summary>
        private long _speedBytes;
        private DateTime _speedAt;
        private double _speed;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread every five seconds; it is started
        /// in OnReady and stopped in OnClosing.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 5000 };
        /// <summary>
        /// MinValue makes the first Tick refresh site data unless OnReady already started a
        /// refresh.
        /// </summary>
        private DateTime _siteAt = DateTime.MinValue;
        /// <summary>
        /// -1 differs from any real count, so the first Tick always posts the running-game count to
        /// the page.
        /// </summary>
        private int _lastRunning = -1;

        public Controller(MainForm form, LaunchOptions options)
        {
            _form = form;
            _options = options;
            _gameDir = options.GameDir;
            _installMode = options.InstallMode;

            // Each page message is passed through _form.OnUi before Handle runs, and the game's
            // exit event is routed the same way.
            _form.MessageReceived += json => _form.OnUi(() => Handle(json));
            _form.FormClosing += OnClosing;

            if (!_installMode)
            {
                // Game-mode objects are rooted at the game folder. The update starts on form Load;
                // OnReady later re-posts the current status, so the page still gets the phase if
                // it became ready after the update began.
                _engine = new PatchEngine(_gameDir);
                _game = new GameClient(_gameDir);
                _settings = Settings.Load(Path.Combine(_gameDir, "launcher"));
                _game.Exited += (code, seconds) => _form.OnUi(() => OnGameExited(code, seconds));
                _form.Load += (s, e) => StartUpdate(false);
            }

            _timer.Tick += (s, e) => Tick();
        }

        /// <summary>
        /// The same folder that Settings.Load reads from in the constructor.
        /// </summary>
        private string StateDir => Path.Combine(_gameDir, "launcher");

        /// <summary>
        /// Parses one page message of the form {type, data}. Malformed JSON is dropped silently, a
        /// missing data object becomes empty, and unknown types fall through the switch with no
        /// effect. Any exception from a handler is logged and shown as an error toast, so handlers
        /// such as SaveGame can reject bad input simply by throwing.
        /// </summary>
        private void Handle(string json)
        {
            Dictionary<string, object> msg;
            try
            {
                msg = Json.ParseObject(json);
            }
            catch
            {
                return;
            }
            var type = Json.Str(msg, "type");
            var data = Json.Obj(msg, "data") ?? new Dictionary<string, object>();

            // Mode filter: for example, play in install mode or install in game mode only logs a
            // warning.
            if (_installMode ? GameOnly.Contains(type) : InstallOnly.Contains(type))
            {
                Log.Warn("Действие «" + type + "» недоступно в режиме " + (_installMode ? "установки" : "игры"));
                return;
            }

            try
            {
                switch (type)
                {
                    case "ready": OnReady(); break;
                    case "drag": _form.BeginDrag(); break;
                    case "minimize": _form.WindowState = FormWindowState.Minimized; break;
                    case "close": _form.Close(); break;
                    case "openUrl": OpenLink(Json.Str(data, "key"), Json.Str(data, "url")); break;
                    case "openPath": OpenPath(Json.Str(data, "what")); break;
                    case "getLog": _form.Post("log", new Dictionary<string, object>
                    {
                        ["path"] = Log.FilePath,
                        ["entries"] = Log.Tail(256 * 1024, 400),
                    }); break;
                    case "copyLog":
                        // The copied text starts with launcher, Windows and client versions; the
                        // client version prefers the fetched manifest, then the recorded engine
                        // version, and is a dash when neither exists, as in install mode where
                        // _engine is null.
                        Clipboard.SetText($"Homesickness Launcher {AppInfo.Version}, Windows {Environment.OSVersion.Version}, клиент {_manifest?.Version ?? _engine?.State.Version ?? "—"}\r\n\r\n{Log.TailText()}");
                        Toast("success", "Журнал скопирован — вставьте его в сообщение в Discord или на сайте.");
                        break;
                    // force skips Play's stale-manifest refresh and DirectX check; full is passed
                    // through to the engine's file check. resume is an ordinary
                    // StartUpdate(false).
                    case "play": Play(Json.Bool(data, "force")); break;
                    case "update": StartUpdate(Json.Bool(data, "full")); break;
                    case "pause": Pause(); break;
                    case "resume": StartUpdate(false); break;
                    case "saveSettings": SaveSettings(data); break;
                    case "saveGame": SaveGame(data); break;
                    case "runAsAdmin": RunAsAdmin(); break;
                    case "uninstall": Uninstall(); break;
                    case "pickFolder": PickFolder(Json.Str(data, "current")); break;
                    case "install": Install(data); break;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Сообщение " + type, ex);
                Toast("error", "Что-то пошло не так: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends init data, the best site data available (in memory first, then the on-disk cache
        /// in game mode) and the current status. An update starts here only when none is running
        /// and the phase is still connect, so a repeated ready message during or after an update
        /// does not restart it.
        /// </summary>
        private void OnReady()
        {
            _form.PageReady();
            _form.Post("init", InitData());
            var cachedSite = _site ?? (_installMode ? null : SiteApi.LoadCache(StateDir));
            if (cachedSite != null)
            {
                _form.Post("site", cachedSite);
            }

            if (_installMode)
            {
                _ = LoadInstallInfoAsync();
            }
            else
            {
                // Old self-update leftovers are cleaned on a pool thread; the task is discarded,
                // so its failures go unobserved.
                _ = Task.Run(() => SelfUpdate.CleanupOld());
                PostStatus();
                if (_updateTask.IsCompleted && (string)_status["phase"] == "connect")
                {
                    StartUpdate(false);
                }
            }

            _ = RefreshSiteAsync();
            // Tick only begins after the first ready message; calling Start on an already running
            // timer changes nothing.
            _timer.Start();
        }

        /// <summary>
        /// Builds the init payload. Install mode suggests the default folder and skips everything
        /// that reads the game folder or settings, since _settings is null there.
        /// </summary>
        private Dictionary<string, object> InitData()
        {
            var d = new Dictionary<string, object>
            {
                ["mode"] = _installMode ? "install" : "game",
                ["version"] = AppInfo.Version,
                ["links"] = AppInfo.Links,
                ["updated"] = _options.JustUpdated,
            };
            if (_installMode)
            {
                d["installDir"] = @"C:\Games\Homesickness";
            }
            else
            {
                d["gameDir"] = _gameDir;
                d["settings"] = _settings.ToJson();
                d["game"] = GameSettingsJson(NeuzIni.Read(_gameDir));
                d["modes"] = NeuzIni.DisplayModes();
                d["directx"] = SystemCheck.HasD3DX9(_gameDir);
                // True only when the folder is a protected location and also not writable, so a
                // writable protected folder raises no warning.
                d["protected"] = SystemCheck.IsProtectedFolder(_gameDir) && !SystemCheck.CanWrite(_gameDir);
            }
            return d;
        }

        /// <summary>
        /// Maps game settings to the page's field names; SaveGame reads the same names back.
        /// </summary>
        private static Dictionary<string, object> GameSettingsJson(GameSettings g) => new Dictionary<string, object>
        {
            ["width"] = g.Width,
            ["height"] = g.Height,
            ["fullscreen"] = g.Fullscreen,
            ["texture"] = g.Texture,
            ["detail"] = g.Detail,
            ["distant"] = g.Distant,
            ["shadow"] = g.Shadow,
            ["weather"] = g.Weather,
        };

        // ------------------------------------------------------------------ обновление

        private void StartUpdate(bool full)
        {
            // Ignored in install mode and while an update runs, so repeated clicks, Tick retries
            // and Play's refresh cannot start two updates. Each run gets a fresh token source
            // because a cancelled one cannot be reused.
            if (_installMode || !_updateTask.IsCompleted)
            {
                return;
            }
            // Clearing the flag first means a later cancel counts as a pause only if Pause sets it
            // again.
            _pauseRequested = false;
            _updateCts = new CancellationTokenSource();
            _updateTask = RunUpdateAsync(full, _updateCts.Token);
        }

        private void Pause()
        {
            // Pause with nothing running does nothing; otherwise the flag makes RunUpdateAsync
            // show the paused state instead of ending silently.
            if (_updateTask.IsCompleted)
            {
                return;
            }
            _pauseRequested = true;
            _updateCts?.Cancel();
        }

        /// <summary>
        /// One update pass: fetch the manifest, maybe self-update, check files, wait for the game
        /// to close if anything must be fetched, download, then apply deletes and record the
        /// version. Results reach the page only through SetStatus, ReportProgress and toasts; the
        /// catch blocks below cover every exception type, so IsCompleted on _updateTask serves as
        /// the running flag.
        /// </summary>
        private async Task RunUpdateAsync(bool full, CancellationToken ct)
        {
            try
            {
                SetStatus("connect", "Проверяем обновления…");
                _engine.CleanupTemp(false);
                _manifest = await _engine.FetchManifestAsync(ct);
                _manifestAt = DateTime.UtcNow;
                // The executable and arguments used by Play come from the latest fetched manifest.
                _game.Exe = _manifest.GameExe;
                _game.Args = _manifest.GameArgs;

                // Skipped with NoSelfUpdate and after one attempt; when ApplyAsync returns true
                // the launcher closes, otherwise the pass carries on with the current launcher.
                // Its progress callback is ignored.
                if (!_options.NoSelfUpdate && !_selfUpdateTried && SelfUpdate.IsNeeded(_manifest))
                {
                    _selfUpdateTried = true;
                    SetStatus("selfupdate", "Обновляем лаунчер…");
                    if (await SelfUpdate.ApplyAsync(_engine, _manifest, _ => { }, ct))
                    {
                        _form.OnUi(() => _form.Close());
                        return;
                    }
                }

                bool freshInstall = false;
                SetStatus("check", full ? "Проверяем целостность файлов…" : "Проверяем файлы…");
                var todo = await _engine.CheckAsync(_manifest, full, p => ReportProgress(p), ct);

                if (todo.Count > 0)
                {
                    // Файлы заблокированы запущенной игрой — ждём её закрытия.
                    while (_game.RunningCount() > 0)
                    {
                        // Waiting for the user to close the game drops any pending auto-launch, or
                        // the game would start again right after the update. The loop polls every
                        // two seconds and ends through the token on pause or close.
                        _playAfterUpdate = false;
                        SetStatus("wait-game", "Закройте игру, чтобы установить обновление",
                            $"Нужно обновить файлов: {todo.Count}. Загрузка начнётся сама, как только окна игры закроются.");
                        await Task.Delay(2000, ct);
                    }

                    // The limit in MB/s becomes bytes per second, for example 5 gives 5 × 1024 ×
                    // 1024 = 5,242,880. It is set at each download start, and SaveSettings also
                    // changes it mid-download.
                    _engine.Throttle.BytesPerSecond = _settings.SpeedLimitMb * 1024L * 1024L;
                    _speedBytes = -1; // отсчёт — с первого отчёта: в done уже есть докачиваемые куски
                    _speed = 0;

                    // A fresh install means no client is found and no version was ever recorded;
                    // it picks the download label here and the welcome screen in ShowNotes.
                    freshInstall = !_game.IsInstalled && _engine.State.Version == null;
                    var label = freshInstall ? "Загружаем игру" : "Загружаем обновление";
                    SetStatus("download", label + "…");
                    await _engine.DownloadAsync(_manifest, todo, p => ReportProgress(p, label), ct);
                }

                // Применение и запись сведений о новой версии.
                var manifest = _manifest;
                // Deletes, saving the version, temp cleanup and uninstall registration run on a
                // pool thread, and run even when nothing was downloaded, so every successful pass
                // records the version.
                await Task.Run(() =>
                {
                    _engine.ApplyDeletes(manifest);
                    _engine.State.Version = manifest.Version;
                    _engine.State.Save();
                    _engine.CleanupTemp(true);
                    Uninstaller.Register(_gameDir, manifest.TotalSize);
                });

                // A pass with nothing to download still reaches ready with a "files in order"
                // detail; ready always sets canPlay.
                SetStatus("ready", "Готово к игре",
                    todo.Count > 0 ? "Клиент обновлён до версии " + _manifest.Version : "Версия клиента " + _manifest.Version + " · файлы в порядке");
                if (full)
                {
                    Toast("success", todo.Count > 0 ? $"Восстановлено файлов: {todo.Count}" : "Все файлы целы");
                }

                ShowNotes(freshInstall, todo.Count > 0);

                // A launch deferred by Play resumes here; Play(false) will not refresh again
                // because _manifestAt was just updated, well inside five minutes.
                if (_playAfterUpdate)
                {
                    _playAfterUpdate = false;
                    _form.OnUi(() => Play(false));
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation from OnClosing leaves _pauseRequested false, so nothing is posted
                // while the window closes. On a user pause the progress figures of the last
                // download report are copied into the paused status so the page keeps showing how
                // much was fetched.
                if (_pauseRequested)
                {
                    var was = _status;
                    SetStatus("paused", "Загрузка на паузе", "Скачанное сохранено — нажмите «Продолжить», чтобы докачать.");
                    if ((string)was["phase"] == "download")
                    {
                        foreach (var k in new[] { "done", "total", "filesDone", "filesTotal" })
                        {
                            _status[k] = was[k];
                        }
                        PostStatus();
                    }
                }
            }
            catch (PatchException pe)
            {
                // Transient failures are not logged as errors and schedule a retry after
                // AutoRetry; others wait for the user. The phase passed on is the one the pass was
                // in, which Fail uses to decide on an offline launch.
                if (!pe.Transient)
                {
                    Log.Error("Обновление", pe.InnerException ?? pe);
                }
                _retryAt = pe.Transient ? DateTime.UtcNow + AutoRetry : DateTime.MaxValue;
                Fail(pe.Message, (string)_status["phase"]);
            }
            catch (Exception ex)
            {
                Log.Error("Обновление", ex);
                Fail("Непредвиденная ошибка: " + ex.Message);
            }
            finally
            {
                // On every other path _playAfterUpdate is already false by here; this line drops
                // it after a pause or close.
                _playAfterUpdate = _playAfterUpdate && !ct.IsCancellationRequested;
            }
        }

        /// <summary>
        /// Shows at most one screen per client version, remembered in NotesSeen: the welcome screen
        /// after a fresh install, or the notes after an update that has some. An update without
        /// notes still marks its version as seen; a pass that downloaded nothing marks nothing, so
        /// notes can still appear after a later pass that does download.
        /// </summary>
        private void ShowNotes(bool freshInstall, bool updated)
        {
            if (_settings.NotesSeen == _manifest.Version)
            {
                return;
            }
            if (freshInstall)
            {
                _form.Post("welcome", null);
            }
            else if (updated && _manifest.Notes.Count > 0)
            {
                _form.Post("notes", new Dictionary<string, object> { ["version"] = _manifest.Version, ["lines"] = _manifest.Notes });
            }
            else if (!updated)
            {
                return;
            }
            _settings.NotesSeen = _manifest.Version;
            _settings.Save();
        }

        private void Fail(string message, string failedPhase = null)
        {
            // Offline launch needs a pending play request, a failure while connecting and an
            // installed client; canPlay is then true, so Play's own check passes, and force skips
            // the refresh and DirectX check.
            var offline = _playAfterUpdate && failedPhase == "connect" && _game.IsInstalled;
            _playAfterUpdate = false;
            var playable = _game.IsInstalled;
            // The play button stays available when a client is already installed, so the user can
            // still play the current version.
            SetStatus("error", playable ? "Не удалось обновить игру" : "Не удалось загрузить игру", message, playable);
            if (offline)
            {
                // Без интернета запускаем существующий клиент.
                Toast("info", "Не удалось проверить обновления — запускаем текущую версию клиента.");
                _form.OnUi(() => Play(true));
            }
        }

        /// <summary>
        /// Turns an engine report into a full status with speed and ETA. Speed is sampled at most
        /// every half second and smoothed 0.75 old to 0.25 new: 4 MB/s smoothed plus a sample of 1
        /// MB in 0.5 s (2 MB/s) gives 3.5 MB/s. The first download report only sets the baseline,
        /// so bytes already present are not counted as speed.
        /// </summary>
        private void ReportProgress(PatchProgress p, string downloadLabel = null)
        {
            var now = DateTime.UtcNow;
            double eta = -1;
            if (p.Phase == "download")
            {
                if (_speedBytes < 0)
                {
                    _speedBytes = p.Done;
                    _speedAt = now;
                }
                var dt = (now - _speedAt).TotalSeconds;
                if (dt >= 0.5)
                {
                    var inst = Math.Max(0, (p.Done - _speedBytes) / dt);
                    _speed = _speed <= 0 ? inst : _speed * 0.75 + inst * 0.25; // сглаживание
                    _speedBytes = p.Done;
                    _speedAt = now;
                }
                // ETA is given only above 1 KB/s and is otherwise -1; for example 100 MB left at 2
                // MB/s gives 50 seconds.
                if (_speed > 1024)
                {
                    eta = (p.Total - p.Done) / _speed;
                }
            }

            // Non-download phases keep the title from the last SetStatus. canPlay is always false
            // while progress is reported.
            var title = p.Phase == "download" ? downloadLabel + "…" : (string)_status["title"];
            _status = new Dictionary<string, object>
            {
                ["phase"] = p.Phase,
                ["title"] = title,
                ["detail"] = p.Current,
                ["done"] = p.Done,
                ["total"] = p.Total,
                ["filesDone"] = p.FilesDone,
                ["filesTotal"] = p.FilesTotal,
                ["speed"] = p.Phase == "download" ? _speed : 0,
                ["eta"] = eta,
                ["canPlay"] = false,
            };
            _form.Post("status", _status);
        }

        /// <summary>
        /// Replaces the status as a whole, dropping any progress fields, and logs every change.
        /// canPlay is forced true for ready and otherwise comes from the caller, which only Fail
        /// sets; version prefers the fetched manifest, then the recorded engine version.
        /// </summary>
        private void SetStatus(string phase, string title, string detail = null, bool canPlay = false)
        {
            _status = new Dictionary<string, object>
            {
                ["phase"] = phase,
                ["title"] = title,
                ["detail"] = detail,
                ["canPlay"] = phase == "ready" || canPlay,
                ["version"] = _manifest?.Version ?? _engine?.State.Version,
            };
            Log.Info("[" + phase + "] " + title + (detail != null ? " — " + detail : ""));
            PostStatus();
        }

        private void PostStatus() => _form.Post("status", _status);

        // ------------------------------------------------------------------ запуск игры

        private void Play(bool force)
        {
            // Refusals come first, then installation and multi-client checks, then the
            // stale-manifest refresh, which returns and lets RunUpdateAsync call Play again. For
            // example a click eight minutes after the last fetch sets _playAfterUpdate and starts
            // an update instead of launching.
            if (_installMode || _closing)
            {
                return;
            }
            var phase = (string)_status["phase"];
            // canPlay comes from the current status, so play is refused during check, download,
            // pause and other phases unless ready or an error Fail marked playable.
            if (!Equals(_status["canPlay"], true))
            {
                return;
            }
            // _playClickedAt is set only on a successful start, so the guard blocks a second
            // launch within three seconds of one, not repeated refused clicks.
            if (DateTime.UtcNow - _playClickedAt < TimeSpan.FromSeconds(3))
            {
                return; // защита от двойного клика
            }
            if (!_game.IsInstalled)
            {
                Toast("error", "Файлы игры не найдены. Нажмите «Проверить файлы».");
                return;
            }
            if (!_settings.MultiClient && _game.RunningCount() > 0)
            {
                Toast("info", "Игра уже запущена. Несколько окон можно разрешить в настройках.");
                return;
            }
            // Only the ready phase triggers the refresh; launching from a playable error state
            // goes straight on.
            if (phase == "ready" && !force && DateTime.UtcNow - _manifestAt > TimeSpan.FromMinutes(5))
            {
                // Манифест устарел — перед стартом проверим, нет ли нового патча.
                _playAfterUpdate = true;
                StartUpdate(false);
                return;
            }
            // Missing DirectX asks the page to show its prompt; force bypasses the check.
            if (!force && !SystemCheck.HasD3DX9(_gameDir))
            {
                _form.Post("needDirectX", null);
                return;
            }
            try
            {
                _game.Start();
                _launchedAt = _playClickedAt = DateTime.UtcNow;
            }
            catch (Win32Exception w) when (w.NativeErrorCode == 1223)
            {
                return; // запуск от администратора отменили
            }
            catch (Exception ex)
            {
                Log.Error("Запуск игры", ex);
                Toast("error", "Игра не запустилась: " + ex.Message + ". Возможно, антивирус заблокировал Neuz.exe — проверьте его карантин.");
                return;
            }

            // AfterLaunch values other than close and minimize leave the window as it is.
            switch (_settings.AfterLaunch)
            {
                case "close": _form.Close(); break;
                case "minimize": _form.WindowState = FormWindowState.Minimized; break;
            }
            // Posts the new running count at once instead of waiting up to five seconds for the
            // timer.
            Tick();
        }

        private void OnGameExited(int code, double seconds)
        {
            // An exit within 10 s, or a non-zero exit within 30 s, counts as a failed start: code
            // 1 after 20 s counts, code 0 after 20 s does not. The toast mentions a crash report
            // if any dump appeared since the launch and carries the verify action.
            Tick();
            if (seconds < 10 || (code != 0 && seconds < 30))
            {
                var crashed = _game.DumpsSince(_launchedAt).Any();
                // One specific exit code or a failed DirectX check picks the system-library hint;
                // any other failure gets the verify-and-antivirus hint.
                var reason = code == unchecked((int)0xC0000135) || !SystemCheck.HasD3DX9(_gameDir)
                    ? "Не хватает системной библиотеки — скорее всего, DirectX 9: откройте «Настройки → Помощь»."
                    : "Попробуйте «Проверить файлы» и добавить папку игры в исключения антивируса.";
                // The uint cast prints the code as eight hex digits, so negative codes show in
                // unsigned form.
                var what = code != 0 ? $"с ошибкой (код 0x{(uint)code:X8})" : "сразу после запуска";
                Log.Warn($"Игра закрылась {what} через {seconds:0.0} с");
                Toast("error", "Игра закрылась " + what + "." + (crashed ? " Сохранён отчёт о сбое." : "") + " " + reason, "verify");
            }
            // The window comes back only when the user chose minimize after launch, asked for
            // restore, and no game window is left.
            if (_settings.RestoreAfterExit && _settings.AfterLaunch == "minimize" && _game.RunningCount() == 0)
            {
                _form.RestoreAndFocus();
            }
        }

        // ------------------------------------------------------------------ фоновый цикл

        private void Tick()
        {
            // Runs on each timer tick and also directly after Play and a game exit. Install mode
            // has no game state to watch.
            if (_installMode)
            {
                return;
            }
            // Авторетрай
            if ((string)_status["phase"] == "error" && DateTime.UtcNow >= _retryAt && _updateTask.IsCompleted)
            {
                _retryAt = DateTime.MaxValue;
                Log.Info("Повторяем попытку обновления");
                StartUpdate(false);
            }

            var running = _game.RunningCount();
            if (running != _lastRunning)
            {
                _lastRunning = running;
                _form.Post("game", new Dictionary<string, object> { ["running"] = running });
            }

            // Site data is refreshed roughly once a minute, within the timer's five-second step.
            if (DateTime.UtcNow - _siteAt > SiteRefresh)
            {
                _ = RefreshSiteAsync();
            }

            // Background rechecks happen only while ready with no game running, so this path never
            // starts an update under a running client. _manifestAt is advanced before the fetch,
            // so a failed fetch still waits a full interval.
            if ((string)_status["phase"] == "ready" && running == 0 && DateTime.UtcNow - _manifestAt > ManifestRecheck)
            {
                _manifestAt = DateTime.UtcNow;
                _ = CheckForNewVersionAsync();
            }
        }

        /// <summary>
        /// Compares the new manifest with the one in use by serial and version, and starts a normal
        /// update only if the launcher is still ready and idle when the fetch returns. The fetched
        /// manifest is not stored; RunUpdateAsync fetches again. Errors are only logged.
        /// </summary>
        private async Task CheckForNewVersionAsync()
        {
            try
            {
                var m = await _engine.FetchManifestAsync(CancellationToken.None);
                if (m.Serial != _manifest?.Serial || m.Version != _manifest?.Version)
                {
                    if ((string)_status["phase"] == "ready" && _game.RunningCount() == 0)
                    {
                        Toast("info", "Вышло обновление " + m.Version + " — устанавливаем.");
                        StartUpdate(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Фоновая проверка обновлений: " + ex.Message);
            }
        }

        private async Task RefreshSiteAsync()
        {
            // Set before the fetch, so Tick does not repeat a slow or failing fetch within
            // SiteRefresh. Install mode neither reads nor writes the on-disk cache.
            _siteAt = DateTime.UtcNow;
            try
            {
                _site = await SiteApi.FetchAsync(CancellationToken.None);
                if (!_installMode)
                {
                    SiteApi.SaveCache(StateDir, _site);
                }
                _form.Post("site", _site);
            }
            catch (Exception ex)
            {
                Log.Warn("Данные сайта: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------ настройки и обслуживание

        private void SaveSettings(Dictionary<string, object> data)
        {
            // The new speed limit reaches a running download at once, and the saved settings are
            // sent back so the page shows what was kept.
            _settings.Apply(data);
            _settings.Save();
            if (_engine != null)
            {
                _engine.Throttle.BytesPerSecond = _settings.SpeedLimitMb * 1024L * 1024L;
            }
            _form.Post("settings", _settings.ToJson());
        }

        private void SaveGame(Dictionary<string, object> d)
        {
            // Missing fields fall back to 1280×720 with weather on and zeros elsewhere. Sizes
            // outside 640×480 to 16384×16384 throw before anything is written, and Handle turns
            // that into an error toast.
            var g = new GameSettings
            {
                Width = (int)Json.Long(d, "width", 1280),
                Height = (int)Json.Long(d, "height", 720),
                Fullscreen = Json.Bool(d, "fullscreen"),
                Texture = (int)Json.Long(d, "texture"),
                Detail = (int)Json.Long(d, "detail"),
                Distant = (int)Json.Long(d, "distant"),
                Shadow = (int)Json.Long(d, "shadow"),
                Weather = Json.Bool(d, "weather", true),
            };
            if (g.Width < 640 || g.Height < 480 || g.Width > 16384 || g.Height > 16384)
            {
                throw new ArgumentException("Недопустимое разрешение");
            }
            NeuzIni.Write(_gameDir, g);
            Toast("success", _game.RunningCount() > 0 ? "Настройки сохранены. Они применятся при следующем запуске игры." : "Настройки игры сохранены");
        }

        private void OpenLink(string key, string url)
        {
            // A known link key replaces the supplied url. Only urls under the site, the site root
            // itself or one of the known link values are opened; anything else is ignored
            // silently.
            if (key != null && AppInfo.Links.TryGetValue(key, out var fixedUrl))
            {
                url = fixedUrl;
            }
            if (url != null && (url.StartsWith(AppInfo.Site + "/") || url == AppInfo.Site || AppInfo.Links.ContainsValue(url)))
            {
                MainForm.OpenExternal(url);
            }
        }

        private void OpenPath(string what)
        {
            string path;
            // The log case selects the file in Explorer when it exists, otherwise opens its
            // folder, or the game folder's parent if no log path is known. Other folders are
            // created if missing before opening; unknown values do nothing.
            switch (what)
            {
                case "game":
                    path = _gameDir;
                    break;
                case "screens":
                    path = Path.Combine(_gameDir, "Capture");
                    break;
                case "log":
                    path = Log.FilePath;
                    if (path != null && File.Exists(path))
                    {
                        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
                        return;
                    }
                    path = Path.GetDirectoryName(path ?? _gameDir);
                    break;
                default:
                    return;
            }
            if (path == null)
            {
                return;
            }
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        private void Uninstall()
        {
            // Refused during an update. The single-instance lock is released before the child
            // started with --uninstall --reopen, then this window closes.
            if (!_updateTask.IsCompleted)
            {
                Toast("info", "Дождитесь окончания загрузки или поставьте её на паузу.");
                return;
            }
            Program.ReleaseSingleInstance();
            Process.Start(new ProcessStartInfo(AppInfo.ExePath, "--uninstall --reopen")
            {
                UseShellExecute = false,
                WorkingDirectory = _gameDir,
            });
            _form.Close();
        }

        private void RunAsAdmin()
        {
            // Starts an elevated copy with --elevated and closes this one; a declined elevation
            // prompt surfaces as Win32Exception and the launcher keeps running.
            try
            {
                Process.Start(new ProcessStartInfo(AppInfo.ExePath, "--elevated")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = AppInfo.ExeDir,
                });
                _form.Close();
            }
            catch (Win32Exception)
            {
                // отказались от подтверждения UAC — остаёмся
            }
        }

        // ------------------------------------------------------------------ мини-установщик

        private async Task LoadInstallInfoAsync()
        {
            // Shows the default folder first, then fetches the manifest with a separate engine
            // rooted in a local probe folder just to learn client size and version; a failure
            // posts a null size with the error text.
            PostFolderInfo(@"C:\Games\Homesickness");
            try
            {
                var probe = new PatchEngine(Path.Combine(AppInfo.LocalDataDir, "probe"));
                var m = await probe.FetchManifestAsync(CancellationToken.None);
                _form.Post("installInfo", new Dictionary<string, object> { ["size"] = m.TotalSize, ["version"] = m.Version });
            }
            catch (Exception ex)
            {
                Log.Warn("Размер клиента не получен: " + ex.Message);
                _form.Post("installInfo", new Dictionary<string, object> { ["size"] = null, ["error"] = ex.Message });
            }
        }

        private void PickFolder(string current)
        {
            // The picker opens at the nearest existing ancestor of the current path; a non-empty
            // unrelated folder gets a Homesickness subfolder appended, and cancelling does
            // nothing.
            var dir = FolderPicker.Pick(_form.Handle, ExistingParent(current), "Куда установить Homesickness");
            if (dir != null)
            {
                PostFolderInfo(IsForeignFolder(dir) ? Path.Combine(dir, "Homesickness") : dir);
            }
        }

        /// <summary>Выбрана папка, в которой уже лежат чужие файлы — ставим в её «подпапку с именем игры».</summary>
        private static bool IsForeignFolder(string dir)
        {
            // True only for an existing, non-empty folder with no Neuz.exe, no launcher folder and
            // a name other than Homesickness in any case. For example D:\Games holding other files
            // gives true, while an empty folder or an existing install gives false.
            return Directory.Exists(dir)
                && !File.Exists(Path.Combine(dir, "Neuz.exe"))
                && !Directory.Exists(Path.Combine(dir, "launcher"))
                && !string.Equals(Path.GetFileName(dir.TrimEnd('\\')), "Homesickness", StringComparison.OrdinalIgnoreCase)
                && Directory.EnumerateFileSystemEntries(dir).Any();
        }

        private static string ExistingParent(string path)
        {
            try
            {
                // Walks up until a folder exists; the result is null or empty when none does, and
                // null when the path is malformed.
                while (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
                {
                    path = Path.GetDirectoryName(path);
                }
                return path;
            }
            catch
            {
                return null;
            }
        }

        private void PostFolderInfo(string dir)
        {
            // The raw path is set first, so the page still receives it alongside invalid when
            // GetFullPath or a check throws. nonAscii flags any character above code 127.
            var d = new Dictionary<string, object> { ["path"] = dir };
            try
            {
                var full = Path.GetFullPath(dir);
                d["path"] = full;
                d["free"] = SystemCheck.FreeSpace(full);
                d["hasClient"] = File.Exists(Path.Combine(full, "Neuz.exe"));
                d["protected"] = SystemCheck.IsProtectedFolder(full);
                d["nonAscii"] = full.Any(c => c > 127);
            }
            catch (Exception ex)
            {
                d["invalid"] = ex.Message;
            }
            _form.Post("folder", d);
        }

        private void Install(Dictionary<string, object> data)
        {
            var dir = Json.Str(data, "dir");
            try
            {
                // Trims spaces and quotes, then requires a rooted path and rejects the \\?\ and
                // \\.\ forms. A drive root or a foreign folder gets a Homesickness subfolder, so
                // C:\ becomes C:\Homesickness. Any failure in this block ends in the same "enter a
                // valid path" toast.
                dir = (dir ?? "").Trim().Trim('"');
                if (!Path.IsPathRooted(dir) || dir.StartsWith(@"\\?\") || dir.StartsWith(@"\\.\"))
                {
                    throw new ArgumentException();
                }
                dir = Path.GetFullPath(dir);
                // Диск или чужая папка — ставим в её «подпапку с именем игры»
                if (Path.GetPathRoot(dir).TrimEnd('\\') == dir.TrimEnd('\\') || IsForeignFolder(dir))
                {
                    dir = Path.Combine(dir, "Homesickness");
                }
            }
            catch
            {
                Toast("error", "Укажите правильный путь к папке.");
                return;
            }
            // Write access is checked on the final folder, after any subfolder was added.
            if (!SystemCheck.CanWrite(dir))
            {
                Toast("error", "Нет прав на запись в эту папку. Выберите другую, например C:\\Games\\Homesickness");
                return;
            }

            var stateDir = Path.Combine(dir, "launcher");
            Directory.CreateDirectory(stateDir);
            // Overridden patch addresses are written into the new state folder so the installed
            // launcher uses the same ones.
            if (AppInfo.PatchUrlsOverridden)
            {
                File.WriteAllText(Path.Combine(stateDir, "config.json"),
                    Json.Stringify(new Dictionary<string, object> { ["patchUrls"] = AppInfo.PatchUrls }));
            }

            var exe = Path.Combine(dir, "Homesickness.exe");
            // The running executable is copied unless it already is the target, compared
            // case-insensitively on full paths.
            if (!string.Equals(Path.GetFullPath(exe), AppInfo.ExePath, StringComparison.OrdinalIgnoreCase))
            {
                File.WriteAllBytes(exe, File.ReadAllBytes(AppInfo.ExePath));
            }
            Shortcuts.Create(exe, Json.Bool(data, "desktop", true), Json.Bool(data, "startMenu", true));
            Log.Info("Установка в " + dir);

            // As in Uninstall, the single-instance lock is released before the installed copy
            // starts with --installed, then this window closes.
            Program.ReleaseSingleInstance();
            Process.Start(new ProcessStartInfo(exe, "--installed") { UseShellExecute = false, WorkingDirectory = dir });
            _form.Close();
        }

        private void Toast(string kind, string text, string action = null)
        {
            // action goes to the page as is; OnGameExited passes verify, other callers none.
            _form.Post("toast", new Dictionary<string, object> { ["kind"] = kind, ["text"] = text, ["action"] = action });
        }

        // ------------------------------------------------------------------ закрытие

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // The timer stops on every close attempt. With no update running the form closes
            // normally; during an update the first close is cancelled, the window hides, the
            // update is cancelled, and a continuation calls Close again once the task ends, which
            // _closing lets through. _pauseRequested stays false, so the cancelled pass posts no
            // paused status.
            _timer.Stop();
            if (_updateTask.IsCompleted || _closing)
            {
                return;
            }
            // Во время загрузки прячем окно, отменяем её и закрываемся после её остановки
            _closing = true;
            e.Cancel = true;
            _form.Hide();
            _updateCts?.Cancel();
            _updateTask.ContinueWith(_ => _form.OnUi(() => _form.Close()), TaskScheduler.Default);
        }
    }
}
