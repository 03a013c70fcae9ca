/*
 * Starts the desktop app in stages. Charting setup, Live2d setup and the per-theme resource
 * dictionaries come first. The stored data is then loaded and a view model is built. When the
 * window choice calls back, the main window is attached while a worker task decodes the wallpaper,
 * refreshes the image-palette records and posts the visual changes to the UI thread. Checkupdate
 * asks the release feed through Velopack and shows a message when it returns a result.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using LiveChartsCore;
using LiveChartsCore.Themes;
using ShowerManager3.ViewModels;
using ShowerManager3.Views;
using ShowerManager3.Service;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;
using ShowerManager3.Interface;
using ShowerManager3.Common;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using ShowerManager3.Common.Live2d;

namespace ShowerManager3;

public partial class App : Application
{
    public override void Initialize()
    {
        // Loads the XAML paired with this class into the application; LoadColorFile later adds
        // theme dictionaries to the same Resources.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// This override never calls the base method; only the overload below does, so framework
    /// startup completes after the data load and the window choice have both called back.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // Line chart theme for Main Page
        LiveCharts.Configure(config =>
        {
            config.UseDefaultTheme();
        });

        LiveCharts.Configure(config =>
        {
            config.UseDefaultTheme();
        });

        LiveCharts.Configure(config =>
        {
            config.UseDefaultTheme();
        });

        LiveCharts.Configure(config =>
        {
            config.UseDefaultTheme();
        });

        LiveCharts.Configure(config =>
        {
            config.UseDefaultTheme();
        });

        // Live2d init
        Live2d.Init();

        // PretentColors
        LoadColorFile();

        // Everything that needs stored data runs inside this callback, so the view model only
        // exists after loading reports back.
        DataStoreService.LoadDataFromLind(() =>
        {
            var vm = new ShowerManager3VM();
            // The data store must be bound before the window choice, because the overload passes
            // this same vm to MainWindow and reads DataStoreService.DataStore.
            vm.BindingDataStore();

            BindingUIService.SetWindowChoice(() =>
            {
                // Calls the overload rather than this override, carrying the bound view model into
                // window creation.
                OnFrameworkInitializationCompleted(vm);
            });
        });
    }

    public void OnFrameworkInitializationCompleted(ShowerManager3VM vm)
    {
        // The image decode, the image-list query and the palette extraction run on a thread-pool
        // thread to keep the UI thread free; the task is not awaited, so MainWindow below is
        // created while it may still be running.
        var backgroundTask = Task.Run(() =>
        {
            // Building a Bitmap from a path throws when the file is missing or cannot be decoded,
            // which faults the task before any UI update is queued.
            var img = new Bitmap($@"{DataStoreService.DataStore.BackgroundPath}");

            var images = DataStoreMethod.GetImageList();

            // A non-empty list means records exist and are updated; an empty list leads to
            // registering them instead.
            if (images.Count() != 0)
                DataStoreMethod.UpdateImagePalx();
            else
                DataStoreMethod.RegisterImagePalx();

            // View-model properties bound to controls must change on the UI thread, so this batch
            // is queued there and not awaited.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                BindingUIService.BindingCurrentBGM(vm);

                BindingUIService.SetBackgroundImageByPath(vm, DataStoreService.DataStore.BackgroundPath);

                // Reuses the bitmap decoded on the worker thread so the file is not read a second
                // time on the UI thread.
                BindingUIService.SetBackgroundImageColucationByManual(vm, img);

                BindingUIService.SetLeftImage(vm);

                BindingUIService.SetRightImage(vm);
            });

            // Palette extraction starts only after the first batch is queued, so the wallpaper can
            // appear before the theme colors switch.
            var paletteBrushes = BindingUIService.GetPaletteBrushListByPath(DataStoreService.DataStore.BackgroundPath);

            Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Light/Dark mode
                if (!DataStoreService.DataStore.IsAPI)
                {
                    BindingUIService.BindingToMethodBySetTheme(paletteBrushes);
                }
                else
                {
                    BindingUIService.BindingToMethodBySetTheme();
                }
            });
        });
        // A fault, such as an unreadable background path, is reported.
        backgroundTask.ContinueWith(task => Console.WriteLine(task.Exception!.InnerException?.Message), TaskContinuationOptions.OnlyOnFaulted);

        // A main window is assigned only under the classic desktop lifetime; other lifetimes get
        // no window from this code.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow(vm);
        }

        // Reached after MainWindow is assigned, so the window is in place when the framework
        // finishes startup.
        base.OnFrameworkInitializationCompleted();
    }

    public void LoadColorFile()
    {
        // The literal entries use the same keys in all three dictionaries with variant-specific
        // values, so a key added to one should be added to the others. AssetLoader.Open throws if
        // the embedded logo asset is absent, and that happens before the data load begins.
        var defaultTheme = new ResourceDictionary
        {
            ["ImgBitmap"] = new Bitmap(AssetLoader.Open(new Uri($@"avares://ShowerManager3/Assets/Images/logo.png"))),
            ["LiveChartLineColorBind"] = new SolidColorPaint
            {
                Color = SKColor.Parse("#32CD32")
            },
            ["LiveChartTextColorBind"] = new SolidColorPaint
            {
                Color = SKColor.Parse("#101010")
            },
            ["LiveChartBorderColorBind"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF870000)),
            ["ColorMapBind"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF32CD32)),
            ["GirdBrushBind"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF870000)),
            ["BorderBrushBind"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF101010)),
            ["SliderDropDownBorderBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF151515)),
            ["SliderBorderBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFFFFFF)),
            ["SliderWindowsBorderBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF000000)),
            ["SliderDropBorderBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFFFFFF)),
            ["SliderDropDoundBorderBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFFFF00)),
            ["ProcessBackgroundRunColorBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFF8C00)),
            ["ProcessBackgroundMouseOverColor"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFF0000))
        };
        // A deferred entry runs its factory on first lookup rather than now, so the
        // ThemeGradientStop colors are read from whatever resources exist at that moment; stops 1,
        // 2 and 3 give a three-color sweep.
        defaultTheme.AddDeferred("SliderWindowsUnsliderColorBrush", _ => CreateGradientBrush(ThemeVariant.Default, "ThemeGradientStop1", "ThemeGradientStop2", "ThemeGradientStop3"));
        // The order 2, 1, 2 puts the same color at both ends and stop 1 in the middle.
        defaultTheme.AddDeferred("ProcessBackgroundMouseDownColor", _ => CreateGradientBrush(ThemeVariant.Default, "ThemeGradientStop2", "ThemeGradientStop1", "ThemeGradientStop2"));
        // Assigning by variant key replaces any dictionary already stored for that variant.
        Resources.ThemeDictionaries[ThemeVariant.Default] = defaultTheme;

        var lightTheme = new ResourceDictionary
        {
            ["ImgBitmap"] = new Bitmap(AssetLoader.Open(new Uri($@"avares://ShowerManager3/Assets/Images/logo.png"))),
            ["LiveChartLineColorBind"] = new SolidColorPaint
            {
                Color = SKColor.Parse("#32CD32")
            },
            ["LiveChartTextColorBind"] = new SolidColorPaint
            {
                Color = SKColor.Parse("#101010")
            },
            ["LiveChartBorderColorBind"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF870000)),
            ["ColorMapBind"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFAF0000)),
            ["GirdBrushBind"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF00AF08)),
            ["BorderBrushBind"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF303030)),
            ["SliderDropDownBorderBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF151515)),
            ["SliderBorderBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFFFFFF)),
            ["SliderWindowsBorderBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF000000)),
            ["SliderDropBorderBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFFFFFF)),
            ["SliderDropDoundBorderBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFFFF00)),
            ["ProcessBackgroundRunColorBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFF8C00)),
            ["ProcessBackgroundMouseOverColor"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFF0000))
        };
        // The same gradients are built here, but resolved against the Light variant.
        lightTheme.AddDeferred("SliderWindowsUnsliderColorBrush", _ => CreateGradientBrush(ThemeVariant.Light, "ThemeGradientStop1", "ThemeGradientStop2", "ThemeGradientStop3"));
        lightTheme.AddDeferred("ProcessBackgroundMouseDownColor", _ => CreateGradientBrush(ThemeVariant.Light, "ThemeGradientStop2", "ThemeGradientStop1", "ThemeGradientStop2"));
        Resources.ThemeDictionaries[ThemeVariant.Light] = lightTheme;

        var darkTheme = new ResourceDictionary
        {
            ["ImgBitmap"] = new Bitmap(AssetLoader.Open(new Uri($@"avares://ShowerManager3/Assets/Images/logo_light.png"))),
            ["LiveChartLineColorBind"] = new SolidColorPaint
            {
                Color = SKColor.Parse("#101010")
            },
            ["LiveChartTextColorBind"] = new SolidColorPaint
            {
                Color = SKColor.Parse("#606060")
            },
            ["LiveChartBorderColorBind"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFFCD00)),
            ["ColorMapBind"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF0070CD)),
            ["GirdBrushBind"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFCDC300)),
            ["BorderBrushBind"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFCDCDCD)),
            ["SliderDropDownBorderBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF9B9B9B)),
            ["SliderBorderBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF000000)),
            ["SliderWindowsBorderBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFFFFFF)),
            ["SliderDropBorderBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF000000)),
            ["SliderDropDoundBorderBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFFFFFF)),
            ["ProcessBackgroundRunColorBrush"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFFFF00)),
            ["ProcessBackgroundMouseOverColor"] = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF1E90FF))
        };
        Resources.ThemeDictionaries[ThemeVariant.Dark] = darkTheme;
    }

    private LinearGradientBrush CreateGradientBrush(ThemeVariant theme, string firstStop, string secondStop, string thirdStop)
    {
        // Relative points (0,0) and (1,1) run the gradient diagonally from the top-left to the
        // bottom-right of the painted area; Reflect mirrors the colors beyond either end.
        var gradientBrush = new LinearGradientBrush()
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            SpreadMethod = GradientSpreadMethod.Reflect,
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
        };
        // Offsets 0, 0.5 and 1 place the stops at the start, middle and end; for the mouse-down
        // brush, stop 2 sits at 0 and 1 and stop 1 at 0.5.
        gradientBrush.GradientStops.Add(new GradientStop { Color = GetStopColor(theme, firstStop), Offset = 0 });
        gradientBrush.GradientStops.Add(new GradientStop { Color = GetStopColor(theme, secondStop), Offset = 0.5 });
        gradientBrush.GradientStops.Add(new GradientStop { Color = GetStopColor(theme, thirdStop), Offset = 1 });
        return gradientBrush;
    }

    private Color GetStopColor(ThemeVariant theme, string key)
    {
        // Looks the key up under the given variant. If the key is missing or holds something other
        // than a Color, such as a brush, the default Color value is returned, which has all
        // channels zero, so the stop becomes fully transparent instead of throwing.
        return this.FindResource(theme, key) is Color color ? color : default;
    }

    /// <summary>
    /// As an async void method it cannot be awaited and its failures cannot be observed by callers;
    /// only the inner try/catch keeps exceptions from escaping.
    /// </summary>
    public async void Checkupdate()
    {
        // The network query runs on a thread-pool thread, off the UI thread.
        await Task.Run(async () =>
        {
            try
            {
                var source = new GithubSource("https://github.com/SolneRel/ShowerManager3-Release", null, false);
                var updateManager = new UpdateManager(source);

                // A null result means no newer release; any non-null result is treated as an
                // update.
                var updateInfo = await updateManager.CheckForUpdatesAsync();

                bool hasUpdate = true;

                if (updateInfo == null)
                    hasUpdate = false;

                if (hasUpdate)
                    BindingUIService.SendMessage(message: "New version have been released! You can download it from SM3 Setting", action: () =>
                    {
                        Die.Open("https://github.com/SolneRel/ShowerManager3-Release/releases");
                    });
            }
            catch (Exception ex)
            {
                // Failures such as a lost connection are only printed; the user sees nothing.
                Console.WriteLine(ex.Message);
            }
        });
    }
}
