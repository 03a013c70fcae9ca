/*
 * Flashes the FlashBorder element to signal a warning level by adding a level-specific style
 * class, toggling its opacity for several cycles, then clearing its classes.
 */
using Avalonia.Controls;
using ShowerManager3.ViewModels;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace ShowerManager3.Views;

public partial class Pods : UserControl, INotifyPropertyChanged
{
    private async void FlashPod(int warning)
    {
        try
        {
            // Comparing to false lets a null view model still flash, using the defaults.
            if (vm?.FlashEnabled == false)
            {
                return;
            }
            // Flash count, on/off interval and lit opacity default to 3, 0.25 s and 1.0.
            var flashCount = vm?.FlashCount ?? 3;
            var flashInterval = vm?.FlashInterval ?? TimeSpan.FromSeconds(0.25);
            var flashOpacity = vm?.FlashOpacity ?? 1.0;
            // Levels other than 1 to 3 add no class and still flash.
            switch (warning)
            {

                case 1:
                    FlashBorder.Classes.Add("FirstWarning");
                    break;
                case 2:
                    FlashBorder.Classes.Add("SecondWarning");
                    break;
                case 3:
                    FlashBorder.Classes.Add("ThirdWarning");
                    break;
            }
            // Each cycle spans two intervals, so the defaults give 3 × 2 × 0.25 s = 1.5 s, ending
            // at opacity 0.
            for (int i = 0; i < flashCount; i++)
            {
                FlashBorder.Opacity = flashOpacity;
                await Task.Delay(flashInterval);
                FlashBorder.Opacity = 0;
                await Task.Delay(flashInterval);
            }
            // This removes every class on the border, not only the one added above.
            FlashBorder.Classes.Clear();
        }
        catch (Exception ex)
        {
            Console.WriteLine("FlashPod Error " + ex.Message);
        }
    }
}
