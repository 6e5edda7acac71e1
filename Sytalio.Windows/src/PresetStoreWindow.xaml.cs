/*
 * Store window that lists presets from DesktopApi and saves chosen ones into the settings'
 * installed list through SecureStore. Every network action runs through Operation. Operation
 * allows one action at a time, turns failures into a notice line and disables the controls for
 * good once authorization fails. Closing the window cancels the shared token, so in-flight
 * requests stop. In preview mode built-in presets are shown with no network calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Sytalio.Core;

namespace Sytalio.Windows;

public partial class PresetStoreWindow : Window
{
    readonly DesktopApi api;
    readonly ClientSettings settings;
    readonly SecureStore store;
    /// <summary>
    /// Shared by every request and cancelled when the window closes.
    /// </summary>
    readonly CancellationTokenSource cancel = new();
    List<Preset> catalog = new();
    bool busy;
    /// <summary>
    /// Once set, this stays true for the life of the window, so every action stays disabled; the
    /// caller can read it after closing.
    /// </summary>
    public bool AuthenticationExpired { get; private set; }

    public PresetStoreWindow(DesktopApi api, ClientSettings settings, SecureStore store, bool preview = false)
    {
        InitializeComponent();
        Logo.Source = BrandAssets.Logo;
        Icon = BrandAssets.Mark;
        this.api = api;
        this.settings = settings;
        this.store = store;
        Loaded += async (_, _) =>
        {
            if (preview)
            {
                // Preview selects the third built-in preset. It sets AuthenticationExpired so no
                // button can start a request.
                catalog = Preset.BuiltIns(); CatalogList.ItemsSource = catalog; CatalogList.SelectedIndex = 2;
                AuthenticationExpired = true; Controls();
                Notice.Text = "Предпросмотр интерфейса · сетевые запросы отключены";
                return;
            }
            await LoadCatalog();
        };
        Closed += (_, _) => cancel.Cancel();
    }
    void Controls()
    {
        // Called after any change to busy, the catalog or the selection, to keep the buttons in
        // step with the state.
        RefreshButton.IsEnabled = !busy && !AuthenticationExpired;
        SyncButton.IsEnabled = !busy && !AuthenticationExpired && catalog.Count > 0;
        InstallButton.IsEnabled = !busy && !AuthenticationExpired && CatalogList.SelectedItem is Preset;
    }
    async Task Operation(Func<Task> work)
    {
        // Calls made while another action runs, or after authorization has expired, are dropped
        // silently rather than queued.
        if (busy || AuthenticationExpired) return;
        busy = true; Controls();
        try { await work(); }
        catch (OperationCanceledException) { if (!cancel.IsCancellationRequested) Notice.Text = "Сервер не ответил вовремя. Повторите запрос."; }
        catch (UnauthorizedAccessException) { AuthenticationExpired = true; Notice.Text = "Доступ истёк или отозван. Закройте магазин и войдите в приложение заново."; }
        catch (Exception) { Notice.Text = "Операция не выполнена. Проверьте интернет и обновите каталог."; }
        finally { busy = false; Controls(); }
    }
    async Task LoadCatalog() => await Operation(async () =>
    {
        catalog = await api.Catalog(settings.Login.Token, cancel.Token, "windows");
        CatalogList.ItemsSource = catalog;
        // Selects the first preset, or nothing (-1) when the catalog is empty.
        CatalogList.SelectedIndex = catalog.Count > 0 ? 0 : -1;
        Notice.Text = "Добавленные на сайте пресеты можно скачать кнопкой «Синхронизировать библиотеку». Обновления профилей применяются вручную после отключения VPN.";
    });
    void Selected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (CatalogList.SelectedItem is not Preset preset) return;
        PresetName.Text = preset.Name; Description.Text = preset.Description;
        RulesText.Text = "Домены:\n" + string.Join("\n", preset.Domains) + "\n\nПриложения:\n" + string.Join("\n", preset.Applications) + "\n\nСети:\n" + string.Join("\n", preset.Networks);
        Ownership.Text = $"Бесплатно · Версия {preset.Revision}" + (preset.Owned ? " · В вашей библиотеке" : "");
        // Whether a preset counts as installed is matched by Slug, not by revision, so any stored
        // revision shows the update label.
        InstallButton.Content = settings.InstalledPresets.Any(x => x.Slug == preset.Slug) ? "Скачать / обновить пресет" : "Добавить в библиотеку";
        Controls();
    }
    void SavePreset(Preset preset)
    {
        // Builds a new list of copies without the matching slug, then appends a copy of the new
        // preset. For example, installed [a, b] saved with b′ becomes [a, b′]. The old list is
        // never modified, so restoring it on a save failure undoes the change completely.
        var previous = settings.InstalledPresets;
        settings.InstalledPresets = previous.Where(x => x.Slug != preset.Slug).Select(x => x.Copy()).ToList();
        settings.InstalledPresets.Add(preset.Copy());
        try { store.Save(settings); }
        catch { settings.InstalledPresets = previous; throw; }
    }
    async void Install(object sender, RoutedEventArgs e)
    {
        if (CatalogList.SelectedItem is not Preset preset) return;
        if (MessageBox.Show(this, $"Добавить «{preset.Name}» v{preset.Revision} бесплатно? Правила показаны выше. Включить пресет можно в настройках профиля.",
            "Добавить пресет", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        await Operation(async () =>
        {
            var updated = await api.Acquire(settings.Login.Token, preset, cancel.Token);
            // Selected is called directly with a null event argument, which it never reads, to
            // refresh the details, button label and controls.
            SavePreset(updated); preset.Owned = true; Selected(CatalogList, null!);
            Notice.Text = "Пресет сохранён. Закройте магазин и добавьте его в выбранный VPN-профиль.";
        });
    }
    async void Sync(object sender, RoutedEventArgs e) => await Operation(async () =>
    {
        var latest = await api.Catalog(settings.Login.Token, cancel.Token, "windows");
        // Owned presets are acquired and saved one at a time. If one fails, the earlier saves stay
        // stored, and the catalog and list are not replaced.
        foreach (var preset in latest.Where(x => x.Owned)) SavePreset(await api.Acquire(settings.Login.Token, preset, cancel.Token));
        catalog = latest; CatalogList.ItemsSource = catalog; CatalogList.SelectedIndex = catalog.Count > 0 ? 0 : -1;
        Notice.Text = "Библиотека синхронизирована. Чтобы обновить правила профиля, выберите пресет и нажмите «Добавить / обновить».";
    });
    /// <summary>
    /// Goes through the same guarded Operation as the initial load.
    /// </summary>
    async void Refresh(object sender, RoutedEventArgs e) => await LoadCatalog();
}
