/*
 * Starts the application, shows a splash window during staged startup, builds theme resources in
 * code, and controls hiding, showing and quitting from the tray. Initialize starts logging, loads
 * the XAML and then fills the theme dictionaries. OnFrameworkInitializationCompleted removes
 * DataAnnotations validators and hooks the tray icon click. Outside tests it shows the splash and
 * starts InitializeApplicationAsync, which reports four progress steps (config, limits, devices,
 * UI) before creating and showing MainWindow and fading the splash. The static tray helpers all
 * act on the desktop lifetime's MainWindow, and the static SafeHideNotified flag limits the hide
 * notification to the first hide after it was cleared.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using System.Linq;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using ShowerManager3.Services;
using ShowerManager3.ViewModels;
using ShowerManager3.Views;

namespace ShowerManager3;

public partial class App : Application
{
    public override void Initialize()
    {
        // Logging setup sits in its own try so a logging failure cannot stop the XAML load that
        // follows.
        try
        {
            LogService.InitLogging();
            LogService.Info("Начало инициализации приложения App.Initialize(). ");
        }
        catch { }
        AvaloniaXamlLoader.Load(this);
        RegisterThemeResources();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Stays null when the assembly has no informational version attribute, and the log line
        // then prints "unknown".
        string? versionString = null;
        try
        {
            var assembly = typeof(App).Assembly;
            var infoVersionAttr = assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false);
            if (infoVersionAttr.Length > 0)
                versionString = ((System.Reflection.AssemblyInformationalVersionAttribute)infoVersionAttr[0]).InformationalVersion;

            LogService.Info($"Оконный фреймворк успешно инициализирован (Shower Manager v{versionString ?? "unknown"}, .NET {Environment.Version})");
        }
        catch
        {
        }
        // Отключаем DataAnnotations валидацию для всего приложения
        var dataValidationPluginsToRemove = BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();
        // Loops over the array snapshot made above, because removing items from DataValidators
        // while enumerating it directly would throw.
        foreach (var plugin in dataValidationPluginsToRemove)
            BindingPlugins.DataValidators.Remove(plugin);

        // Инициализация привязки двойного клика или нажатия мыши к SafeHide в TrayIcon
        try
        {
            // The icon is looked up as a resource; if the key is missing or the object is not a
            // TrayIcon, no click handler is attached. A click only hides the window and never
            // shows it again.
            if (this.TryFindResource("TrayIconW45", out object? trayIconObj) && trayIconObj is TrayIcon trayIcon)
            {
                trayIcon.Clicked += (s, e) => 
                {
                    if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime trayDesktop)
                        SafeHide(trayDesktop);
                };
            }
        }
        catch { }

        // With tests running, or with a non-desktop lifetime, no splash or async startup runs. On
        // the normal desktop path no Exit handler is added here; MainWindow's Loaded handler
        // attaches its own disconnect on Exit.
        if (!GlobalUiEvent.TestRunning && ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Инициализация SplashScreen
            var splashWindow = new SplashWindow();
            // The splash gets an owner only if a main window already exists;
            // InitializeApplicationAsync is what creates MainWindow, after the splash.
            if (desktop.MainWindow != null)
                splashWindow.Show(desktop.MainWindow);
            else
                splashWindow.Show();
            
            // Fire-and-forget: exceptions escaping the task are not observed here. Its first await
            // yields, so this method and the base call finish before any config work.
            _ = InitializeApplicationAsync();
        }
        else
        {
            // Обработчик закрытия (для теста удалим плавное обнуление)
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime exitDesktop)
            {
                 exitDesktop.Exit += (_, _) => OnAppExit();
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Loads the config, resolves the locale, applies the translation flag, profile times, UI
    /// settings and statistics limit. Any exception skips the remaining steps, is logged as one
    /// error, and startup continues.
    /// </summary>
    private void InitAppConfig()
    {
        try
        {
            // Returns whether the settings file already existed; the two branches below differ
            // only in how the locale is chosen and what is logged.
            bool cfgExisted = AppConfig.Load();
            if (cfgExisted)
            {
                LogService.Info("Загружен файл настроек: " + AppConfig.GetFilePath());
                // With "auto", the language is taken from the system culture at every start; the
                // stored value stays "auto".
                if (AppConfig.Language == "auto")
                {
                    // Example: system culture "uk-UA" gives "uk", which maps to "uk_UA"; any
                    // language outside the three listed, e.g. "de", falls back to "ru_RU".
                    string locale = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLowerInvariant() switch
                    {
                        "en" => "en_US",
                        "uk" => "uk_UA",
                        "be" => "be_BY",
                        _ => "ru_RU"
                    };
                    LocalizationService.Current.SetLocale(locale);
                    LogService.Info(locale + " захвачен из системы");
                }
                else
                {
                    LocalizationService.Current.SetLocale(AppConfig.Language);
                    LogService.Info("Локализация принудительно установлена: " + AppConfig.Language);
                }
                // Saved after the locale is set; in the "auto" case the stored Language value is
                // left as "auto".
                AppConfig.Save();
            }
            else
            {
                LogService.Info("Файл настроек не найден, создаём с настройками по умолчанию");
                // Same mapping as in the "auto" branch; Save below then writes the file with
                // default values.
                string locale = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLowerInvariant() switch
                {
                    "en" => "en_US",
                    "uk" => "uk_UA",
                    "be" => "be_BY",
                    _ => "ru_RU"
                };
                LocalizationService.Current.SetLocale(locale);
                LogService.Info("Страна захвачена из системы: " + CultureInfo.CurrentCulture.Name);
                AppConfig.Save();
            }

            LogService.Info($"Установка EnableTranslation={AppConfig.EnableTranslation}");
            // Applied after SetLocale in both branches, so the locale is already chosen when
            // translation is switched.
            LocalizationService.Current.EnableTranslation = AppConfig.EnableTranslation;

            // A null or empty map leaves every profile with its built-in Time.
            if (AppConfig.ProfileTimes != null && AppConfig.ProfileTimes.Count > 0)
            {
                LogService.Info($"Применение пользовательских настроек для профилей: {AppConfig.ProfileTimes.Count} профилей");
                foreach (var kvp in AppConfig.ProfileTimes)
                {
                    // Ids 1 and 2 occur twice in AllProfiles; FirstOrDefault returns the earlier
                    // entry, so only that one receives the stored time. Keys with no matching Id
                    // are ignored.
                    var profile = ShowerProfile.AllProfiles.FirstOrDefault(p => p.Id == kvp.Key);
                    if (profile != null)
                    {
                        profile.Time = kvp.Value;
                    }
                }
            }

            // Применить настройки пользовательского интерфейса (стиль, иконку, перемещение окна)
            MainWindowViewModel.ApplyUserInterfaceSettings();
            LogService.Info("Панель быстрого доступа загружена, стиль применён");

            var mainWindowViewModel = MainWindowViewModel.Instance;
            mainWindowViewModel.ApplyStatisticsCoreFromConfig();
            // Logged after ApplyStatisticsCoreFromConfig so MaxEvents shows the value taken from
            // config.
            LogService.Info($"Загружен лимит истории активации расходомеров: макс. {StatisticsService.MaxEvents} событий");
            LogService.Info("Инициализация конфигурации завершена");
        }
        catch (Exception ex)
        {
            LogService.Error($"Ошибка инициализации конфигурации: {ex.Message}");
        }
    }

    private async Task InitializeApplicationAsync()
    {
        // Under the UI synchronization context this yields back to the dispatcher, letting the
        // splash render before the synchronous InitAppConfig call blocks the UI thread.
        await Task.Yield();
        // Each progress update checks the splash instance, so startup continues when no splash
        // exists. Steps are reported as 1 to 4 out of 4.
        if (SplashWindow.Instance != null) await SplashWindow.Instance.SetProgressAsync(1, 4, "splash.progress.config");

        InitAppConfig();

        if (SplashWindow.Instance != null) await SplashWindow.Instance.SetProgressAsync(2, 4, "splash.progress.limits");

        // Инициализация службы разрешённых тегов фаз ОПУ на бэкенде
        AppConfig.ReloadAllowedOpuPhaseTagsForCurrentLocale();

        // Инициализация MODBUS-мониторинга данных (беззвучный запуск)
        MainWindowViewModel.Instance?.StartModbusInitialization();

        try
        {
            // The network tasks start only when both the view model and ApplicationFamily exist;
            // otherwise this whole block is skipped silently.
            if (MainWindowViewModel.Instance != null && MainWindowViewModel.ApplicationFamily != null)
            {
                // Первоначальное обновление статуса интернета и пинга в отдельных потоках,
                // чтобы не блокировать показ заставки
                _ = MainWindowViewModel.Instance.UpdateInternetStatusAsync();
                _ = MainWindowViewModel.Instance.CheckSingleDeviceAsync(MainWindowViewModel.ApplicationFamily.Syrivex, "8.8.8.8", cancellationToken: default);

                // Runs on the thread pool with the system proxy disabled. A successful, non-empty,
                // trimmed response is pushed to the view model through the UI dispatcher; any
                // failure is logged at info level only.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using var client = new HttpClient(new HttpClientHandler { Proxy = null, UseProxy = false });
                        using var resp = await client.GetAsync("https://api.ip.sb/ip").ConfigureAwait(false);
                        if (resp.IsSuccessStatusCode)
                        {
                            var publicIp = (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
                            if (!string.IsNullOrEmpty(publicIp))
                            {
                                // 'Сервер' IP: Устанавливаем в ViewModel только для вкладки Инфо (без мгновенного скана)
                                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        MainWindowViewModel.Instance.ForceSetWanStats(publicIp);
                                        return true;
                                    });

                                LogService.Info($"Внешний 'сервер' IP определён: {publicIp}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Info($"Ошибка Внешнего 'сервера' IP: {ex.Message}");
                    }
                });

                // Регулярные обновления статуса интернета и пинга
                _ = MainWindowViewModel.Instance.UpdateInternetStatusLoop();
                // Both loops are started without awaiting, so startup continues while they run in
                // the background.
                _ = MainWindowViewModel.Instance.PingLoopCore();
            }
        }
        catch
        {
        }

        // Инициализация Telnet-агента, сетевого мониторинга и быстрой стартовой проверки офлайн-устройств
        try
        {
            // Inside the try, so a failure of the progress update is logged as a Telnet/network
            // initialization error as well.
            if (SplashWindow.Instance != null) await SplashWindow.Instance.SetProgressAsync(3, 4, "splash.progress.devices");
            if (MainWindowViewModel.Instance != null)
            {
                // The Telnet agent is set up synchronously before the background network task is
                // started.
                MainWindowViewModel.Instance.InitTelnetAgent();
                _ = MainWindowViewModel.Instance.InitializeBackgroundNetwork();

                LogService.Info("Быстрая проверка офлайн-устройств при запуске");
                // The offline check runs on the thread pool; its own catch logs failures, since
                // nobody awaits this task.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await MainWindowViewModel.Instance.CheckSyrivexDevicesNowAsync();
                    }
                    catch (Exception ex)
                    {
                        LogService.Error($"Ошибка быстрой проверки офлайн-устройств: {ex.Message}");
                    }
                });
            }
        }
        catch (Exception ex)
        {
            LogService.Error($"Ошибка инициализации Telnet-агента/сетевого мониторинга: {ex.Message}");
        }

        if (SplashWindow.Instance != null) await SplashWindow.Instance.SetProgressAsync(4, 4, "splash.progress.ui");

        // Selmelia IP Storage
        LogService.Info("Загружены настройки IP-адресов для Selmelia");
        // Null config values are replaced by fixed defaults in the view model only; the config
        // itself is not changed here.
        var vmMain = MainWindowViewModel.Instance;
        if (vmMain != null)
        {
            vmMain.SelmeliaIp1 = AppConfig.SelmeliaIp1 ?? "10.100.90.200";
            vmMain.SelmeliaIp2 = AppConfig.SelmeliaIp2 ?? "10.100.80.200";
            vmMain.SelmeliaIp3 = AppConfig.SelmeliaIp3 ?? "10.100.60.200";
            vmMain.SelmeliaIp4 = AppConfig.SelmeliaIp4 ?? "10.100.70.200";
        }

        // Переход на основной интерфейс
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The final message is set and the animation gets 500 ms before the main window is
            // created.
            if (SplashWindow.Instance != null)
            {
                SplashWindow.Instance.Message = LocalizationService.Current["splash.progress.draw"];
                await SplashWindow.Instance.WaitForAnimationAsync(delayMs: 500);
            }

            // Created only after all steps above, so its Loaded handler sees the configured view
            // model.
            desktop.MainWindow = new MainWindow();
            desktop.MainWindow.Show();

            if (SplashWindow.Instance != null)
            {
                // Not awaited: the main window is already visible while the splash fades out.
                _ = SplashWindow.Instance.FadeOutAndCloseAsync();
            }

            LogService.Info("Конфигурация успешно инициализирована, интерфейсные настройки применены");
            LogService.Info($"Установлено. Активное состояние души (14V проходного клапана открытие): {MainWindowViewModel.Instance?.IsLiveSoulActive == true}");
            LogService.Info("Сонный будильник (DSI): EAM2-MXCTG");

            // Инициализация TelegramService
            try
            {
                if (MainWindowViewModel.Instance != null)
                {
                    // Logging only. Each reject list falls back to TelegramChatIds when empty or
                    // whitespace; e.g. RejectOn "" with ChatIds "123" logs "Reject On=123".
                    LogService.Info($"Telegram AlarmMonitor initialized (AB MXCTG). Active={AppConfig.TelegramAlarmEnabled}, Reject On={(string.IsNullOrWhiteSpace(AppConfig.TelegramChatIdsRejectOn) ? AppConfig.TelegramChatIds : AppConfig.TelegramChatIdsRejectOn)}, Reject Off={(string.IsNullOrWhiteSpace(AppConfig.TelegramChatIdsRejectOff) ? AppConfig.TelegramChatIds : AppConfig.TelegramChatIdsRejectOff)}");
                }
            }
            catch (Exception ex)
            {
                LogService.Error("Ошибка инициализации TelegramService: " + ex.Message);
            }
        }
    }

    // ---------- РЕСУРСЫ ТЕМ ----------
    public static readonly ThemeVariant SyrivexThemeVariant = new("Syrivex", ThemeVariant.Dark);

    /// <summary>
    /// Fills the Syrivex, Dark and Light theme dictionaries in code. Gradients read their stop
    /// colours from resources already loaded, so this must run after the XAML load.
    /// </summary>
    private void RegisterThemeResources()
    {
        // Created with Dark as its inherited variant, so lookups for keys missing from this
        // dictionary can fall back to Dark entries.
        var syrivex = GetThemeDictionary(SyrivexThemeVariant);
        syrivex["BackgroundGradientBrush"] = CreateThemeGradient(SyrivexThemeVariant, "ThemeGradientStop1", "ThemeGradientStop2", "ThemeGradientStop3");
        syrivex["HeaderGradientBrush"] = CreateThemeGradient(SyrivexThemeVariant, "ThemeGradientStop2", "ThemeGradientStop1", "ThemeGradientStop2");
        // LoadBitmap throws when the asset cannot be opened, and Initialize does not catch it, so
        // such a failure propagates out of Initialize.
        syrivex["LogoImage"] = LoadBitmap("avares://ShowerManager3/Assets/Images/logo_syrivex.png");
        // Brush colours are 32-bit ARGB values; the top byte FF makes each one fully opaque.
        syrivex["PrimaryBrush"] = new ImmutableSolidColorBrush(0xFFFF0000);
        syrivex["SecondaryBrush"] = new ImmutableSolidColorBrush(0xFF0000FF);
        syrivex["HighlightBrush"] = new ImmutableSolidColorBrush(0xFFFFFFFF);
        syrivex["PanelBackgroundBrush"] = new ImmutableSolidColorBrush(0xFF303030);
        syrivex["WindowBackgroundBrush"] = new ImmutableSolidColorBrush(0xFF151515);
        syrivex["ButtonForegroundBrush"] = new ImmutableSolidColorBrush(0xFFFFFFFF);
        syrivex["ButtonBackgroundBrush"] = new ImmutableSolidColorBrush(0xFFFF0000);
        syrivex["TextForegroundBrush"] = new ImmutableSolidColorBrush(0xFFFFFFFF);
        syrivex["HeaderForegroundBrush"] = new ImmutableSolidColorBrush(0xFF0000FF);
        syrivex["WarningBrush"] = new ImmutableSolidColorBrush(0xFF000000);
        syrivex["ShadowBrush"] = new ImmutableSolidColorBrush(0xFF000000);

        var dark = GetThemeDictionary(ThemeVariant.Dark);
        dark["BackgroundGradientBrush"] = CreateThemeGradient(ThemeVariant.Dark, "ThemeGradientStop1", "ThemeGradientStop2", "ThemeGradientStop3");
        // Dark reverses the stop order (3, 2, 1), while the Syrivex and Light headers use the
        // symmetric 2, 1, 2.
        dark["HeaderGradientBrush"] = CreateThemeGradient(ThemeVariant.Dark, "ThemeGradientStop3", "ThemeGradientStop2", "ThemeGradientStop1");
        dark["LogoImage"] = LoadBitmap("avares://ShowerManager3/Assets/Images/logo.png");
        dark["PrimaryBrush"] = new ImmutableSolidColorBrush(0xFFFFFFFF);
        dark["SecondaryBrush"] = new ImmutableSolidColorBrush(0xFFFFA500);
        dark["HighlightBrush"] = new ImmutableSolidColorBrush(0xFF00FF00);
        dark["PanelBackgroundBrush"] = new ImmutableSolidColorBrush(0xFF303030);
        dark["WindowBackgroundBrush"] = new ImmutableSolidColorBrush(0xFF151515);
        dark["ButtonForegroundBrush"] = new ImmutableSolidColorBrush(0xFFFFFFFF);
        dark["ButtonBackgroundBrush"] = new ImmutableSolidColorBrush(0xFF000000);
        dark["TextForegroundBrush"] = new ImmutableSolidColorBrush(0xFFFFFFFF);
        dark["HeaderForegroundBrush"] = new ImmutableSolidColorBrush(0xFFFFFFFF);
        dark["WarningBrush"] = new ImmutableSolidColorBrush(0xFFFF8C00);
        dark["ShadowBrush"] = new ImmutableSolidColorBrush(0xFF000000);

        // Light receives only the two gradients, the logo and the chart paint here; the solid
        // brush keys set above for Syrivex and Dark are not set for Light in this method.
        var light = GetThemeDictionary(ThemeVariant.Light);
        light["BackgroundGradientBrush"] = CreateThemeGradient(ThemeVariant.Light, "ThemeGradientStop1", "ThemeGradientStop2", "ThemeGradientStop3");
        light["HeaderGradientBrush"] = CreateThemeGradient(ThemeVariant.Light, "ThemeGradientStop2", "ThemeGradientStop1", "ThemeGradientStop2");
        light["LogoImage"] = LoadBitmap("avares://ShowerManager3/Assets/Images/logo.png");
        light["ChartSeriesPaint"] = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint { Color = SkiaSharp.SKColor.Parse("#32CD32") };
    }

    /// <summary>
    /// Reuses an existing dictionary so entries from XAML stay and the assignments add or overwrite
    /// keys. A registered provider that is not a ResourceDictionary is replaced by a new empty one.
    /// </summary>
    private ResourceDictionary GetThemeDictionary(ThemeVariant theme)
    {
        if (Resources.ThemeDictionaries.TryGetValue(theme, out var provider) && provider is ResourceDictionary existing)
            return existing;

        var created = new ResourceDictionary();
        Resources.ThemeDictionaries[theme] = created;
        return created;
    }

    /// <summary>
    /// Diagonal gradient from top-left to bottom-right with stops at 0, 0.5 and 1; Reflect mirrors
    /// the pattern beyond the end points.
    /// </summary>
    private LinearGradientBrush CreateThemeGradient(ThemeVariant theme, string startStopKey, string middleStopKey, string endStopKey) => new()
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        SpreadMethod = GradientSpreadMethod.Reflect,
        GradientStops =
        {
            new GradientStop(ThemeColor(startStopKey, theme), 0),
            new GradientStop(ThemeColor(middleStopKey, theme), 0.5),
            new GradientStop(ThemeColor(endStopKey, theme), 1)
        }
    };

    /// <summary>
    /// Resolved for the given theme variant; a missing key or a non-Color value yields Transparent
    /// instead of throwing, leaving that part of the gradient invisible.
    /// </summary>
    private Color ThemeColor(string key, ThemeVariant theme) =>
        TryGetResource(key, theme, out var value) && value is Color color ? color : Colors.Transparent;

    /// <summary>
    /// The stream is disposed on return, so the Bitmap must have read it in its constructor.
    /// </summary>
    private static Bitmap LoadBitmap(string uri)
    {
        using var stream = AssetLoader.Open(new Uri(uri));
        return new(stream);
    }

    // ---------- ЛОГИКА ТРЕЯ ----------
    public static bool SafeHideNotified = false;

    /// <summary>
    /// Null when there is no current Application or its lifetime is not a classic desktop one.
    /// </summary>
    private static IClassicDesktopStyleApplicationLifetime? GetDesktopLifetime() =>
        Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

    /// <summary>
    /// A minimized window is restored to Normal before Show and Activate; all errors are swallowed.
    /// </summary>
    public static void SafeShow()
    {
        try
        {
            var desktop = GetDesktopLifetime();
            if (desktop?.MainWindow != null)
            {
                if (desktop.MainWindow.WindowState == WindowState.Minimized)
                    desktop.MainWindow.WindowState = WindowState.Normal;
                desktop.MainWindow.Show();
                desktop.MainWindow.Activate();
            }
        }
        catch { }
    }

    /// <summary>
    /// Detaches OnMainWindowClosing first because that handler sets e.Cancel, which would cancel
    /// the close that Shutdown triggers. Without a main window the dispatcher is shut down
    /// directly.
    /// </summary>
    public static void SafeQuit()
    {
        try
        {
            var desktop = GetDesktopLifetime();
            if (desktop?.MainWindow != null)
            {
                try { desktop.MainWindow.Closing -= OnMainWindowClosing; } catch { }
                desktop.Shutdown();
            }
            else
            {
                Avalonia.Threading.Dispatcher.UIThread.InvokeShutdown();
            }
        }
        catch { }
    }

    /// <summary>
    /// Falls back to SafeQuit when there is no main window. The notification is sent once, after
    /// which this method only keeps the flag set.
    /// </summary>
    public static void SafeHide(IClassicDesktopStyleApplicationLifetime? desktop = null)
    {
        try
        {
            desktop ??= GetDesktopLifetime();
            if (desktop?.MainWindow != null)
            {
                desktop.MainWindow.Hide();
                if (!SafeHideNotified)
                {
                    SafeHideNotified = true;
                    NotificationService.Info("help.notify.hidden.text");
                }
            }
            else
            {
                SafeQuit();
            }
        }
        catch { }
    }

    /// <summary>Обработчик закрытия главного окна.</summary>
    public static void OnMainWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // In test runs the window closes without a prompt.
        if (GlobalUiEvent.TestRunning)
        {
            SafeQuit();
            return;
        }

        // Set before the prompt, because the dialog is asynchronous and the close cannot wait for
        // its answer; quitting is done later through SafeQuit.
        e.Cancel = true;

        try
        {
            if (MainWindowViewModel.Instance is { } vm)
            {
                // Tabs must hold at least eight entries (indices 3, 5 and 7 are read below); an
                // index failure lands in the catch and hides the window.
                vm.OpuConnection = vm.LocalizationOpu.ConnectionStatus + ": " + vm.LocalizationSyrivex.Tabs[3] + " - " + vm.LocalizationSyrivex.ConnectionDisconnected;
                vm.StatusMessages.Add(vm.LocalizationOpu.ConnectionStatus + ": " + vm.LocalizationSyrivex.Tabs[3] + " - " + vm.LocalizationSyrivex.ConnectionDisconnected);
                // The continuation runs on the current synchronization context, so SafeHide runs
                // on the UI thread. With no current context, FromCurrentSynchronizationContext
                // throws and the catch below hides the window.
                _ = vm.YesNoBoxShowAsync($"{vm.LocalizationSyrivex.Tabs[5]}?\n\n({vm.LocalizationOpu.OpuConnectionStatus}\n\n{vm.LocalizationSyrivex.ConnectionDisconnected}: {vm.LocalizationSyrivex.Tabs[3]}.\n\n{vm.LocalizationSyrivex.Tabs[7]})")
                    .ContinueWith(t =>
                    {
                        // Only an explicit true quits; false, null or a faulted dialog hides the
                        // window instead.
                        if (t.IsCompletedSuccessfully && t.Result == true)
                        {
                            // Disconnect errors are ignored; SafeQuit then runs on the UI thread
                            // and Environment.Exit(0) follows however SafeQuit completes.
                            _ = Task.Run(async () =>
                            {
                                try { await vm.DisconnectOpuConfigAsync(); }
                                catch { }
                                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(SafeQuit).GetTask()
                                .ContinueWith(_ => Environment.Exit(0))
                                .ConfigureAwait(false);
                            }).ConfigureAwait(false);
                        }
                        else
                        {
                            SafeHide(null);
                        }
                    }, TaskScheduler.FromCurrentSynchronizationContext()).ConfigureAwait(false);
            }
            else
            {
                SafeHide(null);
            }
        }
        catch
        {
            SafeHide(null);
        }
    }
    // ---------- CLEANUP ----------

    protected void OnAppExit()
    {
        // Blocks the exit thread until the disconnect ends; errors are ignored and the stop
        // message is logged in every case. Hooked only on the test or non-splash path above.
        try
        {
            var vm = MainWindowViewModel.Instance;
            vm?.DisconnectOpuConfigAsync().GetAwaiter().GetResult();
        }
        catch
        {
        }
        LogService.Info("Приложение остановлено");
    }
}
