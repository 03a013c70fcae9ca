/*
 * Builds the application's styles and resource tree at startup: PopulateFromXaml sets the starting
 * theme variant, adds the Fluent theme plus one more style, then fills a fresh ResourceDictionary
 * and assigns it to app.Resources. Every themed palette comes from CreateThemeDictionary, which
 * turns three gradient stop values and a set of deferred factories into a dictionary keyed by one
 * ThemeVariant, and PopulateFromXaml registers each result in ThemeDictionaries. The two methods
 * share the ThemeValueKeys array: CreateThemeDictionary pairs its names with the themeValues array
 * by position, so every caller's array must line up with it. Apart from the gradient stops,
 * entries are registered through AddDeferred, so their factories run when a resource is first
 * looked up, not during this setup.
 */
#nullable enable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using ShowerManager3.Themes;
using DeferredFactory = System.Func<System.IServiceProvider?, object?>;

namespace ShowerManager3
{
    public partial class App : Application
    {
        /// <summary>
        /// Resource names filled from each theme's themeValues array, in this order: entry i of
        /// that array is stored under ThemeValueKeys[i]. Its 13 names fix how many factories every
        /// caller must pass, and reordering, adding or removing a name here changes which factory
        /// lands under which key in every theme at once.
        /// </summary>
        private static readonly string[] ThemeValueKeys =
        {
            "PrimaryColor",
            "PrimaryAccentColor",
            "SecondaryAccentColor",
            "PrimaryBgColor",
            "SecondaryBgColor",
            "PrimaryFontColor",
            "PrimaryAccentFont",
            "SecondaryAccentFont",
            "FirstWarningColor",
            "SecondWarningColor",
            "ThirdWarningColor",
            "ThemeGradientBrush",
            "ThemeGradientBrushMirrored",
        };

        /// <summary>
        /// Runs the whole setup for the given app in a fixed order: the theme variant, then styles,
        /// then the resource tree, which is assigned only once it is complete.
        /// </summary>
        private static void PopulateFromXaml(IServiceProvider serviceProvider, App app)
        {
            // Picks the themed dictionary that answers resource lookups when the app starts.
            // ThemeCatalog.Main is also registered below, so the starting variant has a full set
            // of themed entries.
            app.RequestedThemeVariant = ThemeCatalog.Main;
            // Fluent is added first. In Avalonia's Styles collection, later entries win where they
            // set the same property, so the style added on the next line can override Fluent's
            // defaults.
            app.Styles.Add(new FluentTheme(serviceProvider));
            // The incoming provider is wrapped by CreateRootServiceProviderV3 before being passed
            // on, and the returned object is cast to IStyle. A result of any other type makes the
            // cast throw InvalidCastException, which stops setup before any resources are
            // assigned.
            app.Styles.Add((IStyle)CompiledAvaloniaXaml.dz.bro(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(serviceProvider)));

            var resources = new ResourceDictionary();
            // Count is zero on a new dictionary, so this reserves room for the two font entries
            // added at the end. Themed entries go into ThemeDictionaries and are not part of this
            // count.
            resources.EnsureCapacity(resources.Count + 2);
            // Alias for the per-variant table. Each Add below maps one ThemeVariant to a
            // dictionary built by CreateThemeDictionary, and the table holds one entry per variant
            // key.
            var themes = resources.ThemeDictionaries;

            // Main shows the shape every theme call follows: three stop values, a logo factory, an
            // optional pair of legend factories (text first, background second), and thirteen
            // value factories matched to ThemeValueKeys by position.
            themes.Add(ThemeCatalog.Main, CreateThemeDictionary(ThemeCatalog.Main,
                4285071376u, 4278225919u, 4285071376u,
                XamlClosure_1.Build_1,
                new DeferredFactory[] { XamlClosure_1.Build_2, XamlClosure_1.Build_3 },
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_4, XamlClosure_1.Build_5, XamlClosure_1.Build_6, XamlClosure_1.Build_7,
                    XamlClosure_1.Build_8, XamlClosure_1.Build_9, XamlClosure_1.Build_10, XamlClosure_1.Build_11,
                    XamlClosure_1.Build_12, XamlClosure_1.Build_13, XamlClosure_1.Build_14, XamlClosure_1.Build_15,
                    XamlClosure_1.Build_16,
                }));

