/*
 * Handles main-window shutdown by stopping the pending save timer, then copying the window
 * position into the settings and starting their save; also focuses the quick profile name box with
 * the caret placed after its text.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ShowerManager3.ViewModels;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Styling;
using ShowerManager3.Services;
using Avalonia.Media;
using global::Velopack;
using System.Diagnostics;
using System.Linq;

namespace ShowerManager3.Views
{
    public partial class MainWindow : Window
    {
        private static readonly TimeSpan WarningToastCooldown = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan SaveSessionDataDebounceDelay = TimeSpan.FromSeconds(5);

       
        private void MainWindow_Closing(object? sender, EventArgs e)
        {
            // The timer may never have been created, so the null check lets closing proceed either
            // way.
            _saveDelayTimer?.Stop();

            // Save window position for next run and save user settings
            if (vm is not null) vm.Settings.WindowX = Position.X;
            if (vm is not null) vm.Settings.WindowY = Position.Y;
            vm?._settings.SaveAsync();
        }

        private void FocusQuickProfileName()
        {
            QuickProfileName.Focus();
            // Null text puts the caret at index 0.
            QuickProfileName.CaretIndex = QuickProfileName.Text?.Length ?? 0;
        }
    }
}
