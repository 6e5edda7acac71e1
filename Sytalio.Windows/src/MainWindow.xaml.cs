/*
 * Drives the main window of a desktop VPN client. It loads encrypted settings, keeps the workspace
 * hidden until a browser-based device login is verified, lets the user edit per-profile routing
 * rules, and connects through the VPN engine. VerifyAndSync confirms the stored session with the
 * server and merges the account's keys into the profiles. It runs at startup, every 30 seconds, on
 * key refresh, before the preset store opens and before each connection. The flags busy,
 * sessionCheck, loading and authenticated, plus the two cancellation sources, are shared state
 * that SetControls reads, so each operation sets them before awaiting and clears them in finally.
 * Most actions call SaveProfile first, which writes the editor fields back into the selected
 * profile.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Sytalio.Core;

namespace Sytalio.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Empty payload posted to the logout endpoint alongside the session token being revoked.
    /// </summary>
    private record class SessionCancelRequest();

    /// <summary>
    /// Encrypted settings storage; its DirectoryPath also hosts the engine's files and the session
    /// file deleted at startup.
    /// </summary>
    private readonly SecureStore store;
    /// <summary>
    /// Loaded once in the constructor; profiles, login session and installed presets are changed in
    /// place and persisted through store.Save.
    /// </summary>
    private readonly ClientSettings settings;
    private readonly VpnEngine engine;
    private readonly System.Windows.Forms.NotifyIcon tray;
    /// <summary>
    /// One-second tick while connected: shows elapsed time and notices when the engine has stopped
    /// on its own.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DesktopApi desktopApi = new();
    /// <summary>
    /// Periodic session re-check, started only after a successful VerifyAndSync and stopped by
    /// LockInterface.
    /// </summary>
    private readonly DispatcherTimer sessionTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Profile shown in the editor; SaveProfile writes editor values into it, so switching it
    /// without saving first would drop edits.
    /// </summary>
    private Profile? selected;
    /// <summary>
    /// Profiles of the signed-in owner from KeySync.Visible; Import and Duplicate add to both this
    /// list and settings.Profiles so the two agree until BindProfiles rebuilds it.
    /// </summary>
    private List<Profile> visibleProfiles = [];
    /// <summary>
    /// Set while code fills lists or editor fields, so ProfileSelected and TrayChanged ignore the
    /// resulting events and SaveProfile does not store half-loaded values.
    /// </summary>
    private bool loading;
    /// <summary>
    /// True while a connect, disconnect, location change or probe runs; most handlers return early
    /// when it is set.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set when leaving for good; WindowClosing then lets the close through and VerifyAndSync stops
    /// applying results.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// Prevents ExitAsync from running twice on repeated close requests.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Non-null only while a browser login is pending; it hides the login button, and its token
    /// also bounds VerifyAndSync calls made during that login.
    /// </summary>
    private CancellationTokenSource? loginCancel;
    /// <summary>
    /// Non-null only while ConnectClick runs; a second Connect click or DisconnectAsync cancels it
    /// instead of starting new work.
    /// </summary>
    private CancellationTokenSource? connectCancel;
    /// <summary>
    /// UTC start of the current connection, read by TimerTick.
    /// </summary>
    private DateTime connectedAt;
    /// <summary>
    /// True only after the server accepted the session; the workspace and every VPN action depend
    /// on it.
    /// </summary>
    private bool authenticated;
    /// <summary>
    /// True while VerifyAndSync runs; blocks overlapping checks and disables controls in the
    /// meantime.
    /// </summary>
    private bool sessionCheck;
    /// <summary>
    /// Verification page reported by the login flow, opened by OpenLoginBrowserClick.
    /// </summary>
    private Uri? loginUri;
    /// <summary>
    /// Cancelled in ExitAsync to abort network calls and connections tied to the window's lifetime.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Kept in a field so the --ui-smoke run can swap in a capturing writer and then restore the
    /// real one.
    /// </summary>
    private Action<string> writeClipboard = text => Clipboard.SetText(text);

    public MainWindow()
    {
        InitializeComponent();
        BrandLogo.Source = BrandAssets.Logo;
        AuthLogo.Source = BrandAssets.Logo;
        Icon = BrandAssets.Mark;
        SitesIcon.Source = BrandAssets.Globe;
        AppsIcon.Source = BrandAssets.Devices;
        // With --ui-smoke the store points at a separate folder under the application directory,
        // so that run does not touch the user's real profiles; otherwise null is passed.
        store = new(Environment.GetCommandLineArgs().Contains("--ui-smoke")
            ? Path.Combine(AppContext.BaseDirectory, "smoke", "user")
            : null);
        // Only decryption, Windows API, JSON and data-format errors are caught; throwing from the
        // constructor then keeps the window from opening.
        try { settings = store.Load(); }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or System.ComponentModel.Win32Exception or System.Text.Json.JsonException or InvalidDataException)
        {
            MessageBox.Show(this, "Не удалось расшифровать профили. Файл оставлен без изменений. Войдите в прежнюю учётную запись Windows или восстановите ключи из бота.", "Профили недоступны");
            throw new InvalidOperationException("Не удалось открыть хранилище профилей.");
        }
        // In --ui-smoke mode the loaded data is replaced by a single demo profile with a local
        // server link, a few rules and the built-in everyday preset, and no login.
        if (Environment.GetCommandLineArgs().Contains("--ui-smoke")) { settings.Profiles.Clear(); settings.Login = null; settings.InstalledPresets.Clear(); settings.Profiles.Add(new() { Name = "Каждый день", Link = "vless://11111111-1111-4111-8111-111111111111@127.0.0.1:6243?type=tcp&security=none#Demo", Mode = RoutingMode.SelectedSites, Domains = ["youtube.com", "googlevideo.com"], Applications = ["Discord.exe"], Presets = [Preset.BuiltIns().Single(x => x.Slug == "everyday")] }); }
        engine = new(store.DirectoryPath);
        // A session file left in the store directory is removed at every start.
        var sessionPath = Path.Combine(store.DirectoryPath, "session.json");
        if (File.Exists(sessionPath)) File.Delete(sessionPath);
        tray = new() { Text = "Sytalio — отключён", Icon = BrandAssets.TrayIcon(), Visible = true };
        // Tray events arrive on the WinForms side, so they are marshalled to the WPF dispatcher;
        // the async items unwrap the inner task so that its completion is actually awaited.
        tray.DoubleClick += (_, _) => Dispatcher.Invoke(ShowWindow);
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Открыть Sytalio", null, (_, _) => Dispatcher.Invoke(ShowWindow));
        menu.Items.Add("Отключить VPN", null, async (_, _) => await Dispatcher.InvokeAsync(DisconnectAsync).Task.Unwrap());
        menu.Items.Add("Выход", null, async (_, _) => await Dispatcher.InvokeAsync(ExitAsync).Task.Unwrap());
        tray.ContextMenuStrip = menu;
        // loading keeps TrayChanged from saving the value straight back while the checkbox is
        // filled from settings.
        loading = true;
        TrayOption.IsChecked = settings.MinimizeToTray;
        loading = false;
        ProfilesList.ItemsSource = visibleProfiles;
        // Connect stays off until a session is verified; SetControls recomputes it later.
        ConnectButton.IsEnabled = false;
        timer.Tick += TimerTick;
        Closed += (_, _) => { loginCancel?.Cancel(); connectCancel?.Cancel(); sessionTimer.Stop(); timer.Stop(); tray.Dispose(); engine.Dispose(); };
        // The periodic check is skipped while signed out, while another operation holds busy, or
        // while a check is already running.
        sessionTimer.Tick += async (_, _) => { if (authenticated && !busy && !sessionCheck) await VerifyAndSync(); };
        UpdateAccount();
        RefreshPresetLibrary();
        // Once the window is shown, a stored session is verified at once; in --ui-smoke mode a
        // scripted run drives the UI instead.
        Loaded += async (_, _) =>
        {
            // The scripted run throws on any broken UI rule and writes PNG snapshots. It covers
            // the locked start, copying the code, keeping the selection over repeated key syncs,
            // cancelling a connect, save, duplicate with independent rule lists, the font glyph
            // check, both dialogs and logout.
            if (Environment.GetCommandLineArgs().Contains("--ui-smoke"))
            {
                Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "smoke"));
                if (Workspace.Visibility != Visibility.Collapsed || ConnectButton.IsEnabled) throw new InvalidOperationException("Unauthenticated UI must be locked.");
                LoginCode.Text = "ABCDE-23456"; CodePanel.Visibility = Visibility.Visible;
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                SavePreview(this, "login.png");
                // The clipboard writer is swapped for one that records the text, so the copy can
                // be checked, and then restored.
                string? copied = null; var saved = writeClipboard; writeClipboard = text => copied = text;
                CopyCodeClick(this, new()); writeClipboard = saved;
                if (copied != LoginCode.Text) throw new InvalidOperationException("Copy login code failed.");
                settings.Login = new() { Token = new string('a', 43), Owner = "123", Account = "Тестовый аккаунт", KeyAccess = true, ExpiresAt = DateTimeOffset.UtcNow.AddDays(30) };
                KeySync.Apply(settings, "123", [new() { Id = 1, Name = "Мой VPN", Link = settings.Profiles[0].Link, Active = true, Status = "Готов к подключению" }]);
                authenticated = true;
                UpdateAccount();
                BindProfiles();
                if (!LocationButton.IsEnabled) throw new InvalidOperationException("Authenticated location selector must be available.");
                var kept = selected;
                BindProfiles();
                if (kept is null || selected != kept || !ConnectButton.IsEnabled || !Editor.IsEnabled) throw new InvalidOperationException("Key refresh lost the selected profile or disabled connection.");
                // Thirty syncs with the same key must keep the same Profile selected and the
                // editor enabled after sessionCheck toggles; BindProfiles' id-based reselection is
                // what provides this.
                for (var i = 0; i < 30; i++)
                {
                    KeySync.Apply(settings, "123", [new() { Id = 1, Name = "Мой VPN", Link = kept.Link, Active = true, Status = "Готов к подключению" }]);
                    sessionCheck = true; SetControls(); BindProfiles(); sessionCheck = false; SetControls();
                    if (selected != kept || ProfilesList.SelectedItem != kept || !ConnectButton.IsEnabled || !Editor.IsEnabled) throw new InvalidOperationException("Repeated key synchronization disabled connection.");
                }
                // A pending connection source is installed so ConnectClick takes its cancel
                // branch; Connect must stay enabled while connectCancel is set, even with busy
                // true.
                using (var cancel = connectCancel = new()) { busy = true; SetControls(); if (!ConnectButton.IsEnabled) throw new InvalidOperationException("Connection must remain cancellable."); ConnectClick(this, new()); if (!cancel.IsCancellationRequested) throw new InvalidOperationException("Cancel connection click failed."); connectCancel = null; busy = false; SetControls(); }
                ProfileName.Text = "Каждый день";
                if (!SaveProfile()) throw new InvalidOperationException("UI profile save failed.");
                var original = selected; DuplicateClick(this, new());
                if (selected == original || settings.Profiles.Count != 2) throw new InvalidOperationException("UI profile copy failed.");
                DomainInput.Text = "https://example.org/path"; AddDomainClick(this, new());
                AppInput.Text = "Example.exe"; AddAppClick(this, new());
                // Rules added after duplication must appear only on the copy, which shows
                // Duplicate did not share the lists with the original.
                if (original.Domains.Contains("example.org") || !selected.Applications.Contains("Example.exe")) throw new InvalidOperationException("UI copied rules are not independent.");
                ProfilesList.SelectedItem = original;
                Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "smoke"));
                // Checks that the bundled font resolves and maps a Cyrillic character, as the
                // error text states.
                if (!new System.Windows.Media.Typeface(BrandAssets.Font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal).TryGetGlyphTypeface(out var glyph) || !glyph.CharacterToGlyphMap.ContainsKey('\u041D')) throw new InvalidOperationException("Bundled Lato Cyrillic font failed to load.");
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                SavePreview(this, "window.png");
                var import = new ImportWindow { Owner = this }; import.Show(); await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle); SavePreview(import, "import.png"); import.Close();
                var presetStore = new PresetStoreWindow(desktopApi, settings, store, true) { Owner = this }; presetStore.Show(); await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle); SavePreview(presetStore, "store.png"); presetStore.Close();
                await LockInterface("Вы вышли из аккаунта.", true);
                if (Workspace.Visibility != Visibility.Collapsed || ProfilesList.Items.Count != 0 || ConnectButton.IsEnabled) throw new InvalidOperationException("Logout must hide all keys and disable VPN.");
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                // exiting is set so WindowClosing lets this Close through instead of hiding the
                // window or running ExitAsync.
                SavePreview(this, "logout.png"); exiting = true; Close();
            }
            else if (settings.Login is not null) await VerifyAndSync();
        };
    }

    /// <summary>
    /// Switches the layout between the workspace and the login screen, adjusts the minimum and
    /// default window size for each, and then recomputes every button through SetControls.
    /// </summary>
    private void UpdateAccount()
    {
        AccountLabel.Text = settings.Login?.Account ?? "";
        LoginButton.Content = "Выйти";
        Workspace.Visibility = authenticated ? Visibility.Visible : Visibility.Collapsed;
        Workspace.IsEnabled = authenticated;
        AuthScreen.Visibility = authenticated ? Visibility.Collapsed : Visibility.Visible;
        // While a browser login is pending the login button is hidden and the cancel button takes
        // its place.
        AuthLoginButton.Visibility = loginCancel is null ? Visibility.Visible : Visibility.Collapsed;
        // With a stored but unverified session the button re-runs the check instead of starting a
        // new login.
        AuthLoginButton.Content = settings.Login is null ? "Войти через браузер" : "Повторить проверку";
        if (!authenticated)
        {
            MinWidth = 700; MinHeight = 620;
            // The size is forced only when the window is neither maximized nor minimized; the
            // signed-in layout only enlarges a window narrower than 960.
            if (WindowState == WindowState.Normal) { Width = 880; Height = 800; }
        }
        else
        {
            MinWidth = 960; MinHeight = 720;
            if (WindowState == WindowState.Normal && Width < 960) { Width = 1120; Height = 960; }
        }
        SetControls();
    }

    /// <summary>
    /// Rebuilds the profile list from settings after keys change and keeps the selection by id: the
    /// current profile's id, else the saved SelectedProfile, else the first visible profile.
    /// Example: if profile 7 is selected and a sync yields a new Profile object with id 7, that new
    /// object becomes selected and the editor stays usable.
    /// </summary>
    private void BindProfiles()
    {
        var wanted = selected?.Id ?? settings.SelectedProfile;
        loading = true;
        // Relies on settings.Login being set whenever authenticated is true; when signed out the
        // list is empty.
        visibleProfiles = authenticated ? KeySync.Visible(settings, settings.Login!.Owner) : [];
        ProfilesList.ItemsSource = visibleProfiles;
        selected = visibleProfiles.FirstOrDefault(x => x.Id == wanted) ?? visibleProfiles.FirstOrDefault();
        ProfilesList.SelectedItem = selected;
        // LoadSelectedProfile runs under loading, so filling the editor does not trigger
        // SaveProfile through change events.
        LoadSelectedProfile();
        loading = false;
        EmptyKeys.Visibility = visibleProfiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (visibleProfiles.Count == 0) { StatusTitle.Text = "Ключей пока нет"; StatusDetail.Text = "Получите VPN на сайте. Новый ключ появится здесь автоматически."; }
        SetControls();
    }

    /// <summary>
    /// Returns to the login screen: clears authenticated, stops both timers, closes owned dialogs,
    /// stops the VPN and empties the profile list and rules. With forget, the stored session and
    /// installed presets are also cleared and saved, so the next start asks for a fresh login.
    /// UpdateAccount runs first so the workspace hides before the awaited engine stop, and runs
    /// again at the end to show the message.
    /// </summary>
    private async Task LockInterface(string message, bool forget = false)
    {
        authenticated = false;
        sessionTimer.Stop();
        timer.Stop();
        UpdateAccount();
        // ToArray takes a snapshot because closing an owned window removes it from OwnedWindows
        // during the loop.
        foreach (var window in OwnedWindows.Cast<Window>().ToArray()) window.Close();
        await engine.StopAsync();
        tray.Text = "Sytalio — требуется вход";
        loading = true;
        ProfilesList.ItemsSource = Array.Empty<Profile>();
        selected = null;
        loading = false;
        RefreshRules();
        // A half-shown login code and its browser address are dropped.
        LoginCode.Clear(); CodePanel.Visibility = Visibility.Collapsed; loginUri = null;
        if (forget)
        {
            settings.Login = null;
            settings.InstalledPresets.Clear();
            store.Save(settings);
            RefreshPresetLibrary();
        }
        AuthNotice.Text = message;
        UpdateAccount();
    }

    /// <summary>
    /// Confirms the stored session with the server, fetches the account's keys, merges them through
    /// KeySync.Apply, saves and rebinds the list, returning true only on success. A rejected or
    /// expired session (UnauthorizedAccessException) locks the UI and forgets the login. Other
    /// failures lock it but keep the login for a retry. Cancellation through the caller's token
    /// just returns false.
    /// </summary>
    private async Task<bool> VerifyAndSync(CancellationToken cancellationToken = default)
    {
        // A call made while a check is running returns false at once, so callers cannot tell a
        // skipped check from a failed one.
        if (sessionCheck || settings.Login is null) return false;
        sessionCheck = true; SetControls();
        if (!authenticated) AuthNotice.Text = "Проверяем вход и загружаем ваши ключи…";
        try
        {
            // The wait is capped at 20 seconds and also ends with the caller's token and with
            // either the pending login or the window lifetime; a timeout does not match the first
            // catch filter, so it ends in the generic server-unreachable branch.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, loginCancel?.Token ?? lifetime.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(20));
            // A session already past its expiry is treated like a server rejection without sending
            // a request.
            if (settings.Login.ExpiresAt <= DateTimeOffset.UtcNow) throw new UnauthorizedAccessException();
            var verified = await desktopApi.VerifyLogin(settings.Login, deadline.Token);
            var remote = await desktopApi.Keys(verified, deadline.Token);
            // If the caller gave up during the requests, nothing is applied.
            cancellationToken.ThrowIfCancellationRequested();
            if (exiting) return false;
            // Pending editor edits are stored before the merge; if they cannot be saved, the sync
            // is aborted through the generic failure branch.
            if (!SaveProfile()) throw new InvalidOperationException();
            // The running profile's id and link are captured before the merge, so a changed or
            // removed key can be detected afterwards.
            var activeId = engine.Running ? selected?.Id : null;
            var activeLink = engine.Running ? selected?.Link : null;
            KeySync.Apply(settings, verified.Owner, remote);
            settings.Login = verified;
            store.Save(settings);
            authenticated = true;
            UpdateAccount();
            BindProfiles();
            // Example: connected on profile 3 with link A; after the sync profile 3 carries link B
            // or is unavailable, so the tunnel is stopped instead of staying on the old key.
            if (engine.Running && (selected is null || !selected.Available || selected.Id != activeId || selected.Link != activeLink))
                await DisconnectAsync();
            sessionTimer.Start();
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return false; }
        catch (UnauthorizedAccessException)
        {
            // When the window is exiting, the interface is not locked.
            if (!exiting) await LockInterface("Вход истёк или был отозван. Войдите ещё раз, чтобы загрузить ключи.", true);
            return false;
        }
        catch (Exception)
        {
            if (!exiting) await LockInterface("Не удалось связаться с сервером. Проверьте интернет и нажмите «Повторить проверку».");
            return false;
        }
        finally { sessionCheck = false; SetControls(); }
    }

    /// <summary>
    /// Lists built-in presets and then installed ones; grouping by slug and keeping the last entry
    /// lets an installed preset replace a built-in with the same slug, while the order still
    /// follows each slug's first appearance.
    /// </summary>
    private void RefreshPresetLibrary()
    {
        QuickPresets.ItemsSource = Preset.BuiltIns().Concat(settings.InstalledPresets).GroupBy(x => x.Slug).Select(g => g.Last()).ToList();
        QuickPresets.SelectedIndex = 0;
    }

    /// <summary>
    /// Handles the account buttons in three cases: signed in means log out, a stored but unverified
    /// session re-runs VerifyAndSync, and no session starts the browser device login.
    /// </summary>
    private async void LoginClick(object? sender, RoutedEventArgs e)
    {
        if (loginCancel is not null || sessionCheck || busy) return;
        if (authenticated && settings.Login is not null)
        {
            // The token is captured before LockInterface clears settings.Login, so the server can
            // still be told to end that session; the local logout happens first and stands even if
            // the server call fails, and an UnauthorizedAccessException from it is ignored.
            var saved = settings.Login.Token;
            SaveProfile();
            await LockInterface("Вы вышли. Для подключения к VPN войдите в аккаунт.", true);
            try { await desktopApi.Send("/api/desktop/logout", new SessionCancelRequest(), saved); } catch (UnauthorizedAccessException) { } catch
            {
                AuthNotice.Text = "Вы вышли на этом компьютере. Сервер недоступен; при необходимости отзовите устройство в личном кабинете на сайте.";
            }
            return;
        }
        if (settings.Login is not null) { await VerifyAndSync(); return; }
        // The cancellation source exists before the request, so CancelLoginClick, the window's
        // Closed handler and ExitAsync can abort the wait.
        loginCancel = new(); AuthLoginButton.IsEnabled = false; CancelLoginButton.Visibility = Visibility.Visible; AuthLoginButton.Visibility = Visibility.Collapsed; AuthNotice.Text = "Открываем браузер…";
        try
        {
            // The callback fills the code panel as soon as the server issues a code; the await
            // then lasts until the user confirms in the browser or the token is cancelled.
            settings.Login = await desktopApi.LoginAsync((code, uri) => { LoginCode.Text = code; loginUri = uri; CodePanel.Visibility = Visibility.Visible; AuthNotice.Text = "Скопируйте код, вставьте его в браузере и подтвердите вход. Мы ждём подтверждения…"; }, loginCancel.Token);
            // If the new session cannot be stored, it is dropped locally, revoked on the server
            // with the captured token, and the error is rethrown to the generic login message.
            try { store.Save(settings); }
            catch
            {
                var saved = settings.Login!.Token;
                settings.Login = null;
                await desktopApi.Send("/api/desktop/logout", new SessionCancelRequest(), saved);
                throw;
            }
            // The new login is then checked and keys are loaded like any stored session;
            // loginCancel still exists here, so its token also bounds that check.
            await VerifyAndSync();
        }
        catch (OperationCanceledException) { AuthNotice.Text = "Вход отменён или сервер не ответил вовремя. Нажмите «Войти», чтобы попробовать снова."; }
        catch (Exception) { AuthNotice.Text = "Не удалось войти. Проверьте интернет и нажмите «Войти» ещё раз."; }
        finally
        {
            // Whatever the outcome, the pending-login state is torn down and UpdateAccount
            // restores the login button.
            loginCancel.Dispose(); loginCancel = null; LoginCode.Clear(); CodePanel.Visibility = Visibility.Collapsed; loginUri = null;
            CancelLoginButton.Visibility = Visibility.Collapsed; AuthLoginButton.IsEnabled = true; UpdateAccount();
        }
    }

    /// <summary>
    /// Copies only a complete code: two groups of five characters from A–Z or 2–9 joined by a
    /// hyphen, such as ABCDE-23456. Clipboard.SetText can throw COMException, which is reported to
    /// the user instead of propagating.
    /// </summary>
    private void CopyCodeClick(object? sender, RoutedEventArgs e)
    {
        if (CodePanel.Visibility != Visibility.Visible || !Regex.IsMatch(LoginCode.Text, "^[A-Z2-9]{5}-[A-Z2-9]{5}$")) return;
        try { writeClipboard(LoginCode.Text); AuthNotice.Text = "Код скопирован. Вставьте его в браузере и подтвердите вход."; }
        catch (COMException) { AuthNotice.Text = "Не удалось скопировать код. Выделите его и нажмите Ctrl+C или повторите попытку."; }
    }

    /// <summary>
    /// Opens the verification page through the shell, so the default browser handles it.
    /// </summary>
    private void OpenLoginBrowserClick(object sender, RoutedEventArgs e) { if (loginUri is not null) Process.Start(new ProcessStartInfo(loginUri.AbsoluteUri) { UseShellExecute = true }); }
    private void CancelLoginClick(object sender, RoutedEventArgs e) => loginCancel?.Cancel();
    /// <summary>
    /// Opens the account page only when signed in.
    /// </summary>
    private void CabinetClick(object sender, RoutedEventArgs e) { if (authenticated) Process.Start(new ProcessStartInfo("https://vpn-cabinet.example/cabinet/pay") { UseShellExecute = true }); }
    private async void RefreshKeysClick(object sender, RoutedEventArgs e) { if (authenticated && !busy) await VerifyAndSync(); }

    /// <summary>
    /// Re-verifies the session right before opening the preset store, and returns if that fails. If
    /// the dialog reports that access was revoked, the UI locks and forgets the login. The preset
    /// list is rebuilt afterwards because the dialog is given settings and the store.
    /// </summary>
    private async void StoreClick(object? sender, RoutedEventArgs e)
    {
        if (!authenticated || busy || await VerifyAndSync() is false) return;
        var presetStore = new PresetStoreWindow(desktopApi, settings, store, false) { Owner = this };
        presetStore.ShowDialog();
        if (presetStore.AuthenticationExpired) await LockInterface("Доступ был отозван. Войдите в аккаунт снова.", true);
        RefreshPresetLibrary();
        UpdateAccount();
    }

    /// <summary>
    /// Changes the server location of the selected key, which needs a server key id above zero. It
    /// fetches the locations, shows a small modal picker, and for a different choice stops the
    /// engine, requests the change and resyncs keys. If the VPN was running and every step
    /// succeeded, it reconnects once busy is cleared.
    /// </summary>
    private async void LocationClick(object? sender, RoutedEventArgs e)
    {
        if (!authenticated || busy || sessionCheck || selected?.Available != true || selected.ServerKeyId is not > 0) return;
        // The profile is captured because VerifyAndSync can rebind the list and change selected
        // while awaiting.
        var profile = selected;
        var resume = false;
        busy = true;
        SetControls();
        try
        {
            // Linked to the window lifetime; no timeout runs while the picker is open, and the
            // 60-second limit starts only after a choice.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            var locations = await desktopApi.Locations(settings.Login!, deadline.Token);
            var picker = new ComboBox { ItemsSource = locations, SelectedItem = locations.FirstOrDefault(x => x.Code == profile.LocationCode), MinWidth = 300, Margin = new(0, 12, 0, 12) };
            var ok = new Button { Content = "Сменить локацию", IsDefault = true };
            var dialog = new Window { Owner = this, Title = "Локация VPN", Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 19, 33)), Foreground = Foreground, FontFamily = FontFamily, Icon = Icon, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
            var panel = new StackPanel { Margin = new(24) };
            dialog.Content = panel;
            panel.Children.Add(new TextBlock { Text = "Выберите страну для этого ключа" });
            panel.Children.Add(picker); panel.Children.Add(ok);
            // OK closes the dialog only when a location is selected.
            ok.Click += (_, _) => { if (picker.SelectedItem is VpnLocation) dialog.DialogResult = true; };
            // Closing the picker, choosing nothing or picking the current location returns without
            // touching the connection; finally still clears busy.
            if (dialog.ShowDialog() != true || picker.SelectedItem is not VpnLocation location || location.Code == profile.LocationCode) return;
            deadline.CancelAfter(TimeSpan.FromSeconds(60));
            resume = engine.Running;
            timer.Stop();
            StatusTitle.Text = "Меняем локацию…"; StatusDetail.Text = "Переподключаем только этот ключ.";
            await engine.StopAsync();
            tray.Text = "Sytalio — отключён";
            await desktopApi.ChangeLocation(settings.Login!, profile.ServerKeyId!.Value, location.Code, deadline.Token);
            // A failed resync cancels the reconnect.
            if (!await VerifyAndSync(deadline.Token)) resume = false;
            StatusDetail.Text = "Локация изменена.";
        }
        catch (UnauthorizedAccessException)
        {
            resume = false;
            await LockInterface("Вход истёк. Войдите снова.", true);
        }
        catch (Exception ex)
        {
            resume = false;
            Error(ex);
            StatusTitle.Text = "VPN отключён"; StatusDetail.Text = "Обновите ключи и повторите подключение.";
        }
        finally { busy = false; SetControls(); }
        // The reconnect happens after finally because ConnectClick returns early while busy is
        // set; selected == profile compares references, so if the sync selected a new Profile
        // object there is no reconnect.
        if (resume && authenticated && selected == profile && profile.Available) ConnectClick(this, new());
    }

    /// <summary>
    /// Adds the chosen preset to the selected profile after confirmation, only while disconnected
    /// and after the editor is saved. The confirmation text depends on the mode: AllExceptSelected
    /// turns the preset's rules into direct-route exceptions, SelectedSites appends them, and
    /// AllTraffic is switched to SelectedSites.
    /// </summary>
    private void AddPresetClick(object? sender, RoutedEventArgs e)
    {
        if (selected is null || engine.Running || busy || QuickPresets.SelectedItem is not Preset preset || !SaveProfile()) return;
        var effect = selected.Mode == RoutingMode.AllExceptSelected ? "В этом режиме правила пресета станут исключениями и пойдут НАПРЯМУЮ." : "Включится режим выбранных сайтов и программ; остальной трафик пойдёт напрямую.";
        if (selected.Mode == RoutingMode.SelectedSites) effect = "Правила добавятся к выбранным сайтам и программам. Остальной трафик пойдёт напрямую.";
        if (MessageBox.Show(this, $"Добавить «{preset.Name}» v{preset.Revision}?\n\n{effect}\n\n{preset.Description}\nДомены: {string.Join(", ", preset.Domains)}\nПрограммы: {string.Join(", ", preset.Applications)}\nСетей: {preset.Networks.Count}", "Готовый пресет", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try
        {
            preset.Validate();
            // An existing preset with the same slug is replaced, so adding it again updates it
            // instead of duplicating it; the profile stores the result of Copy() rather than the
            // library instance.
            selected.Presets.RemoveAll(x => x.Slug == preset.Slug);
            selected.Presets.Add(preset.Copy());
            // The mode selector is updated too; otherwise the SaveProfile below would read the old
            // index and undo the mode change.
            if (selected.Mode == RoutingMode.AllTraffic) { selected.Mode = RoutingMode.SelectedSites; ModeSelect.SelectedIndex = (int)RoutingMode.SelectedSites; }
            RefreshRules(); SaveProfile();
        }
        catch (Exception ex) { Error(ex); }
    }
    private void RemovePresetClick(object? sender, RoutedEventArgs e)
    {
        // The list's selected item is the same instance held in selected.Presets, since
        // PresetsList is bound to that list.
        if (selected is null || engine.Running || busy || PresetsList.SelectedItem is not Preset preset) return;
        selected.Presets.Remove(preset); RefreshRules(); SaveProfile();
    }

    /// <summary>
    /// Renders the window at 96 DPI into a PNG in the smoke folder under the application directory;
    /// the folder must already exist, and the scripted run creates it first.
    /// </summary>
    private static void SavePreview(Window window, string filename)
    {
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(AppContext.BaseDirectory, "smoke", filename));
        encoder.Save(stream);
    }

    /// <summary>
    /// Restores the window from the tray or minimized state and brings it to the front.
    /// </summary>
    private void ShowWindow() { Show(); WindowState = WindowState.Normal; Activate(); }
    private void StatusColor(string resource) => StatusTitle.Foreground = (System.Windows.Media.Brush)FindResource(resource);
    /// <summary>
    /// ArgumentException and InvalidOperationException messages are shown as written, such as
    /// SaveProfile's name check; any other error gets a generic message.
    /// </summary>
    private void Error(Exception ex) => MessageBox.Show(this, ex is ArgumentException or InvalidOperationException ? ex.Message : "Операция не выполнена. Проверьте доступ к файлам и повторите попытку.", "Sytalio");

    /// <summary>
    /// Writes the editor fields into the selected profile and persists settings. It returns false
    /// after showing the error when the name is invalid or saving fails. With no profile selected,
    /// or while loading is set, it does nothing and returns true, so callers use it as a gate
    /// before changing selection or state.
    /// </summary>
    private bool SaveProfile()
    {
        if (selected is null || loading) return true;
        try
        {
            var name = ProfileName.Text.Trim();
            // Example: after trimming, a name of 81 characters or one that contains a tab is
            // rejected, and a name of only spaces becomes empty and is rejected as well.
            if (name.Length == 0 || name.Length > 80 || name.Any(char.IsControl)) throw new ArgumentException("Введите название профиля, до 80 символов.");
            selected.Name = name; selected.Mode = (RoutingMode)ModeSelect.SelectedIndex; selected.AllowLan = LanOption.IsChecked == true;
            // Items.Refresh redraws the changed name; loading guards against selection events that
            // the refresh may raise.
            settings.SelectedProfile = selected.Id; store.Save(settings); loading = true; try { ProfilesList.Items.Refresh(); } finally { loading = false; }
            return true;
        }
        catch (Exception ex) { Error(ex); return false; }
    }

    /// <summary>
    /// Saves the previous profile's edits before switching; if that fails, the list selection is
    /// put back so the invalid edits stay visible.
    /// </summary>
    private void ProfileSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (loading) return;
        var profile = ProfilesList.SelectedItem as Profile;
        if (!SaveProfile())
        {
            loading = true;
            ProfilesList.SelectedItem = selected;
            loading = false;
            return;
        }
        selected = profile;
        loading = true;
        LoadSelectedProfile();
        loading = false; SetControls();
    }

    /// <summary>
    /// Fills the editor from selected and records its id as the remembered selection. While
    /// connected the status texts are left alone so the live connection state is not overwritten. A
    /// link that VlessLink.Parse rejects with ArgumentException shows a hint instead of the server
    /// address.
    /// </summary>
    private void LoadSelectedProfile()
    {
        if (selected is not null)
        {
            if (!engine.Running)
            {
                StatusTitle.Text = selected.Available ? "Готов к подключению" : selected.KeyStatus;
                StatusDetail.Text = selected.Available ? "Нажмите «Подключить» — всё уже настроено." : "Нажмите «Получить / продлить VPN», чтобы открыть личный кабинет.";
            }
            ProfileName.Text = selected.Name;
            ModeSelect.SelectedIndex = (int)selected.Mode;
            LanOption.IsChecked = selected.AllowLan;
            try { var parsed = VlessLink.Parse(selected.Link); ServerLabel.Text = $"Сервер: {parsed.Host}:{parsed.Port} · VLESS"; }
            catch (ArgumentException) { ServerLabel.Text = "Ключ пока недоступен. Нажмите «Обновить ключи»."; }
            settings.SelectedProfile = selected.Id;
            try { store.Save(settings); } catch (Exception ex) { Error(ex); }
        }
        else { ProfileName.Clear(); ServerLabel.Text = ""; }
        RefreshRules();
        UpdateModeHelp();
    }

    /// <summary>
    /// Binds the three rule lists to the selected profile's own lists; Items.Refresh redraws them
    /// after the in-place edits made by the add and remove handlers.
    /// </summary>
    private void RefreshRules()
    {
        DomainsList.ItemsSource = selected?.Domains;
        DomainsList.Items.Refresh();
        AppsList.ItemsSource = selected?.Applications;
        AppsList.Items.Refresh();
        PresetsList.ItemsSource = selected?.Presets;
        PresetsList.Items.Refresh();
    }

    /// <summary>
    /// The null check covers a ModeChanged call that arrives before ModeHelp has been created.
    /// </summary>
    private void ModeChanged(object? sender, SelectionChangedEventArgs e) { if (ModeHelp is not null) UpdateModeHelp(); }
    private void UpdateModeHelp()
    {
        // In all-traffic mode the rules are kept but cannot be edited.
        RulesPanel.IsEnabled = ModeSelect.SelectedIndex != (int)RoutingMode.AllTraffic;
        ModeHelp.Text = ModeSelect.SelectedIndex switch
        {
            (int)RoutingMode.SelectedSites => "В VPN попадут сайты и программы из списка. Остальной интернет работает напрямую.",
            (int)RoutingMode.AllExceptSelected => "Список ниже — исключения: эти сайты и программы работают напрямую. Остальное идёт через VPN.",
            _ => "Весь интернет идёт через VPN. Списки сохраняются для других режимов."
        };
    }

    private void SaveClick(object? sender, RoutedEventArgs e) { if (SaveProfile()) StatusDetail.Text = "Профиль сохранён. Можно подключаться."; }

    /// <summary>
    /// Saves the current profile first; a returned profile is appended to both settings and the
    /// visible list and then selected, which runs ProfileSelected and saves settings through
    /// LoadSelectedProfile.
    /// </summary>
    private void ImportClick(object? sender, RoutedEventArgs e)
    {
        if (!SaveProfile()) return;
        var window = new ImportWindow { Owner = this };
        if (window.ShowDialog() == true && window.Result is not null)
        {
            settings.Profiles.Add(window.Result);
            visibleProfiles.Add(window.Result);
            ProfilesList.Items.Refresh();
            ProfilesList.SelectedItem = window.Result;
        }
    }

    /// <summary>
    /// The copy goes into both settings and the visible list, and selecting it runs
    /// ProfileSelected, which saves settings.
    /// </summary>
    private void DuplicateClick(object? sender, RoutedEventArgs e)
    {
        if (selected is null || !SaveProfile()) return;
        var copy = selected.Duplicate();
        settings.Profiles.Add(copy);
        visibleProfiles.Add(copy);
        ProfilesList.Items.Refresh();
        ProfilesList.SelectedItem = copy;
    }

    /// <summary>
    /// Removes only the local profile after confirmation. selected is cleared first, so the
    /// selection change that follows does not save the deleted profile's editor values through
    /// SaveProfile.
    /// </summary>
    private void DeleteClick(object? sender, RoutedEventArgs e)
    {
        if (selected is null) return;
        if (MessageBox.Show(this, "Удалить профиль «" + selected.Name + "»? Сам VPN-ключ останется действующим.", "Удалить профиль", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        settings.Profiles.Remove(selected);
        visibleProfiles.Remove(selected);
        selected = null;
        ProfilesList.Items.Refresh();
        ProfilesList.SelectedItem = visibleProfiles.FirstOrDefault();
        try { store.Save(settings); } catch (Exception ex) { Error(ex); }
    }

    /// <summary>
    /// Rules.Domain normalizes the text and throws on invalid input, and a rule already present is
    /// not added again. The scripted run expects a full URL with a path to be stored as
    /// example.org.
    /// </summary>
    private void AddDomainClick(object? sender, RoutedEventArgs e)
    {
        if (selected is null) return;
        try
        {
            var rule = Rules.Domain(DomainInput.Text);
            if (!selected.Domains.Contains(rule)) selected.Domains.Add(rule);
            DomainInput.Clear();
            RefreshRules();
            SaveProfile();
        }
        catch (Exception ex) { Error(ex); }
    }

    private void AddAppClick(object? sender, RoutedEventArgs e)
    {
        if (selected is null) return;
        try
        {
            var rule = Rules.Application(AppInput.Text);
            // Program rules are compared ignoring case, so Discord.exe and discord.exe count as
            // one; domain rules above are compared exactly.
            if (!selected.Applications.Contains(rule, StringComparer.OrdinalIgnoreCase)) selected.Applications.Add(rule);
            AppInput.Clear();
            RefreshRules();
            SaveProfile();
        }
        catch (Exception ex) { Error(ex); }
    }

    /// <summary>
    /// A picked file path goes through the same validation and duplicate check as typed input.
    /// </summary>
    private void BrowseAppClick(object? sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Программы Windows (*.exe)|*.exe", CheckFileExists = true, Title = "Выберите программу для правила" };
        if (dialog.ShowDialog(this) == true)
        {
            AppInput.Text = dialog.FileName;
            AddAppClick(sender, e);
        }
    }

    private void RemoveDomainClick(object? sender, RoutedEventArgs e)
    {
        if (selected is not null && DomainsList.SelectedItem is string rule) { selected.Domains.Remove(rule); RefreshRules(); SaveProfile(); }
    }

    private void RemoveAppClick(object? sender, RoutedEventArgs e)
    {
        if (selected is not null && AppsList.SelectedItem is string rule) { selected.Applications.Remove(rule); RefreshRules(); SaveProfile(); }
    }

    private void DomainKeyDown(object? sender, KeyEventArgs e) { if (e.Key == Key.Enter) { AddDomainClick(sender, e); e.Handled = true; } }
    private void AppKeyDown(object? sender, KeyEventArgs e) { if (e.Key == Key.Enter) { AddAppClick(sender, e); e.Handled = true; } }

    private void TrayChanged(object? sender, RoutedEventArgs e)
    {
        // The null check covers a change event that arrives before the constructor has loaded
        // settings.
        if (loading || settings is null) return;
        settings.MinimizeToTray = TrayOption.IsChecked == true;
        try { store.Save(settings); }
        catch (Exception ex) { Error(ex); }
    }

    /// <summary>
    /// Recomputes every button from the shared state. Most actions need authenticated, no running
    /// check and busy clear, and editing also needs the engine stopped. Connect is the exception:
    /// while connectCancel is set it stays enabled as a cancel button even though busy is true.
    /// </summary>
    private void SetControls()
    {
        // With no profile selected the comparison is false and the default label is shown.
        LocationButton.Content = selected?.LocationName.Length > 0 ? "Локация: " + selected.LocationName : "Выбрать локацию";
        LocationButton.IsEnabled = authenticated && !sessionCheck && !busy && selected?.Available == true;
        ProfilePanel.IsEnabled = authenticated && !sessionCheck && !busy && !engine.Running;
        Editor.IsEnabled = authenticated && !sessionCheck && !busy && !engine.Running && selected is not null;
        ConnectButton.IsEnabled = authenticated && (connectCancel is not null || (!sessionCheck && !busy && (engine.Running || selected?.Available == true)));
        ConnectButton.Content = connectCancel is not null ? "Отменить" : engine.Running ? "Отключить" : "Подключить";
        CheckButton.IsEnabled = authenticated && !sessionCheck && !busy && engine.Running;
        StoreButton.IsEnabled = authenticated && !sessionCheck && !busy && loginCancel is null;
        LoginButton.IsEnabled = authenticated && !busy && !sessionCheck;
        AuthLoginButton.IsEnabled = !busy && !sessionCheck && loginCancel is null;
    }

    /// <summary>
    /// One button for connect, disconnect and cancel. A connect first re-verifies the session and
    /// resyncs keys, then starts the engine for the profile that is still selected, then probes the
    /// tunnel. The profile id is remembered, so if the sync changed the selection or made the key
    /// unavailable, nothing starts.
    /// </summary>
    private async void ConnectClick(object? sender, RoutedEventArgs e)
    {
        if (connectCancel is not null) { connectCancel.Cancel(); StatusDetail.Text = "Отменяем подключение…"; return; }
        if (busy || sessionCheck || !authenticated) return;
        if (engine.Running) { await DisconnectAsync(); return; }
        var profile = selected;
        if (profile is null || !profile.Available || !SaveProfile()) return;
        var wanted = profile.Id;
        // Linked to the window lifetime, so exiting also cancels a connection in progress.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        connectCancel = cancellation;
        busy = true; SetControls();
        StatusTitle.Text = "Подключение…";
        StatusColor("BrandViolet");
        StatusDetail.Text = "Проверяем аккаунт и выбранный ключ…";
        try
        {
            var verified = await VerifyAndSync(cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // VerifyAndSync may have locked the UI or rebound the list; the tunnel starts only if
            // the same id is still selected and available.
            if (!verified || selected is not { Available: true } || selected.Id != wanted) return;
            StatusTitle.Text = "Подключение…";
            StatusColor("BrandViolet");
            StatusDetail.Text = "Запускаем VPN-туннель…";
            await engine.StartAsync(selected!, cancellation.Token);
            connectedAt = DateTime.UtcNow; tray.Text = "Sytalio — VPN активен";
            StatusTitle.Text = "VPN включён";
            StatusColor("BrandCyan");
            StatusDetail.Text = "Профиль подключён. Проверяем соединение…";
            // A failed probe leaves the tunnel running with a warning instead of disconnecting.
            var probe = await engine.ProbeAsync(cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            StatusDetail.Text = probe ? "Соединение через VPN проверено." : "Туннель работает, но проверка интернета не прошла. Проверьте ключ, лимит трафика и доступность сервера.";
            if (probe) { StatusTitle.Text = "VPN подключён"; StatusColor("BrandSuccess"); }
            timer.Start();
        }
        catch (OperationCanceledException)
        {
            // On cancellation the engine is stopped as well, in case it had already started.
            await engine.StopAsync();
            tray.Text = "Sytalio — отключён"; SessionLabel.Text = "Windows 10 / 11";
            StatusTitle.Text = "VPN отключён"; StatusColor("BrandText");
            StatusDetail.Text = "Подключение отменено. Можно попробовать снова.";
        }
        catch (Exception ex)
        {
            StatusTitle.Text = "Нет подключения";
            StatusColor("BrandError");
            StatusDetail.Text = ex is ArgumentException or InvalidOperationException ? ex.Message : "Не удалось подключить VPN. Попробуйте ещё раз.";
        }
        finally { connectCancel = null; busy = false; SetControls(); }
    }

    /// <summary>
    /// During a pending connect it only cancels it and leaves the cleanup to ConnectClick's
    /// handler. Otherwise it stops the engine with busy set; if another operation already holds
    /// busy, it does nothing.
    /// </summary>
    private async Task DisconnectAsync()
    {
        if (connectCancel is not null) { connectCancel.Cancel(); return; }
        if (busy) return;
        busy = true; SetControls(); timer.Stop();
        try
        {
            await engine.StopAsync();
            StatusTitle.Text = "VPN отключён";
            StatusColor("BrandText");
            StatusDetail.Text = "Можно выбрать другой профиль или изменить правила.";
            SessionLabel.Text = "Windows 10 / 11";
            tray.Text = "Sytalio — отключён";
        }
        catch (Exception ex) { Error(ex); }
        finally { busy = false; SetControls(); }
    }

    /// <summary>
    /// Probes the running tunnel on demand without a cancellation token; busy keeps other actions
    /// off meanwhile.
    /// </summary>
    private async void CheckClick(object? sender, RoutedEventArgs e)
    {
        if (busy) return;
        busy = true; SetControls();
        try
        {
            var probe = await engine.ProbeAsync();
            StatusDetail.Text = probe ? "Соединение через VPN проверено." : "Проверка интернета через VPN не прошла. Сервер или проверочный сайт могут быть недоступны.";
        }
        finally { busy = false; SetControls(); }
    }

    /// <summary>
    /// Every second: if the engine stopped without a user action, the disconnect path runs and the
    /// status shows a dropped connection; otherwise the elapsed time is shown. Example: connected
    /// 3725 seconds ago displays 01:02:05.
    /// </summary>
    private async void TimerTick(object? sender, EventArgs e)
    {
        if (!engine.Running && !busy)
        {
            await DisconnectAsync();
            StatusTitle.Text = "Нет подключения";
            StatusColor("BrandError");
            StatusDetail.Text = "Соединение прервано. Нажмите «Подключить», чтобы восстановить его.";
            return;
        }
        SessionLabel.Text = "Время подключения: " + (DateTime.UtcNow - connectedAt).ToString(@"hh\:mm\:ss");
    }

    /// <summary>
    /// Declines to exit while an operation runs and shows the window instead, and an unsavable
    /// profile also stops the exit. Otherwise it cancels the lifetime and the pending login, stops
    /// the VPN, disposes the API client and closes with exiting set.
    /// </summary>
    private async Task ExitAsync()
    {
        if (busy) { ShowWindow(); return; }
        if (!SaveProfile()) return;
        exiting = true;
        lifetime.Cancel();
        loginCancel?.Cancel();
        await DisconnectAsync();
        desktopApi.Dispose();
        Close();
    }

    /// <summary>
    /// Cancels every close not started with exiting set. When signed in with the tray option on,
    /// the window only hides; otherwise ExitAsync runs, with closing guarding against repeated
    /// requests. While busy, the close request is ignored.
    /// </summary>
    private async void WindowClosing(object? sender, CancelEventArgs e)
    {
        if (exiting) return;
        e.Cancel = true;
        if (authenticated && settings.MinimizeToTray) { Hide(); return; }
        if (closing || busy) return;
        closing = true;
        try { await ExitAsync(); }
        finally { closing = false; }
    }
}
