/*
 * Sets up the wallet's visual theme and then starts the wallet itself. Initialize fills the
 * application resources with a light colour palette. It registers brush and font factories that
 * build their values on first lookup, then adds the Fluent theme and a long run of class-keyed
 * styles for text, buttons, bordered surfaces, chips and a sidebar list. Most colour and font
 * setters fetch their value through FindResource, so the resource dictionary has to be installed
 * before any style is built. OnFrameworkInitializationCompleted then creates WalletServices under
 * the classic desktop lifetime, ties its disposal to exit, decides whether the settings window
 * opens and passes on any command-line link.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Media;

namespace Calrizo.Wallet.Desktop;

public partial class App : Application
{
    public override void Initialize()
    {
        // Fixed application-level name, set at the very start of Initialize, before any resources,
        // styles or windows exist.
        Name = "Agent Wallet";

        // Only a light palette is defined below, so the variant is pinned to Light. Under Dark,
        // Fluent would switch its own defaults for anything these styles leave alone, while the
        // custom colours here would stay light.
        RequestedThemeVariant = ThemeVariant.Light;

        // These entries are Color values, not brushes. Several brush factories further down read
        // them back by key, so changing a colour here also changes its brush. The SystemAccent
        // entries repeat the signal colours as literals: SystemAccentColor equals SignalDeepColor
        // and Dark1 equals SignalDarkColor. Editing a Signal colour therefore does not move
        // Fluent's accent unless the matching line is edited too.
        var resources = new ResourceDictionary
        {
            ["SignColor"]       = Color.FromUInt32(0xFF1C2F73),
            ["SignalColor"]      = Color.FromUInt32(0xFFE8552E),
            ["SignalDeepColor"]  = Color.FromUInt32(0xFFC8401C),
            ["SignalDarkColor"]  = Color.FromUInt32(0xFFA93514),
            ["InkColor"]         = Color.FromUInt32(0xFF13151B),
            ["Ink2Color"]        = Color.FromUInt32(0xFF3C4150),
            ["MutedColor"]       = Color.FromUInt32(0xFF5A6070),
            ["RuleColor"]        = Color.FromUInt32(0xFFC6CBD5),
            ["WinBarColor"]      = Color.FromUInt32(0xFFF2F3F6),
            ["WinRuleColor"]     = Color.FromUInt32(0xFFDDE1E8),
            ["FieldColor"]       = Color.FromUInt32(0xFFF4F5F8),
            ["ConcourseColor"]   = Color.FromUInt32(0xFFE7E9ED),
            // Fluent accent overrides.
            ["SystemAccentColor"]       = Color.FromUInt32(0xFFC8401C),
            ["SystemAccentColorDark1"]  = Color.FromUInt32(0xFFA93514),
            ["SystemAccentColorDark2"]  = Color.FromUInt32(0xFF8F2D11),
            ["SystemAccentColorDark3"]  = Color.FromUInt32(0xFF74240E),
            ["SystemAccentColorLight1"] = Color.FromUInt32(0xFFD8603F),
            ["SystemAccentColorLight2"] = Color.FromUInt32(0xFFE47F62),
            ["SystemAccentColorLight3"] = Color.FromUInt32(0xFFEF9F86),
        };
        // A deferred entry stores a factory instead of a value, and Avalonia calls it when the key
        // is first looked up, not here. The factories that call Paint(string) read the Color
        // entries above through App.Resources. That only works because the first lookup happens
        // after the assignment at the end of this block.
        resources.AddDeferred("Sign", BuildSign);
        resources.AddDeferred("SignHover", BuildSignHover);
        resources.AddDeferred("SignMuted", BuildSignMuted);
        resources.AddDeferred("Signal", BuildSignal);
        resources.AddDeferred("SignalDeep", BuildSignalDeep);
        resources.AddDeferred("SignalDark", BuildSignalDark);
        resources.AddDeferred("Ink", BuildInk);
        resources.AddDeferred("Ink2", BuildInk2);
        resources.AddDeferred("Muted", BuildMuted);
        resources.AddDeferred("Rule", BuildRule);
        resources.AddDeferred("WinBar", BuildWinBar);
        resources.AddDeferred("WinRule", BuildWinRule);
        resources.AddDeferred("Field", BuildField);
        resources.AddDeferred("Enamel", BuildEnamel);
        resources.AddDeferred("Concourse", BuildConcourse);
        resources.AddDeferred("ChipGrey", BuildChipGrey);
        resources.AddDeferred("BadgeGrey", BuildBadgeGrey);
        resources.AddDeferred("DenyBorder", BuildDenyBorder);
        resources.AddDeferred("Outline", BuildOutline);
        resources.AddDeferred("Body", BuildBody);
        resources.AddDeferred("SignFace", BuildSignFace);
        resources.AddDeferred("Mono", BuildMono);
        // This assignment must come before the first FindResource call below. FindResource
        // searches the application's Resources, that lookup is what runs the deferred factories,
        // and those factories read this same dictionary again for their colour.
        Resources = resources;

        // Fluent is added first so every custom style sits after it in the collection. When two
        // matching styles set the same property at equal priority, the later one wins, and that is
        // how the styles below override Fluent's defaults.
        Styles.Add(new FluentTheme());
        // Base text settings for every window: the Body face, size 15 and the Ink foreground.
        // These are inherited properties, so any text inside a window that has no class of its own
        // takes them. The TextBlock classes below only replace the values they set.
        Styles.Add(new Style(x => x.OfType<Window>())
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty,
                    this.FindResource("Body")!),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty,   15.0),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                    this.FindResource("Ink")!),
            }
        });

        // ---- Concourse type styles ---------------------------------------
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("h1"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, this.FindResource("SignFace")!),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.FontSizeProperty, 24.0),
            }
        });
        // h2 uses the same SignFace and SemiBold weight as h1, at 18 instead of 24; size is the
        // only difference between the two.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("h2"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, this.FindResource("SignFace")!),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.FontSizeProperty, 18.0),
            }
        });
        // host is larger and heavier than h2 (21, Bold) and sets no foreground, so it keeps
        // whatever foreground it inherits.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("host"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, this.FindResource("SignFace")!),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.FontSizeProperty, 21.0),
            }
        });
        // The monospaced counterpart of host uses the Mono face, Bold, at 18. It sets Ink
        // explicitly, so it stays Ink even inside a parent whose inherited foreground is
        // different.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("hostmono"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, this.FindResource("Mono")!),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.FontSizeProperty, 18.0),
                new Setter(TextBlock.ForegroundProperty, this.FindResource("Ink")!),
            }
        });
        // figure uses SignFace, Bold, at 17. Like host, it leaves the foreground to inheritance.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("figure"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, this.FindResource("SignFace")!),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.FontSizeProperty, 17.0),
            }
        });
        // label sets no font family, so it keeps the inherited Body face. Only the weight, a 14
        // size and the softer Ink2 colour change.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.FontSizeProperty, 14.0),
                new Setter(TextBlock.ForegroundProperty, this.FindResource("Ink2")!),
            }
        });
        // strong sets weight only and is meant to combine with other classes. For example, classes
        // "muted strong" give Muted-coloured 13.5 SemiBold text.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("strong"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            }
        });
        // muted changes colour and size together: Muted foreground at 13.5.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("muted"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, this.FindResource("Muted")!),
                new Setter(TextBlock.FontSizeProperty, 13.5),
            }
        });
        // small sets only the size. It is added after muted, so a TextBlock carrying both classes
        // ends up at 12, not 13.5, because the later style wins.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("small"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12.0),
            }
        });
        // mono text is small (11.5) and drawn in the Sign colour, not Ink. The TextBox style that
        // follows copies these three values so edited values match displayed ones.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("mono"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, this.FindResource("Mono")!),
                new Setter(TextBlock.FontSizeProperty, 11.5),
                new Setter(TextBlock.ForegroundProperty, this.FindResource("Sign")!),
            }
        });
        // A TextBox with the mono class shows its value in mono.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("mono"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty,
                    this.FindResource("Mono")!),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty, 11.5),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                    this.FindResource("Sign")!),
            }
        });
        // TextBlock does not wrap by default. Text needs this class to break across lines, and it
        // still needs a bounded width from its layout to have somewhere to wrap.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("wrap"))
        {
            Setters =
            {
                new Setter(TextBlock.TextWrappingProperty, Avalonia.Media.TextWrapping.Wrap),
            }
        });
        // Applies to every Button, including those with none of the classes below. The hand cursor
        // comes only from here. The 16x9 padding is replaced by the small, square, close, link,
        // badge and iconbtn classes, which each set their own.
        Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty,
                    this.FindResource("Body")!),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty, 14.5),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, new Thickness(16, 9, 16, 9)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        // Filled primary button: SignalDeep background, white text, no border. This sets only the
        // Button's own properties; hover, pressed and disabled looks follow as separate styles on
        // the template's presenter.
        Styles.Add(new Style(x => x.OfType<Button>().Class("allow"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                    this.FindResource("SignalDeep")!),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty,
                    new Thickness(0)),
            }
        });
        // Fluent's Button template paints its hover and pressed looks directly on
        // PART_ContentPresenter. A background set on the Button itself would therefore be replaced
        // while the pointer is over it. Targeting that named part, after Fluent, keeps the custom
        // colour: on hover, SignalDeep darkens to SignalDark.
        Styles.Add(new Style(x => x.OfType<Button>().Class("allow").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, this.FindResource("SignalDark")!),
                new Setter(ContentPresenter.ForegroundProperty, Brushes.White),
            }
        });
        // Pressed reuses SignalDark, so pressing gives no further visual step beyond the hover
        // colour.
        Styles.Add(new Style(x => x.OfType<Button>().Class("allow").Class(":pressed")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, this.FindResource("SignalDark")!),
                new Setter(ContentPresenter.ForegroundProperty, Brushes.White),
            }
        });
        // A disabled allow button shows ChipGrey with Muted text instead of Fluent's own disabled
        // look, set on the same template part.
        Styles.Add(new Style(x => x.OfType<Button>().Class("allow").Class(":disabled")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, this.FindResource("ChipGrey")!),
                new Setter(ContentPresenter.ForegroundProperty, this.FindResource("Muted")!),
            }
        });
        // Secondary button: white fill, Ink text and a 1-wide DenyBorder outline, the reverse of
        // the filled allow button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("deny"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, Brushes.White),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, this.FindResource("Ink")!),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty, this.FindResource("DenyBorder")!),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            }
        });
        // Keeps the background white on hover, overriding Fluent's hover fill, so the only hover
        // change is the border darkening from DenyBorder to Ink2.
        Styles.Add(new Style(x => x.OfType<Button>().Class("deny").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.White),
                new Setter(ContentPresenter.BorderBrushProperty, this.FindResource("Ink2")!),
                new Setter(ContentPresenter.ForegroundProperty, this.FindResource("Ink")!),
            }
        });
        // Pressed fills with the Field grey and keeps the Ink2 border from hover. No foreground is
        // set here, so the pressed state sets no text colour of its own.
        Styles.Add(new Style(x => x.OfType<Button>().Class("deny").Class(":pressed")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, this.FindResource("Field")!),
                new Setter(ContentPresenter.BorderBrushProperty, this.FindResource("Ink2")!),
            }
        });
        // Tinted button: an opaque fixed tint literal as fill (not a palette entry), SignalDeep
        // text and a 1.5-wide Signal border.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tint"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFFFF1EA)),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, this.FindResource("SignalDeep")!),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty, this.FindResource("Signal")!),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty,
                    new Thickness(1.5)),
            }
        });
        // On hover the tint becomes a solid Signal fill with white text. The border is also set to
        // Signal, so edge and fill share one colour.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tint").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, this.FindResource("Signal")!),
                new Setter(ContentPresenter.BorderBrushProperty, this.FindResource("Signal")!),
                new Setter(ContentPresenter.ForegroundProperty, Brushes.White),
            }
        });
        // Pressed goes one step darker than hover, to SignalDark for both fill and border, with
        // the text kept white.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tint").Class(":pressed")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, this.FindResource("SignalDark")!),
                new Setter(ContentPresenter.BorderBrushProperty, this.FindResource("SignalDark")!),
                new Setter(ContentPresenter.ForegroundProperty, Brushes.White),
            }
        });
        // Icon-only button: the 00 alpha byte in 0x00FFFFFF makes the fill fully transparent, and
        // there is no border. With 4 padding and radius 6, only the icon shows until hover.
        Styles.Add(new Style(x => x.OfType<Button>().Class("iconbtn"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty,
                    new Thickness(0)),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,
                    new Thickness(4)),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
            }
        });
        // Hover gives icon buttons a Field-grey rounded backdrop on the template part, replacing
        // Fluent's hover fill.
        Styles.Add(new Style(x => x.OfType<Button>().Class("iconbtn").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, this.FindResource("Field")!),
            }
        });
        // Button variant filled with the Sign colour and white text. Selectors are type-specific,
        // so the Border style with the same class name further down does not affect it.
        Styles.Add(new Style(x => x.OfType<Button>().Class("manager"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, this.FindResource("Sign")!),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            }
        });
        // Hover shifts the fill to the fixed SignHover shade, keeping white text.
        Styles.Add(new Style(x => x.OfType<Button>().Class("manager").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, this.FindResource("SignHover")!),
                new Setter(ContentPresenter.ForegroundProperty, Brushes.White),
            }
        });

        // ---- Agent Wallet chrome ----------------------------------------
        Styles.Add(new Style(x => x.OfType<Button>().Class("small"))
        {
            Setters =
            {
                new Setter(Button.FontSizeProperty, 13.0),
                new Setter(Button.PaddingProperty, new Thickness(11, 6, 11, 6)),
            }
        });
        // Square button, content centered.
        Styles.Add(new Style(x => x.OfType<Button>().Class("square"))
        {
            Setters =
            {
                new Setter(Button.WidthProperty, 30.0),
                new Setter(Button.HeightProperty, 30.0),
                new Setter(Button.PaddingProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, Avalonia.Layout.HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, Avalonia.Layout.VerticalAlignment.Center),
            }
        });
        // Text-style button: transparent, borderless, tight 2x1 padding and Sign-coloured 13.5
        // text, so it reads as a link inside running text.
        Styles.Add(new Style(x => x.OfType<Button>().Class("link"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, new Thickness(2, 1, 2, 1)),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, this.FindResource("Sign")!),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty, 13.5),
            }
        });
        // Hover keeps the presenter transparent, replacing Fluent's hover fill, so the only
        // feedback is the text turning SignalDark.
        Styles.Add(new Style(x => x.OfType<Button>().Class("link").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(ContentPresenter.ForegroundProperty, this.FindResource("SignalDark")!),
            }
        });
        // Pressed repeats the hover setters, so pressing looks the same as hovering.
        Styles.Add(new Style(x => x.OfType<Button>().Class("link").Class(":pressed")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(ContentPresenter.ForegroundProperty, this.FindResource("SignalDark")!),
            }
        });
        // The underline needs both the link and under classes on the button. It is set on
        // TextBlock descendants, not on the button, because TextDecorations is a TextBlock
        // property.
        Styles.Add(new Style(x => x.OfType<Button>().Class("link").Class("under").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Underline),
            }
        });
        // Fixed 28x28 transparent button with its content centred and zero padding, drawn in Ink2.
        Styles.Add(new Style(x => x.OfType<Button>().Class("close"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.WidthProperty, 28.0),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.HeightProperty, 28.0),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, Avalonia.Layout.HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, Avalonia.Layout.VerticalAlignment.Center),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, this.FindResource("Ink2")!),
            }
        });
        // Hover gives the close button the same Field-grey backdrop as the icon buttons.
        Styles.Add(new Style(x => x.OfType<Button>().Class("close").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, this.FindResource("Field")!),
            }
        });
        // A borderless, unpadded and transparent button, so only its content is visible and it
        // takes up no more room than that content.
        Styles.Add(new Style(x => x.OfType<Button>().Class("badge"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                    new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty,
                    new Thickness(0)),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, new Thickness(0)),
            }
        });
        // Hover and pressed both keep the presenter transparent, so Fluent's state fill never
        // appears behind a badge.
        Styles.Add(new Style(x => x.OfType<Button>().Class("badge").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF)),
            }
        });
        // The badge's hover feedback is set on the Button instead: opacity 0.82 dims the whole
        // button and everything inside it.
        Styles.Add(new Style(x => x.OfType<Button>().Class("badge").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.82),
            }
        });
        // Pressed keeps the presenter transparent but sets no opacity, so while it is also hovered
        // the 0.82 dimming is what shows.
        Styles.Add(new Style(x => x.OfType<Button>().Class("badge").Class(":pressed")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty,
                    new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF)),
            }
        });

        // ---- Agent Wallet surfaces --------------------------------------
        Styles.Add(new Style(x => x.OfType<Border>().Class("popup"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFFFFFFF)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse(
                    "0 0 0 1 #1A13151B, 0 18 40 -16 #8C13151B, 0 6 14 -8 #4D13151B")),
                new Setter(Visual.ClipToBoundsProperty, false),
            }
        });
        // notice uses the same three-layer shadow layout as popup. Each entry reads offset-x,
        // offset-y, blur, spread, colour. The first (0 0 0 1) is an unblurred one-unit ring acting
        // as a hairline edge, and the negative spreads pull the two soft shadows inward so mostly
        // their lower part shows below the box. All three reuse Ink's RGB at lower alphas.
        // notice's ring alpha is 29 against popup's 1A, it sets no background and its corners are
        // 10 instead of 12.
        Styles.Add(new Style(x => x.OfType<Border>().Class("notice"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse(
                    "0 0 0 1 #2913151B, 0 18 40 -16 #8C13151B, 0 6 14 -8 #4D13151B")),
            }
        });
        // List row frame: a WinRule outline with radius 8 and slightly more bottom than top
        // padding (7 and 8).
        Styles.Add(new Style(x => x.OfType<Border>().Class("row"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, this.FindResource("WinRule")!),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Border.PaddingProperty, new Thickness(10, 7, 10, 8)),
            }
        });
        // Outer frame of a content block. ClipToBounds is off, so children are not clipped to its
        // rounded corners; blockhead rounds its own top corners to stay inside them.
        Styles.Add(new Style(x => x.OfType<Border>().Class("block"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, this.FindResource("WinRule")!),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Visual.ClipToBoundsProperty, false),
            }
        });
        // Header strip of a block: 40 high, WinBar fill by default, 10 side padding. The top
        // radius of 7 is block's 8 minus block's 1-unit border, so it follows the frame's inner
        // edge. The bottom corners are square where the header meets the body.
        Styles.Add(new Style(x => x.OfType<Border>().Class("blockhead"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, this.FindResource("WinBar")!),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(7, 7, 0, 0)),
                new Setter(Layoutable.HeightProperty, 40.0),
                new Setter(Decorator.PaddingProperty, new Thickness(10, 0, 10, 0)),
            }
        });
        // The kind-* classes recolour the header per kind. These styles come after the plain
        // blockhead style, so their background replaces WinBar on any header that carries both
        // classes.
        Styles.Add(new Style(x => x.OfType<Border>().Class("blockhead").Class("kind-text"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFD5E1F6)),
            }
        });
        // Header fill for a block carrying the kind-picture class, replacing WinBar the same way.
        Styles.Add(new Style(x => x.OfType<Border>().Class("blockhead").Class("kind-picture"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFF6D8D5)),
            }
        });
        // Header fill for a block carrying the kind-speech class, replacing WinBar the same way.
        Styles.Add(new Style(x => x.OfType<Border>().Class("blockhead").Class("kind-speech"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFD4ECDB)),
            }
        });
        // Title colour per kind. The TextBlock needs the headtitle class and must sit inside a
        // blockhead with the matching kind class. The header background and title pairs are
        // repeated as literals in the kind chip styles further down, so a colour change has to be
        // made in both places.
        Styles.Add(new Style(x => x.OfType<Border>().Class("blockhead").Class("kind-text").Descendant().OfType<TextBlock>().Class("headtitle"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFF1B3570)),
            }
        });
        // Title colour for kind-picture headers; its literal pairs with the kind-picture chip text
        // further down.
        Styles.Add(new Style(x => x.OfType<Border>().Class("blockhead").Class("kind-picture").Descendant().OfType<TextBlock>().Class("headtitle"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFF7F2424)),
            }
        });
        // Title colour for kind-speech headers; its literal pairs with the kind-speech chip text
        // further down.
        Styles.Add(new Style(x => x.OfType<Border>().Class("blockhead").Class("kind-speech").Descendant().OfType<TextBlock>().Class("headtitle"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFF1D5A35)),
            }
        });
        // Body background for each kind is set on block itself. A block and its blockhead each
        // need the kind class, otherwise body and header are coloured independently.
        Styles.Add(new Style(x => x.OfType<Border>().Class("block").Class("kind-text"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFF4F7FD)),
            }
        });
        // Body fill for kind-picture blocks; there is no kind-picture style for title text outside
        // the header.
        Styles.Add(new Style(x => x.OfType<Border>().Class("block").Class("kind-picture"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFFDF5F4)),
            }
        });
        // Body fill for kind-speech blocks, the last of the three kind body colours.
        Styles.Add(new Style(x => x.OfType<Border>().Class("block").Class("kind-speech"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFF3F9F5)),
            }
        });
        // Only the weight changes for this checkbox class; font, size and colour come from the
        // inherited window defaults.
        Styles.Add(new Style(x => x.OfType<CheckBox>().Class("headallow"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            }
        });
        // Inset field panel: Field fill, WinRule outline, radius 8 and 11x9 padding.
        Styles.Add(new Style(x => x.OfType<Border>().Class("field"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, this.FindResource("Field")!),
                new Setter(Border.BorderBrushProperty, this.FindResource("WinRule")!),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Border.PaddingProperty, new Thickness(11, 9, 11, 9)),
            }
        });
        // White card with the same WinRule outline as field and row, but rounder (10) and roomier
        // (16x14 padding).
        Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFFFFFFF)),
                new Setter(Border.BorderBrushProperty, this.FindResource("WinRule")!),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Border.PaddingProperty, new Thickness(16, 14, 16, 14)),
            }
        });
        // Field panel with only a left border, 3 wide, in the Sign colour. The Button style with
        // the same class name is unrelated, because each selector names its control type.
        Styles.Add(new Style(x => x.OfType<Border>().Class("manager"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, this.FindResource("Field")!),
                new Setter(Border.BorderBrushProperty, this.FindResource("Sign")!),
                // Leading edge accent stripe.
                new Setter(Border.BorderThicknessProperty, new Thickness(3, 0, 0, 0)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Border.PaddingProperty, new Thickness(11, 10, 11, 10)),
            }
        });
        // Solid Sign-coloured square with a small radius; it sets no size, so its content or
        // layout decides it.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tile"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, this.FindResource("Sign")!),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(5)),
            }
        });
        // A radius far larger than any chip's height gives pill-shaped ends. Chips centre
        // vertically so they line up with neighbouring text in a row.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(Decorator.PaddingProperty, new Thickness(9, 3, 9, 3)),
                new Setter(Border.BackgroundProperty, this.FindResource("ChipGrey")!),
                new Setter(Layoutable.VerticalAlignmentProperty, Avalonia.Layout.VerticalAlignment.Center),
            }
        });
        // Chip text is styled through descendant TextBlocks because Border has no foreground or
        // font properties of its own. Every chip's text is 12 SemiBold unless a variant below
        // overrides it.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12.0),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            }
        });
        // The orange variant swaps ChipGrey for SignalDeep; its text is turned white by the next
        // style.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("orange"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, this.FindResource("SignalDeep")!),
            }
        });
        // White text for orange chips; without it the text would keep the inherited Ink on a dark
        // fill.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("orange").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Brushes.White),
            }
        });
        // The ink variant is a dark Ink pill.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("ink"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, this.FindResource("Ink")!),
            }
        });
        // White text for ink chips, for the same reason as the orange variant.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("ink").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Brushes.White),
            }
        });
        // The kind chips reuse the blockhead header colours literal for literal (kind-text header
        // is also 0xFFD5E1F6), so a chip and a block header of the same kind match.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("kind-text"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFD5E1F6)),
            }
        });
        // kind-text chip text repeats the kind-text header title literal.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("kind-text").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFF1B3570)),
            }
        });
        // kind-picture chip fill repeats the kind-picture header literal.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("kind-picture"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFF6D8D5)),
            }
        });
        // kind-picture chip text repeats its header title literal.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("kind-picture").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFF7F2424)),
            }
        });
        // kind-speech chip fill repeats the kind-speech header literal.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("kind-speech"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFD4ECDB)),
            }
        });
        // kind-speech chip text repeats its header title literal.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("kind-speech").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFF1D5A35)),
            }
        });
        // A 24x24 box with the oversized radius becomes a white circle, sized for a short number
        // inside.
        Styles.Add(new Style(x => x.OfType<Border>().Class("number"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFFFFFFF)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(Layoutable.WidthProperty, 24.0),
                new Setter(Layoutable.HeightProperty, 24.0),
            }
        });
        // Number text is Bold 12.5 in Ink, set on the descendant TextBlock for the same reason as
        // chip text.
        Styles.Add(new Style(x => x.OfType<Border>().Class("number").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, this.FindResource("Ink")!),
                new Setter(TextBlock.FontSizeProperty, 12.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            }
        });
        // The allowed chip variant uses a fixed opaque literal fill rather than a palette colour.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("allowed"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFE2F2E7)),
            }
        });
        // Fixed literal text colour for allowed chips, paired with the fill above.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("allowed").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFF1D6B3A)),
            }
        });
        // The outline chip is transparent with a 1-wide Outline border. Because it is added after
        // the base chip style, this transparent fill replaces ChipGrey.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("outline"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(Border.BorderBrushProperty, this.FindResource("Outline")!),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            }
        });
        // Outline chip text uses Ink2 instead of the inherited Ink.
        Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("outline").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, this.FindResource("Ink2")!),
            }
        });
        // Tag chip: a 5px-radius Field chip.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tag"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, this.FindResource("Field")!),
                new Setter(Border.BorderBrushProperty, this.FindResource("WinRule")!),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(5)),
                new Setter(Decorator.PaddingProperty, new Thickness(6, 2, 6, 2)),
            }
        });
        // Horizontal divider drawn as a 1-high Border filled with WinRule, not as a border line;
        // it spans whatever width its layout gives it.
        Styles.Add(new Style(x => x.OfType<Border>().Class("rule"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 1.0),
                new Setter(Border.BackgroundProperty, this.FindResource("WinRule")!),
            }
        });

        // The sidebar list itself is transparent, so the surface behind it shows between items.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("sidebar"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                    new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFF)),
            }
        });
        // Items are inset 8 from the list edges and 2 from each other, with rounded corners, so
        // the hover and selection fills appear as separate rounded tiles.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("sidebar").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, new Thickness(12, 9, 12, 9)),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.MarginProperty, new Thickness(8, 2, 8, 2)),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty,
                    new CornerRadius(8)),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty, 14.5),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        // Presenter backgrounds in sidebar items fade over 120 ms instead of switching at once.
        // The transition lives on the template part because that is where the state styles below
        // set the background.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("sidebar").Descendant().OfType<ListBoxItem>()
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(Avalonia.Animation.Animatable.TransitionsProperty, new Avalonia.Animation.Transitions
                {
                    new Avalonia.Animation.BrushTransition
                    {
                        // Only the presenter's Background is animated; foreground and weight
                        // changes below still switch instantly.
                        Property = ContentPresenter.BackgroundProperty,
                        Duration = System.TimeSpan.FromMilliseconds(120)
                    }
                }),
            }
        });
        // Hover fill and Ink text for an unselected item, set on the template part so Fluent's own
        // hover fill is replaced.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("sidebar").Descendant().OfType<ListBoxItem>().Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFE1E5EE)),
                new Setter(ContentPresenter.ForegroundProperty, this.FindResource("Ink")!),
            }
        });
        // Pressed uses a slightly different fixed literal from hover and sets no foreground.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("sidebar").Descendant().OfType<ListBoxItem>().Class(":pressed")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFD3D8E4)),
            }
        });
        // The selected item gets a fixed literal fill, Sign-coloured text and SemiBold weight.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("sidebar").Descendant().OfType<ListBoxItem>().Class(":selected")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty,
                    new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFDBE2F7)),
                new Setter(ContentPresenter.ForegroundProperty, this.FindResource("Sign")!),
                new Setter(ContentPresenter.FontWeightProperty, FontWeight.SemiBold),
            }
        });
        // A selected item under the pointer matches hover, selected and this style at once. Coming
        // last, this style's background wins, so hovering a selected item shows its own shade
        // instead of the plain hover fill. It sets no weight, so SemiBold from the selected style
        // still applies.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("sidebar").Descendant().OfType<ListBoxItem>().Class(":selected").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty,
                    new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFCDD7F4)),
                new Setter(ContentPresenter.ForegroundProperty, this.FindResource("Sign")!),
            }
        });

        // Thin 6px progress bar with a Sign fill.
        Styles.Add(new Style(x => x.OfType<ProgressBar>().Class("meter"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, this.FindResource("Sign")!),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                    new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFE3E6EC)),
                new Setter(Layoutable.MinHeightProperty, 6.0),
                new Setter(Layoutable.HeightProperty, 6.0),
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty,
                    new CornerRadius(3)),
            }
        });
    }

    /// <summary>
    /// Starts the wallet: its services, the pipes and the tray. The settings window opens unless
    /// the start asked for the background, and always where no tray shows (it is then the only way
    /// in). A link given on the command line is followed once everything runs.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // Services start only under the classic desktop lifetime; any other lifetime skips the
        // wallet start and only reaches the base call.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The shutdown callback posts to the UI thread, so WalletServices can request a
            // shutdown from any thread and desktop.Shutdown still runs on the dispatcher.
            var services = new WalletServices(() => Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.Shutdown()), Program.Everywhere);
            // Disposal is tied to the lifetime's Exit event, so services are disposed when the
            // desktop lifetime ends, including after the posted shutdown above.
            desktop.Exit += (_, _) => services.Dispose();
            // Start receives the App, so it runs after the resources and styles from Initialize
            // are in place.
            services.Start(this);
            // The window stays closed only when both Background is set and ShowTrayIcon is true.
            // For example, Background true with no tray icon still opens settings, and Background
            // false always opens it. It always opens on the "sites" page.
            if (!Program.Background || !LinuxDesktop.ShowTrayIcon) services.Ui.OpenSettings("sites");
            // The link is followed only when one was given. The flag passed with it is true unless
            // the raw command-line arguments contain exactly "--no-user-activation".
            if (Program.LinkArgument is { } link)
                services.OpenLink(link, !Environment.GetCommandLineArgs().Contains("--no-user-activation"), handed: false);
        }
        // The base call comes last, after services have started and any window has been opened.
        base.OnFrameworkInitializationCompleted();
    }

    // ---- Theme factories ----------------------------------------------
    // The brushes with a *Color key are made from that colour, so they stay in step with it; the
    // rest are shades of the same palette. The three faces list a fallback for each system.
    private object? BuildSign(IServiceProvider? _) => Paint("SignColor");
    /// <summary>
    /// Fixed shades with no *Color entry; editing the palette dictionary does not move these.
    /// </summary>
    private object? BuildSignHover(IServiceProvider? _) => Paint(0xFF2B438F);
    private object? BuildSignMuted(IServiceProvider? _) => Paint(0xFF6E7CA8);
    private object? BuildSignal(IServiceProvider? _) => Paint("SignalColor");
    private object? BuildSignalDeep(IServiceProvider? _) => Paint("SignalDeepColor");
    private object? BuildSignalDark(IServiceProvider? _) => Paint("SignalDarkColor");
    private object? BuildInk(IServiceProvider? _) => Paint("InkColor");
    private object? BuildInk2(IServiceProvider? _) => Paint("Ink2Color");
    private object? BuildMuted(IServiceProvider? _) => Paint("MutedColor");
    private object? BuildRule(IServiceProvider? _) => Paint("RuleColor");
    private object? BuildWinBar(IServiceProvider? _) => Paint("WinBarColor");
    private object? BuildWinRule(IServiceProvider? _) => Paint("WinRuleColor");
    private object? BuildField(IServiceProvider? _) => Paint("FieldColor");
    /// <summary>
    /// Enamel is also a fixed shade with no matching *Color entry.
    /// </summary>
    private object? BuildEnamel(IServiceProvider? _) => Paint(0xFFFBFBFD);
    private object? BuildConcourse(IServiceProvider? _) => Paint("ConcourseColor");
    /// <summary>
    /// ChipGrey, BadgeGrey, DenyBorder and Outline are fixed literals too. ChipGrey serves both the
    /// default chip fill and the disabled allow button, so changing it affects both.
    /// </summary>
    private object? BuildChipGrey(IServiceProvider? _) => Paint(0xFFE4E7EC);
    private object? BuildBadgeGrey(IServiceProvider? _) => Paint(0xFF8A90A0);
    private object? BuildDenyBorder(IServiceProvider? _) => Paint(0xFFB9BFCA);
    private object? BuildOutline(IServiceProvider? _) => Paint(0xFFA3A9B6);
    /// <summary>
    /// Body reaches every window through the Window style. SignFace serves h1, h2, host and figure,
    /// and Mono serves the mono and hostmono classes. FontFamily takes the comma-separated names in
    /// order and uses the first one available.
    /// </summary>
    private object? BuildBody(IServiceProvider? _) => new FontFamily("Segoe UI, SF Pro Text, Noto Sans, DejaVu Sans");
    private object? BuildSignFace(IServiceProvider? _) => new FontFamily("Bahnschrift, SF Pro Display, Noto Sans, DejaVu Sans");
    private object? BuildMono(IServiceProvider? _) => new FontFamily("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono");

    /// <summary>
    /// Instance method because it reads App.Resources. The cast requires the entry to hold a Color,
    /// which every *Color key in the palette does. It is only reached from deferred factories,
    /// which run after Resources has been assigned.
    /// </summary>
    private IBrush Paint(string colorKey) => new Avalonia.Media.Immutable.ImmutableSolidColorBrush((Color)Resources[colorKey]!);
    /// <summary>
    /// Static overload for the fixed literals. It builds the same immutable brush type as the keyed
    /// overload, so every palette brush can be shared by all the styles that reference it.
    /// </summary>
    private static IBrush Paint(uint argb) => new Avalonia.Media.Immutable.ImmutableSolidColorBrush(argb);
}
