using Avalonia.Controls;
using LiveChartsCore.Defaults;
using LiveChartsCore.Drawing;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing;
using SkiaSharp;
using ShowerManager3.ViewModels;
using Avalonia.Media.Immutable;
using Avalonia.Media;
using Avalonia;

namespace ShowerManager3.Views;

public partial class ChartTest : UserControl
{
    /// <summary>
    /// The markup supplies the chart and binds Data by reflection to the DataContext, so no
    /// code-behind setup is needed.
    /// </summary>
    public ChartTest()
    {
        InitializeComponent();
    }
}
