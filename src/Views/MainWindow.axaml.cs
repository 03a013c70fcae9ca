/*
 * Main window setup: the constructor loads the XAML, attaches a Closing handler and a Loaded
 * handler that does one-time startup work. On load it builds buttons, finds the modules panel,
 * reads command-line flags, attaches a blocking disconnect to application Exit, forces a full GC
 * and fills in the view model's connection text, logging flags, title, close mode and date filter.
 * The Loaded handler reads MainWindowViewModel.Instance, which App configures before creating this
 * window.
 */
using System;
using System.Runtime;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using ShowerManager3.ViewModels;
using ShowerManager3.Services;
using Avalonia.Markup.Xaml;
using System.Collections.ObjectModel;

namespace ShowerManager3.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // The handler attached here is OnMainWindowClosingAndHide, not App.OnMainWindowClosing.
        Closing += OnMainWindowClosingAndHide;

        // localization services and Shutdown
        Loaded += (_, _) =>
        {
            var vm = MainWindowViewModel.Instance;

            // Создать кнопки в Свойствах Буферов фаз Опу (Однократный запуск)
            BufferConfigService.CreateButtonsAsc();
            CreateRadioButtonsMdOneColumnChart1PingTickLen();
            _modulesPanel = this.FindControl<Avalonia.Controls.WrapPanel>("ModulesListPanel");

            // Корректная обработка DesiredCloseMode
            ForeverRun = App.CmdargsContains("--forever");
            if (ForeverRun)
            {
                // Closes every window the desktop lifetime lists; with no desktop lifetime the
                // loop runs over an empty collection.
                foreach (var a in (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows ?? new ObservableCollection<Window>()) a.Close();
            }

            if ((Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime) is { } DesktopApp)
            {
                // Blocks on the disconnect during Exit and ignores errors; with a null view model
                // captured at load it does nothing.
                DesktopApp.Exit +=
                    (_, _) =>
                    {
                        try
                        {
                            vm?.DisconnectOpuConfigAsync().GetAwaiter().GetResult();
                        }
                        catch { }
                    };
            }

            // When no top-level MainWindow is found a new one is constructed but never shown; it
            // is used only for resource lookup and DesiredCloseMode.
            var window = App.GetTopLevel<Window>() as MainWindow ?? new MainWindow();

            // Очистка памяти через GC (Однократный запуск)
            GC.Collect(2, GCCollectionMode.Forced, true, true);

            // Uses the resource text stored under ResourceDisabled, or the key itself when no
            // string resource exists.
            if (vm != null)
                vm.OpuConnection = window.TryFindResource(LocalizationOpu.ResourceDisabled, out var res2) && res2 is string text ? text : LocalizationOpu.ResourceDisabled;

            // Аудит и применение уровня логирования из конфигурации
            LogService.VerboseEnabled = App.CmdargsContains("--verbose");
            LogService.OpuAndSyrivexEnabled = App.CmdargsContains("--OpuAndSyrivex");

            // Runs when the view model exists, unless --forever is given while IsAutoExtendedDate
            // is false. Example: --forever with IsAutoExtendedDate true still runs it.
            if (vm != null && !(App.CmdargsContains("--forever") && !vm.IsAutoExtendedDate))
            {
                // A null close mode gives an empty key; a missing or null resource falls back to
                // the "proceed_im" prompt entry.
                if (!window.TryFindResource(vm.DesiredCloseMode?.ToString() ?? string.Empty, out var opt) || opt == null)
                    opt = LocalizationSyrivex.PromptDesiredCloseMode["proceed_im"];

                recordDate.Content = DateTime.Today.ToString(AppConstants.DateTimeFormat);
                // Title is the assembly name, today's date and the pause interval (0 ms when Opu
                // is null), then "H" when opt equals "heavy_enough" ignoring case, otherwise "F".
                vm.WindowTitle = System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType?.Assembly.GetName().Name +
                    $" ({DateTime.Today.ToString(AppConstants.DateFormat)} \u25aa {ShowerManager3.Services.OpuTime.OpuTimeInterval(vm.Opu?.PauseTimeInMs ?? 0, noSec: true)}) {(string.Equals((string)opt, "heavy_enough", StringComparison.OrdinalIgnoreCase) ? "H" : "F")}";

                window.DesiredCloseMode = vm.DesiredCloseMode?.ToString();
                // Accepts dates from today onward; a date from yesterday returns false.
                vm.RunningForDate = it => it >= DateTime.Today;
            }

            LogService.Warning($"Закрытие сеанса OPU. Используем Postzagruzka=null {vm?.FileTmPath}", true);
            vm?.TimeToPostzagruzkaOrNull();
        };
    }
}