            // Dark and Light use Avalonia's built-in ThemeVariant keys rather than ThemeCatalog
            // ones, so these two dictionaries are the ones found when the requested variant is
            // Avalonia's own Dark or Light.
            themes.Add(ThemeVariant.Dark, CreateThemeDictionary(ThemeVariant.Dark,
                4278190080u, 4282400832u, 4278190080u,
                XamlClosure_1.Build_17,
                new DeferredFactory[] { XamlClosure_1.Build_18, XamlClosure_1.Build_19 },
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_20, XamlClosure_1.Build_21, XamlClosure_1.Build_22, XamlClosure_1.Build_23,
                    XamlClosure_1.Build_24, XamlClosure_1.Build_25, XamlClosure_1.Build_26, XamlClosure_1.Build_27,
                    XamlClosure_1.Build_28, XamlClosure_1.Build_29, XamlClosure_1.Build_30, XamlClosure_1.Build_31,
                    XamlClosure_1.Build_32,
                }));

            themes.Add(ThemeVariant.Light, CreateThemeDictionary(ThemeVariant.Light,
                uint.MaxValue, 4287664272u, uint.MaxValue,
                XamlClosure_1.Build_33,
                new DeferredFactory[] { XamlClosure_1.Build_34, XamlClosure_1.Build_35 },
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_36, XamlClosure_1.Build_37, XamlClosure_1.Build_38, XamlClosure_1.Build_39,
                    XamlClosure_1.Build_40, XamlClosure_1.Build_41, XamlClosure_1.Build_42, XamlClosure_1.Build_43,
                    XamlClosure_1.Build_44, XamlClosure_1.Build_45, XamlClosure_1.Build_46, XamlClosure_1.Build_47,
                    XamlClosure_1.Build_48,
                }));

            // America passes null for the legend pair, so its dictionary has no LegendTextPaint or
            // LegendBgPaint entry. Its value array is not in numeric order, and pairing follows
            // position rather than the number in the name. Build_59 and Build_60 sit at positions
            // 6 and 7, so they are stored as PrimaryAccentFont and SecondaryAccentFont, while
            // Build_56 to Build_58 become the three warning colors.
            themes.Add(ThemeCatalog.America, CreateThemeDictionary(ThemeCatalog.America,
                4294901760u, uint.MaxValue, 4278190335u,
                XamlClosure_1.Build_49,
                null,
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_50, XamlClosure_1.Build_51, XamlClosure_1.Build_52, XamlClosure_1.Build_53,
                    XamlClosure_1.Build_54, XamlClosure_1.Build_55, XamlClosure_1.Build_59, XamlClosure_1.Build_60,
                    XamlClosure_1.Build_56, XamlClosure_1.Build_57, XamlClosure_1.Build_58, XamlClosure_1.Build_61,
                    XamlClosure_1.Build_62,
                }));

            themes.Add(ThemeCatalog.Meldenex, CreateThemeDictionary(ThemeCatalog.Meldenex,
                4294944000u, 4288368640u, 4294944000u,
                XamlClosure_1.Build_63,
                null,
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_64, XamlClosure_1.Build_65, XamlClosure_1.Build_66, XamlClosure_1.Build_67,
                    XamlClosure_1.Build_68, XamlClosure_1.Build_69, XamlClosure_1.Build_70, XamlClosure_1.Build_71,
                    XamlClosure_1.Build_72, XamlClosure_1.Build_73, XamlClosure_1.Build_74, XamlClosure_1.Build_75,
                    XamlClosure_1.Build_76,
                }));

            // CherryVanilla supplies the legend pair. The variants built with a pair are Main,
            // Dark, Light, CherryVanilla, ShowerNoir and Frosted, and all others get a 17-entry
            // dictionary.
            themes.Add(ThemeCatalog.CherryVanilla, CreateThemeDictionary(ThemeCatalog.CherryVanilla,
                4294901760u, uint.MaxValue, 4294901760u,
                XamlClosure_1.Build_77,
                new DeferredFactory[] { XamlClosure_1.Build_78, XamlClosure_1.Build_79 },
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_80, XamlClosure_1.Build_81, XamlClosure_1.Build_82, XamlClosure_1.Build_83,
                    XamlClosure_1.Build_84, XamlClosure_1.Build_85, XamlClosure_1.Build_86, XamlClosure_1.Build_87,
                    XamlClosure_1.Build_88, XamlClosure_1.Build_89, XamlClosure_1.Build_90, XamlClosure_1.Build_91,
                    XamlClosure_1.Build_92,
                }));

            // Halloween repeats Meldenex's three stop values, as Creamsicle does below, so these
            // variants differ only through their factories.
            themes.Add(ThemeCatalog.Halloween, CreateThemeDictionary(ThemeCatalog.Halloween,
                4294944000u, 4288368640u, 4294944000u,
                XamlClosure_1.Build_93,
                null,
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_94, XamlClosure_1.Build_95, XamlClosure_1.Build_96, XamlClosure_1.Build_97,
                    XamlClosure_1.Build_98, XamlClosure_1.Build_99, XamlClosure_1.Build_100, XamlClosure_1.Build_101,
                    XamlClosure_1.Build_102, XamlClosure_1.Build_103, XamlClosure_1.Build_104, XamlClosure_1.Build_105,
                    XamlClosure_1.Build_106,
                }));

            // ShowerNoir passes one value for all three stops, so its ThemeGradientStop1 to
            // ThemeGradientStop3 entries are equal colors.
            themes.Add(ThemeCatalog.ShowerNoir, CreateThemeDictionary(ThemeCatalog.ShowerNoir,
                4278190080u, 4278190080u, 4278190080u,
                XamlClosure_1.Build_107,
                new DeferredFactory[] { XamlClosure_1.Build_108, XamlClosure_1.Build_109 },
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_110, XamlClosure_1.Build_111, XamlClosure_1.Build_112, XamlClosure_1.Build_113,
                    XamlClosure_1.Build_114, XamlClosure_1.Build_115, XamlClosure_1.Build_116, XamlClosure_1.Build_117,
                    XamlClosure_1.Build_118, XamlClosure_1.Build_119, XamlClosure_1.Build_120, XamlClosure_1.Build_121,
                    XamlClosure_1.Build_122,
                }));

            themes.Add(ThemeCatalog.Ocean, CreateThemeDictionary(ThemeCatalog.Ocean,
                4278239231u, 4278190335u, 4278239231u,
                XamlClosure_1.Build_123,
                null,
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_124, XamlClosure_1.Build_125, XamlClosure_1.Build_126, XamlClosure_1.Build_127,
                    XamlClosure_1.Build_128, XamlClosure_1.Build_129, XamlClosure_1.Build_130, XamlClosure_1.Build_131,
                    XamlClosure_1.Build_132, XamlClosure_1.Build_133, XamlClosure_1.Build_134, XamlClosure_1.Build_135,
                    XamlClosure_1.Build_136,
                }));

            themes.Add(ThemeCatalog.RedAlert, CreateThemeDictionary(ThemeCatalog.RedAlert,
                4294901760u, 4278190080u, 4294901760u,
                XamlClosure_1.Build_137,
                null,
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_138, XamlClosure_1.Build_139, XamlClosure_1.Build_140, XamlClosure_1.Build_141,
                    XamlClosure_1.Build_142, XamlClosure_1.Build_143, XamlClosure_1.Build_144, XamlClosure_1.Build_145,
                    XamlClosure_1.Build_146, XamlClosure_1.Build_147, XamlClosure_1.Build_148, XamlClosure_1.Build_149,
                    XamlClosure_1.Build_150,
                }));

            themes.Add(ThemeCatalog.Sonic, CreateThemeDictionary(ThemeCatalog.Sonic,
                4278190335u, uint.MaxValue, 4278190335u,
                XamlClosure_1.Build_151,
                null,
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_152, XamlClosure_1.Build_153, XamlClosure_1.Build_154, XamlClosure_1.Build_155,
                    XamlClosure_1.Build_156, XamlClosure_1.Build_157, XamlClosure_1.Build_158, XamlClosure_1.Build_159,
                    XamlClosure_1.Build_160, XamlClosure_1.Build_161, XamlClosure_1.Build_162, XamlClosure_1.Build_163,
                    XamlClosure_1.Build_164,
                }));

            themes.Add(ThemeCatalog.Sunset, CreateThemeDictionary(ThemeCatalog.Sunset,
                4294901760u, 4294937600u, 4294901760u,
                XamlClosure_1.Build_165,
                null,
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_166, XamlClosure_1.Build_167, XamlClosure_1.Build_168, XamlClosure_1.Build_169,
                    XamlClosure_1.Build_170, XamlClosure_1.Build_171, XamlClosure_1.Build_172, XamlClosure_1.Build_173,
                    XamlClosure_1.Build_174, XamlClosure_1.Build_175, XamlClosure_1.Build_176, XamlClosure_1.Build_177,
                    XamlClosure_1.Build_178,
                }));

            themes.Add(ThemeCatalog.Sunflower, CreateThemeDictionary(ThemeCatalog.Sunflower,
                4294967040u, 4285098240u, 4294967040u,
                XamlClosure_1.Build_179,
                null,
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_180, XamlClosure_1.Build_181, XamlClosure_1.Build_182, XamlClosure_1.Build_183,
                    XamlClosure_1.Build_184, XamlClosure_1.Build_185, XamlClosure_1.Build_186, XamlClosure_1.Build_187,
                    XamlClosure_1.Build_188, XamlClosure_1.Build_189, XamlClosure_1.Build_190, XamlClosure_1.Build_191,
                    XamlClosure_1.Build_192,
                }));

            themes.Add(ThemeCatalog.Terminal, CreateThemeDictionary(ThemeCatalog.Terminal,
                4278190080u, 4278215680u, 4278190080u,
                XamlClosure_1.Build_193,
                null,
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_194, XamlClosure_1.Build_195, XamlClosure_1.Build_196, XamlClosure_1.Build_197,
                    XamlClosure_1.Build_198, XamlClosure_1.Build_199, XamlClosure_1.Build_200, XamlClosure_1.Build_201,
                    XamlClosure_1.Build_202, XamlClosure_1.Build_203, XamlClosure_1.Build_204, XamlClosure_1.Build_205,
                    XamlClosure_1.Build_206,
                }));

            themes.Add(ThemeCatalog.Austin, CreateThemeDictionary(ThemeCatalog.Austin,
                4278190335u, 4278222848u, 4294967040u,
                XamlClosure_1.Build_207,
                null,
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_208, XamlClosure_1.Build_209, XamlClosure_1.Build_210, XamlClosure_1.Build_211,
                    XamlClosure_1.Build_212, XamlClosure_1.Build_213, XamlClosure_1.Build_214, XamlClosure_1.Build_215,
                    XamlClosure_1.Build_216, XamlClosure_1.Build_217, XamlClosure_1.Build_218, XamlClosure_1.Build_219,
                    XamlClosure_1.Build_220,
                }));

            themes.Add(ThemeCatalog.Candy, CreateThemeDictionary(ThemeCatalog.Candy,
                4294902009u, uint.MaxValue, 4294902009u,
                XamlClosure_1.Build_221,
                null,
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_222, XamlClosure_1.Build_223, XamlClosure_1.Build_224, XamlClosure_1.Build_225,
                    XamlClosure_1.Build_226, XamlClosure_1.Build_227, XamlClosure_1.Build_228, XamlClosure_1.Build_229,
                    XamlClosure_1.Build_230, XamlClosure_1.Build_231, XamlClosure_1.Build_232, XamlClosure_1.Build_233,
                    XamlClosure_1.Build_234,
                }));

            themes.Add(ThemeCatalog.Torvedor, CreateThemeDictionary(ThemeCatalog.Torvedor,
                4294902009u, 4278208511u, 4294902009u,
                XamlClosure_1.Build_235,
                null,
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_236, XamlClosure_1.Build_237, XamlClosure_1.Build_238, XamlClosure_1.Build_239,
                    XamlClosure_1.Build_240, XamlClosure_1.Build_241, XamlClosure_1.Build_242, XamlClosure_1.Build_243,
                    XamlClosure_1.Build_244, XamlClosure_1.Build_245, XamlClosure_1.Build_246, XamlClosure_1.Build_247,
                    XamlClosure_1.Build_248,
                }));

            themes.Add(ThemeCatalog.Creamsicle, CreateThemeDictionary(ThemeCatalog.Creamsicle,
                4294944000u, 4288368640u, 4294944000u,
                XamlClosure_1.Build_249,
                null,
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_250, XamlClosure_1.Build_251, XamlClosure_1.Build_252, XamlClosure_1.Build_253,
                    XamlClosure_1.Build_254, XamlClosure_1.Build_255, XamlClosure_1.Build_256, XamlClosure_1.Build_257,
                    XamlClosure_1.Build_258, XamlClosure_1.Build_259, XamlClosure_1.Build_260, XamlClosure_1.Build_261,
                    XamlClosure_1.Build_262,
                }));

            themes.Add(ThemeCatalog.Forest, CreateThemeDictionary(ThemeCatalog.Forest,
                4278219554u, 4286728960u, 4278219554u,
                XamlClosure_1.Build_263,
                null,
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_264, XamlClosure_1.Build_265, XamlClosure_1.Build_266, XamlClosure_1.Build_267,
                    XamlClosure_1.Build_268, XamlClosure_1.Build_269, XamlClosure_1.Build_270, XamlClosure_1.Build_271,
                    XamlClosure_1.Build_272, XamlClosure_1.Build_273, XamlClosure_1.Build_274, XamlClosure_1.Build_275,
                    XamlClosure_1.Build_276,
                }));

            // Frosted passes the same three stop values as Light and also supplies a legend pair,
            // so the two differ only through the factories they hand over.
            themes.Add(ThemeCatalog.Frosted, CreateThemeDictionary(ThemeCatalog.Frosted,
                uint.MaxValue, 4287664272u, uint.MaxValue,
                XamlClosure_1.Build_277,
                new DeferredFactory[] { XamlClosure_1.Build_278, XamlClosure_1.Build_279 },
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_280, XamlClosure_1.Build_281, XamlClosure_1.Build_282, XamlClosure_1.Build_283,
                    XamlClosure_1.Build_284, XamlClosure_1.Build_285, XamlClosure_1.Build_286, XamlClosure_1.Build_287,
                    XamlClosure_1.Build_288, XamlClosure_1.Build_289, XamlClosure_1.Build_290, XamlClosure_1.Build_291,
                    XamlClosure_1.Build_292,
                }));

            themes.Add(ThemeCatalog.Golden, CreateThemeDictionary(ThemeCatalog.Golden,
                4294943744u, uint.MaxValue, 4294943744u,
                XamlClosure_1.Build_293,
                null,
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_294, XamlClosure_1.Build_295, XamlClosure_1.Build_296, XamlClosure_1.Build_297,
                    XamlClosure_1.Build_298, XamlClosure_1.Build_299, XamlClosure_1.Build_300, XamlClosure_1.Build_301,
                    XamlClosure_1.Build_302, XamlClosure_1.Build_303, XamlClosure_1.Build_304, XamlClosure_1.Build_305,
                    XamlClosure_1.Build_306,
                }));

            themes.Add(ThemeCatalog.Watermelon, CreateThemeDictionary(ThemeCatalog.Watermelon,
                4278240000u, 4294902009u, 4278240000u,
                XamlClosure_1.Build_307,
                null,
                new DeferredFactory[]
                {
                    XamlClosure_1.Build_308, XamlClosure_1.Build_309, XamlClosure_1.Build_310, XamlClosure_1.Build_311,
                    XamlClosure_1.Build_312, XamlClosure_1.Build_313, XamlClosure_1.Build_314, XamlClosure_1.Build_315,
                    XamlClosure_1.Build_316, XamlClosure_1.Build_317, XamlClosure_1.Build_318, XamlClosure_1.Build_319,
                    XamlClosure_1.Build_320,
                }));

            // The two font entries live in the top-level dictionary rather than in any theme, so
            // lookups find them whichever variant is active. Like the themed values, they are
            // built on first use.
            resources.AddDeferred("FontAwesome", XamlClosure_1.Build_321);
            resources.AddDeferred("FontAwesomeBrands", XamlClosure_1.Build_322);

            // Replaces whatever Resources instance the app held before, rather than merging into
            // it.
            app.Resources = resources;
        }

        /// <summary>
        /// Builds one variant's dictionary. legendPaints may be null, but when given it must hold
        /// at least two factories. themeValues must hold at least ThemeValueKeys.Length (13)
        /// factories or the loop throws IndexOutOfRangeException, and any extra entries are
        /// ignored. The stop values are converted to colors immediately, while every other entry is
        /// deferred.
        /// </summary>
        private static ResourceDictionary CreateThemeDictionary(
            ThemeVariant variant,
            uint gradientStop1,
            uint gradientStop2,
            uint gradientStop3,
            DeferredFactory appLogo,
            DeferredFactory[]? legendPaints,
            DeferredFactory[] themeValues)
        {
            var dictionary = new ResourceDictionary();
            // Reserves exactly the entries added below: one logo, three stops and thirteen values
            // make 17, and the two legend paints raise it to 19. Count is zero here, so the sum is
            // the final size.
            dictionary.EnsureCapacity(dictionary.Count + (legendPaints == null ? 17 : 19));
            ((IThemeVariantProvider)dictionary).Key = variant;

            // The logo factory runs on the first lookup of AppLogo, so a theme's logo is created
            // only if something asks for it while that variant is in use.
            dictionary.AddDeferred("AppLogo", appLogo);
            // Color.FromUInt32 reads the value as packed ARGB, with alpha in the top byte. The
            // stops are stored as Color values, unlike the deferred entries, which hold whatever
            // their factories return.
            dictionary.Add("ThemeGradientStop1", Color.FromUInt32(gradientStop1));
            dictionary.Add("ThemeGradientStop2", Color.FromUInt32(gradientStop2));
            dictionary.Add("ThemeGradientStop3", Color.FromUInt32(gradientStop3));

            // When null, both legend keys are left out of this variant's dictionary rather than
            // stored with a null value.
            if (legendPaints != null)
            {
                // Index 0 is always the text paint and index 1 the background, so callers must
                // pass them in that order.
                dictionary.AddDeferred("LegendTextPaint", legendPaints[0]);
                dictionary.AddDeferred("LegendBgPaint", legendPaints[1]);
            }

            // The loop bound comes from ThemeValueKeys, not themeValues, so the key list decides
            // how many factories are read. For example, with 13 keys, i runs from 0 to 12 and
            // themeValues[12] is stored as ThemeGradientBrushMirrored.
            for (int i = 0; i < ThemeValueKeys.Length; i++)
            {
                // None of the thirteen names equals AppLogo, a stop key or a legend key, so each
                // entry gets its own slot and the final count matches the capacity reserved above.
                dictionary.AddDeferred(ThemeValueKeys[i], themeValues[i]);
            }

            // The caller stores this under the same variant passed in, which matches the Key
            // already set on the dictionary itself.
            return dictionary;
        }
    }
}
