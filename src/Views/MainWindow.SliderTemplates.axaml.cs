/*
 * Builds in code the control template for vertical accent-coloured sliders, plus a small helper
 * for text blocks bound to the data context. The slider template nests a Track in a Grid. The
 * Track's two RepeatButtons paint the filled and empty halves of a 5-pixel bar, and its Thumb is a
 * bordered round knob. Both the filled half and the thumb take their background from dynamic
 * accent resources through per-element styles, so they follow theme changes. The Track is
 * registered under its part name so the Slider can drive it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace ShowerManager3.Views;

public partial class MainWindow : Window
{
    private static class SliderTemplates
    {
        /// <summary>
        /// Slider template: a thin centred track with accent-coloured decrease part,
        /// a grey increase part and a round thumb.
        /// </summary>
        public static IControlTemplate CreateSliderTemplate() =>
            new FuncControlTemplate<Slider>((_, scope) =>
            {
                // A transparent background, unlike none, makes the whole grid area respond to
                // pointer input, not just the painted bar.
                var grid = new Grid
                {
                    Background = Brushes.Transparent,
                };
                // The grid takes its minimum height and width from the Slider that uses this
                // template.
                grid.Bind(Layoutable.MinHeightProperty, new TemplateBinding(Layoutable.MinHeightProperty));
                grid.Bind(Layoutable.WidthProperty, new TemplateBinding(Layoutable.WidthProperty));

                // This button fills the part of the bar below the value. Pointer and focus are
                // turned off, so it only paints.
                var decreaseButton = new RepeatButton
                {
                    Focusable = false,
                    IsHitTestVisible = false,
                    Template = CreateTrackPartTemplate(),
                };
                AddAccentStyles(decreaseButton, typeof(RepeatButton));

                // The grey is set locally and gets no accent styles, so this half stays grey in
                // every theme.
                var increaseButton = new RepeatButton
                {
                    Background = new ImmutableSolidColorBrush(Color.FromRgb(0x40, 0x40, 0x40)),
                    Focusable = false,
                    IsHitTestVisible = false,
                    Template = CreateTrackPartTemplate(),
                };

                var thumb = new Thumb
                {
                    Height = 20,
                    Width = 20,
                    Template = CreateThumbTemplate(),
                };
                AddAccentStyles(thumb, typeof(Thumb));

                // Range, orientation and value come from the Slider through the bindings below, so
                // the thumb position follows the Slider's Value.
                var track = new Track
                {
                    Name = "PART_Track",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    IsDirectionReversed = false,
                    Margin = new Thickness(0),
                    DecreaseButton = decreaseButton,
                    IncreaseButton = increaseButton,
                    Thumb = thumb,
                };
                track.Bind(Track.MaximumProperty, new TemplateBinding(RangeBase.MaximumProperty));
                track.Bind(Track.MinimumProperty, new TemplateBinding(RangeBase.MinimumProperty));
                track.Bind(Track.OrientationProperty, new TemplateBinding(Slider.OrientationProperty));
                track.Bind(Track.ValueProperty, new TemplateBinding(RangeBase.ValueProperty));
                // The Slider looks for its track by this name in the template's name scope, so the
                // name and the registration must match.
                scope.Register("PART_Track", track);

                grid.Children.Add(track);
                return grid;
            });

        /// <summary>
        /// Text block whose text is bound to the given property of the data context.
        /// </summary>
        public static TextBlock CreateBoundTextBlock(string propertyPath)
        {
            var textBlock = new TextBlock();
            // The path is resolved against the TextBlock's DataContext when the binding is
            // evaluated. It is not checked here.
            textBlock.Bind(TextBlock.TextProperty, new Binding(propertyPath));
            return textBlock;
        }

        private static IControlTemplate CreateTrackPartTemplate() =>
            new FuncControlTemplate((_, _) =>
            {
                var border = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Width = 5,
                };
                // The bar paints whatever Background its RepeatButton has, whether that is the
                // local grey or an accent set by style.
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                return border;
            });

        private static IControlTemplate CreateThumbTemplate() =>
            new FuncControlTemplate((_, _) =>
            {
                // A corner radius of 14 is more than half the thumb's 20-pixel side, which gives
                // the round knob. The white 2-pixel border outlines it.
                var border = new Border
                {
                    BorderBrush = Brushes.White,
                    BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(14),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                return border;
            });

        /// <summary>
        /// Primary accent background by default, secondary accent inside ".Themed.Mirrored".
        /// </summary>
        private static void AddAccentStyles(StyledElement element, Type targetType)
        {
            // The selector matches the element itself, so the accent applies wherever the element
            // is used.
            element.Styles.Add(new Style(x => x.OfType(targetType))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("PrimaryAccentColor")),
                },
            });
            // This style is added after the default one. Where both match, because an ancestor
            // carries both the Themed and Mirrored classes, it overrides the primary accent.
            element.Styles.Add(new Style(x => x.Class("Themed").Class("Mirrored").Descendant().OfType(targetType))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SecondaryAccentColor")),
                },
            });
        }
    }
}
