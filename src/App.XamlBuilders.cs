// Warning CS1591 disables errors when public types and members are not documented.
// Since this file contains only generated code, documenting these is impractical.
#pragma warning disable CS1591

#pragma warning disable CS0105
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Metadata;
using Avalonia.Platform;
using Avalonia.Styling;
using ShowerManager3;
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using ShowerManager3.Models;
using ShowerManager3.Services;
using ShowerManager3.ViewModels;
namespace ShowerManager3;

partial class App : Application
{
    /// <summary>
    /// Holds static factory methods that each take an IServiceProvider and return a newly built
    /// resource typed as object, so callers must cast the result to Brush, Bitmap or another type.
    /// The methods share no fields or state, so each can be called in any order and any number of
    /// times, and every call constructs a fresh object.
    /// </summary>
    private class XamlClosure_1
    {
        /// <summary>
        /// Avalonia's Color constructor takes alpha first, then red, green and blue, so
        /// byte.MaxValue in the first slot makes every solid brush in this class fully opaque. Here
        /// that gives alpha 255, red 0, green 255, blue 0.
        /// </summary>
        public static object Build_195(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MinValue, byte.MaxValue, byte.MinValue)));
        }

        /// <summary>
        /// All four channels are 255, giving an opaque white brush. Build_215, Build_224 and
        /// Build_227 build the same value.
        /// </summary>
        public static object Build_196(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue)));
        }

        /// <summary>
        /// Alpha 255 with red, green and blue at 0 gives opaque black. Build_198 through Build_201,
        /// Build_213, Build_214, Build_228 and Build_229 return brushes with this same colour, but
        /// each call still allocates its own instance.
        /// </summary>
        public static object Build_197(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MinValue, byte.MinValue, byte.MinValue)));
        }

        public static object Build_198(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MinValue, byte.MinValue, byte.MinValue)));
        }

        public static object Build_199(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MinValue, byte.MinValue, byte.MinValue)));
        }

        public static object Build_200(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MinValue, byte.MinValue, byte.MinValue)));
        }

        public static object Build_201(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MinValue, byte.MinValue, byte.MinValue)));
        }

        /// <summary>
        /// The three colour channels are red 50, green 205 and blue 50, at full alpha.
        /// </summary>
        public static object Build_202(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, 50, 205, 50)));
        }

        /// <summary>
        /// Only the green channel is set, to 128, so this is a darker green than the 255 used in
        /// Build_195. Build_208 and Build_217 return the same colour.
        /// </summary>
        public static object Build_203(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MinValue, 128, byte.MinValue)));
        }

        /// <summary>
        /// Green at 100 with red and blue at 0 is darker still than the 128 green of Build_203.
        /// </summary>
        public static object Build_204(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MinValue, 100, byte.MinValue)));
        }

        /// <summary>
        /// The gradient runs diagonally across the painted area. Relative point (0,0) is the
        /// top-left of the target bounds and (1,1) is the bottom-right, so the stops scale with
        /// whatever element uses the brush. Reflect mirrors the pattern beyond that start-to-end
        /// span instead of clamping or repeating it.
        /// </summary>
        public static object Build_205(IServiceProvider param)
        {
            var context = CreateContext(param);
            // CreateContext's result is passed to ProvideValue, so the three
            // StaticResourceExtension lookups resolve their keys through the service provider the
            // caller supplies. If a lookup returns a non-Color object, the (Color) unboxing cast
            // throws InvalidCastException. If it returns null, the cast throws
            // NullReferenceException, because Color is a struct.
            return (new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.0, 0.0, RelativeUnit.Relative),
                SpreadMethod = GradientSpreadMethod.Reflect,
                EndPoint = new RelativePoint(1.0, 1.0, RelativeUnit.Relative),
                GradientStops = 
                {
                    (new GradientStop
                    {
                        Offset = 0.0,
                        Color = ((Color)new StaticResourceExtension("ThemeGradientStop1").ProvideValue((IServiceProvider)context))
                    }),
                    (new GradientStop
                    {
                        Offset = 0.5,
                        Color = ((Color)new StaticResourceExtension("ThemeGradientStop2").ProvideValue((IServiceProvider)context))
                    }),
                    (new GradientStop
                    {
                        Offset = 1.0,
                        Color = ((Color)new StaticResourceExtension("ThemeGradientStop3").ProvideValue((IServiceProvider)context))
                    })
                }
            });
        }

        /// <summary>
        /// Stops 2, 1, 2 are symmetric about offset 0.5. The colour found under ThemeGradientStop2
        /// shows at both corners and ThemeGradientStop1 shows along the middle diagonal, so
        /// swapping the start and end points would give the same result.
        /// </summary>
        public static object Build_206(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.0, 0.0, RelativeUnit.Relative),
                SpreadMethod = GradientSpreadMethod.Reflect,
                EndPoint = new RelativePoint(1.0, 1.0, RelativeUnit.Relative),
                GradientStops = 
                {
                    (new GradientStop
                    {
                        Offset = 0.0,
                        Color = ((Color)new StaticResourceExtension("ThemeGradientStop2").ProvideValue((IServiceProvider)context))
                    }),
                    (new GradientStop
                    {
                        Offset = 0.5,
                        Color = ((Color)new StaticResourceExtension("ThemeGradientStop1").ProvideValue((IServiceProvider)context))
                    }),
                    (new GradientStop
                    {
                        Offset = 1.0,
                        Color = ((Color)new StaticResourceExtension("ThemeGradientStop2").ProvideValue((IServiceProvider)context))
                    })
                }
            });
        }

        /// <summary>
        /// Converts the avares URI string into a Bitmap through BitmapTypeConverter. The avares
        /// scheme addresses an asset embedded in the ShowerManager3 assembly, so the image must be
        /// included as an Avalonia resource at that path or conversion fails at load time.
        /// </summary>
        public static object Build_207(IServiceProvider param)
        {
            var context = CreateContext(param);
            // InvariantCulture is passed so that parsing the URI does not vary with the user's
            // locale. The context object is used here as an ITypeDescriptorContext, so whatever
            // CreateContext returns must implement that interface as well as IServiceProvider.
            return (Bitmap)(new global::Avalonia.Markup.Xaml.Converters.BitmapTypeConverter().ConvertFrom((ITypeDescriptorContext)context, CultureInfo.InvariantCulture, "avares://ShowerManager3/Assets/Images/logo.png"));
        }

        public static object Build_208(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MinValue, 128, byte.MinValue)));
        }

        /// <summary>
        /// Red and green are both 255 with blue 0, which makes opaque yellow. Build_216 returns the
        /// same colour.
        /// </summary>
        public static object Build_209(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MinValue)));
        }

        /// <summary>
        /// Only blue is at 255, giving opaque pure blue. Build_218 repeats it.
        /// </summary>
        public static object Build_210(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MinValue, byte.MinValue, byte.MaxValue)));
        }

        /// <summary>
        /// Equal red, green and blue channels of 48 produce a dark neutral grey. Build_225 returns
        /// the same value.
        /// </summary>
        public static object Build_211(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, 48, 48, 48)));
        }

        /// <summary>
        /// Grey with every colour channel at 21, which is darker than the 48 used in Build_211.
        /// Build_226 repeats it.
        /// </summary>
        public static object Build_212(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, 21, 21, 21)));
        }

        public static object Build_213(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MinValue, byte.MinValue, byte.MinValue)));
        }

        public static object Build_214(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MinValue, byte.MinValue, byte.MinValue)));
        }

        public static object Build_215(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue)));
        }

        public static object Build_216(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MinValue)));
        }

        public static object Build_217(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MinValue, 128, byte.MinValue)));
        }

        public static object Build_218(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MinValue, byte.MinValue, byte.MaxValue)));
        }

        /// <summary>
        /// Has the same stop keys, offsets, direction and spread as Build_205. Because each builder
        /// creates its own LinearGradientBrush, changing one does not affect the others.
        /// </summary>
        public static object Build_219(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.0, 0.0, RelativeUnit.Relative),
                SpreadMethod = GradientSpreadMethod.Reflect,
                EndPoint = new RelativePoint(1.0, 1.0, RelativeUnit.Relative),
                GradientStops = 
                {
                    (new GradientStop
                    {
                        Offset = 0.0,
                        Color = ((Color)new StaticResourceExtension("ThemeGradientStop1").ProvideValue((IServiceProvider)context))
                    }),
                    (new GradientStop
                    {
                        Offset = 0.5,
                        Color = ((Color)new StaticResourceExtension("ThemeGradientStop2").ProvideValue((IServiceProvider)context))
                    }),
                    (new GradientStop
                    {
                        Offset = 1.0,
                        Color = ((Color)new StaticResourceExtension("ThemeGradientStop3").ProvideValue((IServiceProvider)context))
                    })
                }
            });
        }

        /// <summary>
        /// Stop keys run 3, 2, 1, the reverse of Build_205. With the same top-left to bottom-right
        /// direction, the colours appear mirrored along the diagonal compared with that brush.
        /// </summary>
        public static object Build_220(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.0, 0.0, RelativeUnit.Relative),
                SpreadMethod = GradientSpreadMethod.Reflect,
                EndPoint = new RelativePoint(1.0, 1.0, RelativeUnit.Relative),
                GradientStops = 
                {
                    (new GradientStop
                    {
                        Offset = 0.0,
                        Color = ((Color)new StaticResourceExtension("ThemeGradientStop3").ProvideValue((IServiceProvider)context))
                    }),
                    (new GradientStop
                    {
                        Offset = 0.5,
                        Color = ((Color)new StaticResourceExtension("ThemeGradientStop2").ProvideValue((IServiceProvider)context))
                    }),
                    (new GradientStop
                    {
                        Offset = 1.0,
                        Color = ((Color)new StaticResourceExtension("ThemeGradientStop1").ProvideValue((IServiceProvider)context))
                    })
                }
            });
        }

        /// <summary>
        /// Loads the same embedded logo URI as Build_207. Each call runs a new converter, so the
        /// two builders are not tied to the same Bitmap object by anything in this class.
        /// </summary>
        public static object Build_221(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (Bitmap)(new global::Avalonia.Markup.Xaml.Converters.BitmapTypeConverter().ConvertFrom((ITypeDescriptorContext)context, CultureInfo.InvariantCulture, "avares://ShowerManager3/Assets/Images/logo.png"));
        }

        /// <summary>
        /// Red 255, green 0, blue 249 at full alpha. Build_223 returns an identical colour.
        /// </summary>
        public static object Build_222(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MaxValue, byte.MinValue, 249)));
        }

        public static object Build_223(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MaxValue, byte.MinValue, 249)));
        }

        public static object Build_224(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue)));
        }

        public static object Build_225(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, 48, 48, 48)));
        }

        public static object Build_226(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, 21, 21, 21)));
        }

        public static object Build_227(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue)));
        }

        public static object Build_228(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MinValue, byte.MinValue, byte.MinValue)));
        }

        public static object Build_229(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MinValue, byte.MinValue, byte.MinValue)));
        }

        /// <summary>
        /// Red 255, green 182, blue 193. This starts a run of three opaque brushes with red fixed
        /// at 255, while green and blue drop in each of the following two builders.
        /// </summary>
        public static object Build_230(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MaxValue, 182, 193)));
        }

        /// <summary>
        /// Green falls to 105 and blue to 180, keeping red at 255.
        /// </summary>
        public static object Build_231(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MaxValue, 105, 180)));
        }

        /// <summary>
        /// Green 20 and blue 147 with red at 255 give the most saturated colour of the three in
        /// this run.
        /// </summary>
        public static object Build_232(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new ImmutableSolidColorBrush(new Color(byte.MaxValue, byte.MaxValue, 20, 147)));
        }

        /// <summary>
        /// Has the same layout as Build_205 and Build_219. All three depend on the keys
        /// ThemeGradientStop1 to ThemeGradientStop3 being reachable from the supplied service
        /// provider when this method runs.
        /// </summary>
        public static object Build_233(IServiceProvider param)
        {
            var context = CreateContext(param);
            return (new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.0, 0.0, RelativeUnit.Relative),
                SpreadMethod = GradientSpreadMethod.Reflect,
                EndPoint = new RelativePoint(1.0, 1.0, RelativeUnit.Relative),
                GradientStops = 
                {
                    (new GradientStop
                    {
                        Offset = 0.0,
                        Color = ((Color)new StaticResourceExtension("ThemeGradientStop1").ProvideValue((IServiceProvider)context))
                    }),
                    (new GradientStop
                    {
                        Offset = 0.5,
                        Color = ((Color)new StaticResourceExtension("ThemeGradientStop2").ProvideValue((IServiceProvider)context))
                    }),
                    (new GradientStop
                    {
                        Offset = 1.0,
                        Color = ((Color)new StaticResourceExtension("ThemeGradientStop3").ProvideValue((IServiceProvider)context))
                    })
                }
            });
        }
    }
}
