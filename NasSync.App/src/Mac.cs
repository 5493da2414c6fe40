/*
 * The macOS-like pieces every page builds from: the colours and brushes of App.xaml's theme
 * dictionaries (C, B, Tint, Wash, Edge, the tones), the text in its styles (Text, Secondary,
 * Bolded, Fitted, PathLines, which cut long names to their room), the controls (buttons, menus,
 * pop-ups, check boxes, fields, segmented pickers, switches' schedules) and the layout pieces
 * (lines, rows, cards, group boxes, the section cards of the pages with their buttons). Each call
 * makes new elements; nothing is shared between calls except the theme lookup. Colours follow the
 * App's appearance (Ui.Theme) at the moment of the call: the pages redraw when it changes.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using NasSync.App.Pages;
using NasSync.Core;
using NasSync.Core.Status;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;

namespace NasSync.App;

/// <summary>
/// The App's look: colours, text, controls and layout pieces in the macOS manner.
/// </summary>
public static class Mac
{
    /// <summary>
    /// Where a name too long for its room is cut.
    /// </summary>
    public enum Cut
    {
        /// <summary>At the end: "Long na…".</summary>
        End,

        /// <summary>In the middle, keeping both ends: "Long…name".</summary>
        Middle,

        /// <summary>In the folders of a path, keeping its last part whole: "C:\Us…\Project".</summary>
        Folder,
    }

    /// <summary>
    /// A section card's buttons: its main action, its on/off toggle, its log, and Cancel while it
    /// runs. An empty text leaves that button out.
    /// </summary>
    public sealed class CardButtons
    {
        /// <summary>The main action's words, such as "Mount Now".</summary>
        public string Action { get; set; } = "";

        /// <summary>Whether the main action can be clicked.</summary>
        public bool ActionEnabled { get; set; } = true;

        /// <summary>The toggle's words, such as "Stop Mounting".</summary>
        public string Toggle { get; set; } = "";

        /// <summary>True when the toggle turns the job on, which makes it the prominent one.</summary>
        public bool ToggleIsEnable { get; set; }

        /// <summary>What the main action does.</summary>
        public Action? OnAction { get; set; }

        /// <summary>What the toggle does.</summary>
        public Action? OnToggle { get; set; }

        /// <summary>Opens the section's log.</summary>
        public Action? OnLog { get; set; }

        /// <summary>Cancels the running job.</summary>
        public Action? OnCancel { get; set; }
    }

    /// <summary>
    /// The schedule intervals offered, in seconds.
    /// </summary>
    public static readonly int[] IntervalChoices = [60, 300, 600, 900, 1800, 3600, 7200, 14400, 43200, 86400];

    /// <summary>
    /// The glyphs (Segoe Fluent Icons) that stand for the SF Symbols names the code uses.
    /// </summary>
    private static readonly Dictionary<string, string> SymbolGlyphs = new()
    {
        ["server.rack"] = "\uE968", ["externaldrive.connected.to.line.below"] = "\uE8CE", ["internaldrive"] = "\uEDA2",
        ["folder"] = "\uE8B7", ["checkmark.circle.fill"] = "\uEC61", ["checkmark.circle"] = "\uE930",
        ["lock.fill"] = "\uE72E", ["lock.open.fill"] = "\uE785", ["lock.shield.fill"] = "\uEA18",
        ["tray.full"] = "\uE7B8", ["info.circle"] = "\uE946", ["gauge.with.dots.needle.33percent"] = "\uEC4A",
        ["exclamationmark.triangle.fill"] = "\uE7BA", ["checkmark.shield.fill"] = "\uEA18", ["checkmark.seal"] = "\uE73E",
        ["arrow.right.circle"] = "\uEA47", ["xmark.circle.fill"] = "\uEB90", ["sparkles"] = "\uE945", ["sparkle"] = "\uE945",
        ["pause.circle"] = "\uE769", ["menubar.dock.rectangle"] = "\uE7F4", ["list.bullet.rectangle"] = "\uE8FD",
        ["exclamationmark.shield"] = "\uEA18", ["doc.text.magnifyingglass"] = "\uE773", ["doc.text.fill"] = "\uE8A5",
        ["doc.text"] = "\uE8A5", ["doc.fill"] = "\uE8A5", ["doc"] = "\uE8A5", ["clock"] = "\uE823",
        ["arrow.down.doc.fill"] = "\uE896", ["arrow.down.to.line"] = "\uE896", ["arrow.right.to.line"] = "\uEA47",
        ["minus.circle.fill"] = "\uE949", ["icloud.and.arrow.up"] = "\uE753", ["globe"] = "\uE774",
        ["gearshape.2.fill"] = "\uE713", ["chart.pie.fill"] = "\uEB05", ["chart.pie"] = "\uEB05",
        ["chart.line.uptrend.xyaxis"] = "\uE9D2",
    };

    /// <summary>
    /// Each feature's glyph and colour key, for its tile.
    /// </summary>
    private static readonly Dictionary<string, (string Glyph, string Color)> Features = new()
    {
        ["NasSync"] = ("\uE895", "MacAccent"), ["NASMount"] = ("\uE8CE", "MacBlue"), ["VolumeMount"] = ("\uEDA2", "MacIndigo"),
        ["FileSync"] = ("\uE895", "MacGreen"), ["FillSpill"] = ("\uE753", "MacTeal"), ["NotesSync"] = ("\uE70B", "MacPurple"),
        ["Bastion"] = ("\uE72E", "MacOrange"), ["FileProtection"] = ("\uEA18", "MacRed"),
    };

    // MARK: - Colours

    /// <summary>
    /// Whether the App shows in the dark: its appearance, or Windows' own when it follows Windows.
    /// </summary>
    public static bool IsDark => Ui.Theme switch
    {
        ElementTheme.Dark => true,
        ElementTheme.Light => false,
        _ => Application.Current?.RequestedTheme == ApplicationTheme.Dark,
    };

    /// <summary>
    /// A colour of App.xaml's theme dictionaries, in the App's light or dark look.
    /// </summary>
    public static Color C(string key)
    {
        var themes = Application.Current?.Resources.ThemeDictionaries;
        if (themes != null && themes.TryGetValue(IsDark ? "Dark" : "Default", out var found)
            && found is ResourceDictionary theme && theme.TryGetValue(key, out var value))
        {
            if (value is Color color) return color;
            if (value is SolidColorBrush brush) return brush.Color;
        }

        // A key not in the themes gives gray rather than nothing to see.
        return Color.FromArgb(255, 142, 142, 147);
    }

    /// <summary>
    /// A brush of the colour <see cref="C"/> gives.
    /// </summary>
    public static SolidColorBrush B(string key) => new(C(key));

    /// <summary>
    /// The colour at a fraction of its opacity.
    /// </summary>
    public static SolidColorBrush Tint(Color color, double alpha) =>
        new(Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * color.A), color.R, color.G, color.B));

    /// <summary>
    /// A wash of the text colour (black, or white in the dark) at that opacity, for quiet backgrounds.
    /// </summary>
    public static SolidColorBrush Wash(double alpha) => Tint(IsDark ? Colors.White : Colors.Black, alpha);

    /// <summary>
    /// A hairline edge of the text colour at that opacity.
    /// </summary>
    public static SolidColorBrush Edge(double alpha) => Wash(alpha);

    /// <summary>
    /// The colour of a tone: green for good, orange for a warning, red for a fault, blue while
    /// busy, and secondary gray when off.
    /// </summary>
    public static Color ToneColor(Tone tone) => tone switch
    {
        Tone.Good => C("MacGreen"),
        Tone.Warn => C("MacOrange"),
        Tone.Bad => C("MacRed"),
        Tone.Busy => C("MacBlue"),
        _ => C("MacSecondaryText"),
    };

    /// <summary>
    /// A brush of the tone's colour.
    /// </summary>
    public static SolidColorBrush ToneBrush(Tone tone) => new(ToneColor(tone));

    /// <summary>
    /// A tone's colour as text: darker in the light look, where bright colours read poorly.
    /// </summary>
    public static SolidColorBrush ForText(Tone tone) => ForText(ToneColor(tone));

    /// <summary>
    /// A colour as text: darkened by a fifth in the light look.
    /// </summary>
    public static SolidColorBrush ForText(Color color) => IsDark
        ? new SolidColorBrush(color)
        : new SolidColorBrush(Color.FromArgb(color.A, (byte)(color.R * 0.8), (byte)(color.G * 0.8), (byte)(color.B * 0.8)));

    /// <summary>
    /// A top-to-bottom gradient of the colour, lighter above, as feature tiles have.
    /// </summary>
    public static Brush Gradient(Color color)
    {
        var light = Color.FromArgb(color.A, (byte)(color.R + (255 - color.R) * 0.3), (byte)(color.G + (255 - color.G) * 0.3),
            (byte)(color.B + (255 - color.B) * 0.3));
        return new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
            GradientStops = { new GradientStop { Color = light, Offset = 0 }, new GradientStop { Color = color, Offset = 1 } },
        };
    }

    // MARK: - Text

    /// <summary>
    /// Text in one of the App's text styles. <paramref name="foreground"/> is the brush; wrap lets
    /// it wrap; breakable lets a long word break anywhere. weight, fontWeight, bold and emphasized
    /// set its weight; secondary puts it in the secondary colour.
    /// </summary>
    public static TextBlock Text(string text, string style = "MacBody", Brush? foreground = null, bool wrap = false,
        FontWeight? weight = null, bool breakable = false, FontWeight? fontWeight = null, bool secondary = false,
        bool bold = false, bool emphasized = false)
    {
        var t = new TextBlock { Text = text, Style = Ui.StyleOf(style) };
        if (foreground != null) t.Foreground = foreground;
        else if (secondary) t.Foreground = B("MacSecondaryText");
        if (wrap || breakable) t.TextWrapping = breakable ? TextWrapping.Wrap : TextWrapping.WrapWholeWords;
        if ((weight ?? fontWeight) is { } w) t.FontWeight = w;
        else if (bold || emphasized) t.FontWeight = FontWeights.SemiBold;
        return t;
    }

    /// <summary>
    /// A text that also stays readable in the foreground of a note: it wraps.
    /// </summary>
    public static TextBlock Text(string text, string style, FontWeight weight, bool foreground) =>
        Text(text, style, null, foreground, weight);

    /// <summary>
    /// Text in the secondary colour; wrap (or allowWrap, or foreground, as a note's text) lets it wrap.
    /// </summary>
    public static TextBlock Secondary(string text, string style = "MacBody", bool wrap = false, bool foreground = false, bool allowWrap = false) =>
        Text(text, style, B("MacSecondaryText"), wrap || foreground || allowWrap);

    /// <summary>
    /// Text whose words between ** pairs are bold.
    /// </summary>
    public static TextBlock Bolded(string text, string style)
    {
        var t = new TextBlock { Style = Ui.StyleOf(style), TextWrapping = TextWrapping.WrapWholeWords };
        var parts = text.Split("**");
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length == 0) continue;
            var run = new Run { Text = parts[i] };
            if (i % 2 == 1) t.Inlines.Add(new Bold { Inlines = { run } });
            else t.Inlines.Add(run);
        }

        return t;
    }

    /// <summary>
    /// Sets a text's size.
    /// </summary>
    public static void Size(DependencyObject element, double size)
    {
        foreach (var t in Texts(element)) t.FontSize = size;
    }

    /// <summary>
    /// Marks an element as showing a path: it reads left to right whatever the language, and its
    /// words can be selected and copied.
    /// </summary>
    public static FrameworkElement PathText(FrameworkElement element)
    {
        element.FlowDirection = FlowDirection.LeftToRight;
        foreach (var t in Texts(element)) t.IsTextSelectionEnabled = true;
        return element;
    }

    /// <summary>
    /// The text blocks an element is or holds (through panels and borders).
    /// </summary>
    private static IEnumerable<TextBlock> Texts(DependencyObject element)
    {
        switch (element)
        {
            case TextBlock t: yield return t; break;
            case Border { Child: { } child }: foreach (var t in Texts(child)) yield return t; break;
            case Panel p: foreach (var c in p.Children) foreach (var t in Texts(c)) yield return t; break;
        }
    }

    /// <summary>
    /// A moment as the App writes dates: in local time, short date and time.
    /// </summary>
    public static string When(DateTime utc) =>
        (utc.Kind == DateTimeKind.Local ? utc : utc.ToLocalTime()).ToString("g", CultureInfo.CurrentCulture);

    /// <summary>
    /// Gives the element a tooltip, or takes it away with null.
    /// </summary>
    public static void LiveTip(DependencyObject element, string? tip) => ToolTipService.SetToolTip(element, tip);

    /// <summary>
    /// How wide the text would be in that text block's font.
    /// </summary>
    public static double Wide(TextBlock like, string text)
    {
        var t = new TextBlock
        {
            Text = text, FontSize = like.FontSize, FontWeight = like.FontWeight, FontFamily = like.FontFamily,
            FontStyle = like.FontStyle, TextWrapping = TextWrapping.NoWrap,
        };
        t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return t.DesiredSize.Width;
    }

    /// <summary>
    /// The text cut (with "…") where <paramref name="cut"/> says, so that lead plus text fits
    /// <paramref name="room"/> in that text block's font. The lead is kept whole and is not in the
    /// result.
    /// </summary>
    public static string Fit(string text, double room, TextBlock like, Cut cut, string lead = "")
    {
        bool Fits(string s) => Wide(like, lead + s) <= room;
        if (room <= 0 || Fits(text)) return text;

        if (cut == Cut.Folder)
        {
            var sep = text.LastIndexOfAny(['\\', '/']);
            if (sep > 0)
            {
                var head = text[..sep];
                var tail = text[sep..];
                var kept = Longest(head.Length, n => Fits(head[..n] + "…" + tail));
                if (kept > 0) return head[..kept] + "…" + tail;
            }

            cut = Cut.Middle;
        }

        if (cut == Cut.Middle)
        {
            var n = Longest(text.Length, k => Fits(Middle(text, k)));
            return Middle(text, n);
        }

        var end = Longest(text.Length, k => Fits(text[..k] + "…"));
        return text[..end] + "…";

        static string Middle(string s, int keep) => s[..((keep + 1) / 2)] + "…" + s[(s.Length - keep / 2)..];
    }

    /// <summary>
    /// The largest count up to most for which fits holds, by halving; 0 when none does.
    /// </summary>
    private static int Longest(int most, Func<int, bool> fits)
    {
        int low = 0, high = most;
        while (low < high)
        {
            var mid = (low + high + 1) / 2;
            if (fits(mid)) low = mid;
            else high = mid - 1;
        }

        return low;
    }

    /// <summary>
    /// A box that shows its text whole when there is room and cut (by <see cref="Fit"/>) when
    /// there isn't. Its Set gives it new words.
    /// </summary>
    private sealed class FitBox
    {
        private readonly TextBlock _text;
        private readonly Cut _cut;
        private readonly string _lead;
        private string _shown = "";

        public FitBox(TextBlock text, Cut cut, string lead)
        {
            _text = text;
            _cut = cut;
            _lead = lead;
            // Trimmed as well, for the moment before the first layout.
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            Box = new Border { Child = text };
            Box.SizeChanged += (_, e) => Refit(e.NewSize.Width);
            // Words set on the text block itself are taken as the whole text.
            text.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) =>
            {
                if (text.Text != _shown) Set(text.Text.StartsWith(_lead, StringComparison.Ordinal) ? text.Text[_lead.Length..] : text.Text);
            });
        }

        public Border Box { get; }

        public TextBlock Text => _text;

        public string Full { get; private set; } = "";

        public void Set(string full)
        {
            Full = full;
            _shown = _lead + full;
            _text.Text = _shown;
            ToolTipService.SetToolTip(Box, null);
            if (Box.ActualWidth > 0) Refit(Box.ActualWidth);
        }

        private void Refit(double width)
        {
            // A box sized by its own words (in an Auto column or a line) would only shrink
            // further with each cut: it is left as it is.
            if (Math.Abs(width - Wide(_text, _text.Text)) < 1) return;
            var shown = _lead + Fit(Full, width, _text, _cut, _lead);
            if (_text.Text == shown) return;
            _shown = shown;
            _text.Text = shown;
            ToolTipService.SetToolTip(Box, shown == _lead + Full ? null : Full);
        }
    }

    /// <summary>
    /// A text cut to its room, set later through <paramref name="set"/>.
    /// </summary>
    public static Border Fitted(string style, Cut cut, out Action<string> set, Brush? foreground = null)
    {
        var box = new FitBox(Text("", style, foreground), cut, "");
        set = box.Set;
        return box.Box;
    }

    /// <summary>
    /// A text cut to its room, whose words are set later through the text block given out.
    /// </summary>
    public static Border Fitted(string style, Cut cut, out TextBlock text, Brush? foreground = null)
    {
        var box = new FitBox(Text("", style, foreground), cut, "");
        text = box.Text;
        return box.Box;
    }

    /// <summary>
    /// A text cut to its room where <paramref name="truncate"/> says. tip is the tooltip when cut
    /// (the whole text when null), bold makes it semibold, lead goes before it uncut, selectable
    /// lets it be selected and copied, and wrap lets it wrap instead of being cut.
    /// </summary>
    public static Border Fitted(string text, string style, Cut truncate = Cut.End, Brush? foreground = null,
        string? tip = null, bool bold = false, string lead = "", bool selectable = false, bool wrap = false)
    {
        var t = Text("", style, foreground, wrap, bold ? FontWeights.SemiBold : null);
        t.IsTextSelectionEnabled = selectable;
        if (wrap)
        {
            t.Text = lead + text;
            return new Border { Child = t };
        }

        var box = new FitBox(t, truncate, lead);
        box.Set(text);
        if (tip != null) ToolTipService.SetToolTip(t, tip);
        return box.Box;
    }

    /// <summary>
    /// A live text cut to its room: its words are read again on every tick of the clock.
    /// </summary>
    public static Border Fitted(string clock, Func<string> words, string style, Cut cut, Brush? foreground = null)
    {
        var box = new FitBox(Text("", style, foreground), cut, "");
        box.Set(words());
        Ui.Follow(clock, box.Box, () =>
        {
            var now = words();
            if (now != box.Full) box.Set(now);
        });
        return box.Box;
    }

    /// <summary>
    /// A path in up to <paramref name="maxLines"/> lines: lead, the path, then tail, with the path
    /// cut at its folders where it can't fit. shown replaces the path's words and tip is its tooltip.
    /// </summary>
    public static FrameworkElement PathLines(string path, string style, Brush? foreground = null, string lead = "",
        string tail = "", string tip = "", int maxLines = 1, bool selectable = false, string? shown = null,
        FontWeight? weight = null, string? suffix = null, int line = 0)
    {
        var words = lead + (shown ?? path) + tail + (suffix ?? "");
        var t = Text("", style, foreground, maxLines > 1, weight);
        t.IsTextSelectionEnabled = selectable;
        ToolTipService.SetToolTip(t, tip.Length > 0 ? tip : path);
        if (maxLines > 1)
        {
            t.Text = words;
            t.MaxLines = maxLines;
            t.TextTrimming = TextTrimming.CharacterEllipsis;
            t.TextWrapping = TextWrapping.Wrap;
            return t;
        }

        var box = new FitBox(t, Cut.Folder, lead);
        box.Set((shown ?? path) + tail + (suffix ?? ""));
        return box.Box;
    }

    /// <summary>
    /// A folder's trail of names joined by <paramref name="between"/> (such as " › "), in up to
    /// <paramref name="maxLines"/> lines, cut at the end past them; the whole trail is its tooltip.
    /// </summary>
    public static FrameworkElement TrailLines(IEnumerable<string> parts, string between, string style, Brush? foreground, int maxLines, bool selectable = false)
    {
        var trail = string.Join(between, parts);
        var t = Text(trail, style, foreground, maxLines > 1);
        t.MaxLines = maxLines;
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        t.IsTextSelectionEnabled = selectable;
        ToolTipService.SetToolTip(t, trail);
        return t;
    }

    // MARK: - Icons

    /// <summary>
    /// A glyph of Segoe Fluent Icons.
    /// </summary>
    public static FontIcon Icon(string glyph, double size = 13, Brush? foreground = null)
    {
        var icon = new FontIcon { Glyph = glyph, FontSize = size, FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets") };
        if (foreground != null) icon.Foreground = foreground;
        return icon;
    }

    /// <summary>
    /// A symbol by its SF Symbols name or as a glyph, centred in a box <paramref name="size"/>
    /// wide; glyph is the glyph's own size when smaller than the box.
    /// </summary>
    public static FrameworkElement Symbol(string name, double size, Brush? foreground = null, double? glyph = null)
    {
        var icon = Icon(SymbolGlyphs.GetValueOrDefault(name, name), glyph ?? size, foreground);
        return new Grid { Width = size, Height = size, Children = { icon }, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// The symbols Shapes draws, sized to the text beside them; null for a name it doesn't draw.
    /// </summary>
    public static FrameworkElement? Drawn(string name, double size, Brush foreground) => name switch
    {
        "server.rack" => Shapes.Rack(size * 1.4, foreground),
        "externaldrive.connected.to.line.below" => Shapes.DriveOnLine(size * 1.4, foreground),
        "internaldrive" => Shapes.InternalDrive(size * 1.4, foreground),
        "lock.fill" => Shapes.Padlock(size * 1.2, foreground, false),
        "lock.open.fill" => Shapes.Padlock(size * 1.2, foreground, true),
        "lock.shield.fill" => Shapes.ShieldLock(size * 1.2, foreground),
        "checkmark.shield.fill" => Shapes.ShieldCheck(size * 1.2, foreground),
        "gauge.with.dots.needle.33percent" => Shapes.GaugeThird(size * 1.2, foreground),
        "checkmark.seal" => Shapes.Seal(size * 1.2, foreground),
        "chart.pie.fill" or "chart.pie" => Shapes.Pie(size * 1.1, foreground),
        "menubar.dock.rectangle" => Shapes.Screen(size * 1.4, foreground),
        _ => null,
    };

    /// <summary>
    /// A file type's glyph.
    /// </summary>
    public static UIElement TypeIcon(string glyph, double size, Brush foreground) => Icon(glyph, size, foreground);

    /// <summary>
    /// A file type's glyph in that colour.
    /// </summary>
    public static UIElement TypeIcon(string glyph, double size, Color color) => Icon(glyph, size, new SolidColorBrush(color));

    /// <summary>
    /// A glyph for a menu item.
    /// </summary>
    public static IconElement MenuIcon(string glyph) => Icon(SymbolGlyphs.GetValueOrDefault(glyph, glyph), 14);

    /// <summary>
    /// A glyph as a button's content.
    /// </summary>
    public static object ButtonIcon(string glyph, double size) => Icon(glyph, size);

    /// <summary>
    /// A feature's tile: its glyph in white on a rounded square of its colour.
    /// </summary>
    public static UIElement Feature(string feature, double size)
    {
        var (glyph, color) = Features.GetValueOrDefault(feature, ("\uE8A5", "MacGray"));
        return new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.225),
            Background = Gradient(C(color)), VerticalAlignment = VerticalAlignment.Top,
            Child = Icon(glyph, size * 0.5, new SolidColorBrush(Colors.White)),
        };
    }

    /// <summary>
    /// The icon of a tone: a check, a warning, a fault, a clock while busy, a dash when off.
    /// </summary>
    public static UIElement StatusIcon(Tone tone, double size = 14) => Icon(tone switch
    {
        Tone.Good => "\uEC61",
        Tone.Warn => "\uE7BA",
        Tone.Bad => "\uEB90",
        Tone.Busy => "\uE895",
        _ => "\uE949",
    }, size, ToneBrush(tone));

    /// <summary>
    /// A dot in the tone's colour.
    /// </summary>
    public static FrameworkElement Dot(Tone tone, double size) =>
        new Ellipse { Width = size, Height = size, Fill = ToneBrush(tone), VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// A fold chevron: pointing right when folded, down when open.
    /// </summary>
    public static FontIcon Chevron(bool closed) => Icon(closed ? "\uE76C" : "\uE70D", 10, B("MacSecondaryText"));

    /// <summary>
    /// A down chevron drawn <paramref name="width"/> by <paramref name="height"/>, dimmed while its
    /// button is off.
    /// </summary>
    public static FrameworkElement Chevron(Control owner, double width, double height)
    {
        var line = new Polyline
        {
            Points = { new Point(0, 0), new Point(width / 2, height), new Point(width, 0) },
            Stroke = B("MacButtonText"), StrokeThickness = 1.5, StrokeEndLineCap = PenLineCap.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            Width = width, Height = height, VerticalAlignment = VerticalAlignment.Center,
        };
        owner.IsEnabledChanged += (_, _) => line.Opacity = owner.IsEnabled ? 1 : 0.4;
        return line;
    }

    /// <summary>
    /// A pop-up button's up and down chevrons, stacked.
    /// </summary>
    public static Grid PopUpChevrons(MacPopUp owner)
    {
        var grid = new Grid { RowSpacing = 2, VerticalAlignment = VerticalAlignment.Center };
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        var up = Icon("\uE70E", 7, B("MacButtonText"));
        var down = Icon("\uE70D", 7, B("MacButtonText"));
        Grid.SetRow(down, 1);
        grid.Children.Add(up);
        grid.Children.Add(down);
        owner.IsEnabledChanged += (_, _) => grid.Opacity = owner.IsEnabled ? 1 : 0.4;
        return grid;
    }

    /// <summary>
    /// An animated activity line: a sweep running along a thin track of the colour.
    /// </summary>
    public static FrameworkElement ActivityLine(double width, double height, Color color)
    {
        var bar = new MacBar(true) { IsIndeterminate = true, Foreground = new SolidColorBrush(color) };
        return new Grid { Width = width, Height = height, Children = { bar }, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// The indeterminate spinner.
    /// </summary>
    public static MacSpinner Spinner(double size = 16) => new(size);

    /// <summary>
    /// A level meter for a fraction (0 to 1), <paramref name="width"/> wide.
    /// </summary>
    public static MacBar Meter(double fraction, double width) => new(true) { Value = fraction, Width = width };

    // MARK: - Shapes of boxes

    /// <summary>
    /// Rounds a box or a control to a capsule (its corners half its height); a box without padding
    /// gets a capsule's.
    /// </summary>
    public static T AsCapsule<T>(this T element) where T : FrameworkElement
    {
        if (element is Border { Padding: { Left: 0, Top: 0, Right: 0, Bottom: 0 } } bare) bare.Padding = new Thickness(8, 2, 8, 3);
        element.SizeChanged += (_, e) =>
        {
            var round = new CornerRadius(e.NewSize.Height / 2);
            if (element is Border b) b.CornerRadius = round;
            else if (element is Control c) c.CornerRadius = round;
        };
        return element;
    }

    /// <summary>
    /// A card: the content on the card colour, rounded, with a hairline edge.
    /// </summary>
    public static Border Card(UIElement content, double padding = 16) => new()
    {
        Child = content, Padding = new Thickness(padding), CornerRadius = new CornerRadius(10),
        Background = B("MacCard"), BorderBrush = B("MacStroke"), BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// A group box: the content on a faint wash, rounded.
    /// </summary>
    public static Border GroupBox(UIElement content, double padding) => new()
    {
        Child = content, Padding = new Thickness(padding), CornerRadius = new CornerRadius(8),
        Background = Wash(0.03), BorderBrush = Wash(0.08), BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// The content on a wash of the colour, with an edge of it.
    /// </summary>
    public static Border TintBox(UIElement content, Color color, double padding = 12, double radius = 10) => new()
    {
        Child = content, Padding = new Thickness(padding), CornerRadius = new CornerRadius(radius),
        Background = Tint(color, 0.1), BorderBrush = Tint(color, 0.35), BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// Even padding: <paramref name="across"/> at the sides, and <paramref name="down"/> (the same
    /// when not given) above and below.
    /// </summary>
    public static Thickness EdgePadding(double across, double? down = null) => new(across, down ?? across, across, down ?? across);

    /// <summary>
    /// A hairline across.
    /// </summary>
    public static Border Divider() => new() { Height = 1, Background = B("MacStroke"), HorizontalAlignment = HorizontalAlignment.Stretch };

    /// <summary>
    /// A hairline down, <paramref name="height"/> tall.
    /// </summary>
    public static FrameworkElement VDivider(double height) => new Border { Width = 1, Height = height, Background = B("MacStroke") };

    /// <summary>
    /// A capsule of small words in the colour.
    /// </summary>
    public static Border Tag(string text, Color color) => new Border
    {
        Background = Tint(color, 0.15), VerticalAlignment = VerticalAlignment.Center,
        Child = Text(text, "MacCaption", ForText(color)),
    }.AsCapsule();

    /// <summary>
    /// A status capsule: the words in the tone's colour on its wash, a spinner before them while busy.
    /// filled puts white words on the full colour; subtle makes the wash fainter.
    /// </summary>
    public static Border Pill(string words, Tone tone, bool busy, bool filled = false, bool subtle = false)
    {
        var color = ToneColor(tone);
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        if (busy) line.Children.Add(Spinner(11));
        line.Children.Add(Text(words, "MacCaption", filled ? new SolidColorBrush(Colors.White) : ForText(color), weight: FontWeights.Medium));
        return new Border
        {
            Child = line, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            Background = filled ? new SolidColorBrush(color) : Tint(color, subtle ? 0.1 : 0.18),
        }.AsCapsule();
    }

    // MARK: - Layout

    /// <summary>
    /// Parts side by side on one centre line.
    /// </summary>
    public static StackPanel Line(params UIElement?[] parts)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var part in parts)
        {
            if (part == null) continue;
            if (part is FrameworkElement f && f.ReadLocalValue(FrameworkElement.VerticalAlignmentProperty) == DependencyProperty.UnsetValue)
                f.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(part);
        }

        return line;
    }

    /// <summary>
    /// The parts of a list side by side.
    /// </summary>
    public static StackPanel Line(IEnumerable<UIElement> parts) => Line(parts.ToArray());

    /// <summary>
    /// Adds a part to the end of a line or stack.
    /// </summary>
    public static void Append(Panel panel, UIElement part) => panel.Children.Add(part);

    /// <summary>
    /// One part at the left and one at the right, the space between.
    /// </summary>
    public static Grid Spread(UIElement left, UIElement right)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (left is FrameworkElement l) l.VerticalAlignment = VerticalAlignment.Center;
        if (right is FrameworkElement r) r.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn((FrameworkElement)right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// A labelled row: the label in secondary text in a column <paramref name="labelWidth"/> wide,
    /// the value (words or an element) beside it.
    /// </summary>
    public static Grid Row(string label, object value, double labelWidth = 110)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(Secondary(label));
        var part = value as UIElement ?? Text(value?.ToString() ?? "", "MacBody", null, true);
        if (part is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn((FrameworkElement)part, 1);
        grid.Children.Add(part);
        return grid;
    }

    /// <summary>
    /// A labelled row whose words are in the given colour.
    /// </summary>
    public static Grid Row(string label, string value, Brush foreground) => Row(label, Text(value, "MacBody", foreground, true));

    /// <summary>
    /// A section of the Settings window: its heading, its items in a group box, and a note below.
    /// </summary>
    public static UIElement SettingsSection(string title, IEnumerable<UIElement> items, string? note = null, string? automationId = null)
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(Text(title, "MacHeadline"));
        if (!string.IsNullOrEmpty(automationId)) AutomationProperties.SetAutomationId(stack, automationId);
        var inside = new StackPanel { Spacing = 10 };
        foreach (var item in items) inside.Children.Add(item);
        stack.Children.Add(GroupBox(inside, 14));
        if (!string.IsNullOrEmpty(note)) stack.Children.Add(Secondary(note, "MacCaption", true));
        return stack;
    }

    /// <summary>
    /// Makes a part fold and unfold its section (the key Folds keeps) when clicked; Alt-click folds
    /// or unfolds every section.
    /// </summary>
    public static void Foldable(UIElement part, string key, bool closed)
    {
        ToolTipService.SetToolTip(part, Folds.Tip(closed));
        part.Tapped += (_, e) =>
        {
            e.Handled = true;
            Folds.Toggle(key, closed);
        };
        if (part is FrameworkElement f) AutomationProperties.SetName(f, closed ? "Show" : "Hide");
    }

    // MARK: - Controls

    /// <summary>
    /// A push button in one of the button styles (style, or appearance by name). primary makes it
    /// the prominent one, and nudge the prominent one that asks to be clicked next.
    /// </summary>
    public static Button Button(string text, Action? click = null, string style = "MacButton", bool enabled = true, string? tip = null,
        string? appearance = null, bool primary = false, bool nudge = false, string? tooltip = null, bool wide = false)
    {
        tip ??= tooltip;
        var look = primary || nudge ? "MacProminentButton" : appearance ?? style;
        var button = new Button { Content = text, Style = Ui.StyleOf(look), IsEnabled = enabled };
        if (wide) button.HorizontalAlignment = HorizontalAlignment.Stretch;
        if (click != null) button.Click += (_, _) => click();
        if (!string.IsNullOrEmpty(tip)) ToolTipService.SetToolTip(button, tip);
        AutomationProperties.SetName(button, text);
        return button;
    }

    /// <summary>
    /// A card's main action: a prominent button.
    /// </summary>
    public static Button Action(string text, Action click, bool enabled = true) => Button(text, click, "MacProminentButton", enabled);

    /// <summary>
    /// A button holding only a glyph, its words in the tooltip and accessible name.
    /// </summary>
    public static Button IconButton(string glyph, string tip, Action click, bool enabled = true, string style = "MacIconButton")
    {
        var button = new Button
        {
            Style = Ui.StyleOf(style), IsEnabled = enabled,
            Content = Symbol(glyph, 16, null, 14),
        };
        button.Click += (_, _) => click();
        ToolTipService.SetToolTip(button, tip);
        AutomationProperties.SetName(button, tip);
        return button;
    }

    /// <summary>
    /// A bare glyph that acts when clicked, in a square <paramref name="box"/> wide.
    /// </summary>
    public static Button PlainIcon(string glyph, string tip, Action click, double box = 22, double size = 12)
    {
        var button = new Button
        {
            Style = Ui.StyleOf("MacBareButton"), Width = box, Height = box,
            Content = Icon(glyph, size, B("MacSecondaryText")),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
        };
        button.Click += (_, _) => click();
        ToolTipService.SetToolTip(button, tip);
        AutomationProperties.SetName(button, tip);
        return button;
    }

    /// <summary>
    /// The "…" button that opens everything one can do with an item; the caller gives it its menu.
    /// </summary>
    public static Button AllActions(string tip, string name, string automationId)
    {
        var button = new Button { Style = Ui.StyleOf("MacIconButton"), Content = Icon("\uE712", 14) };
        ToolTipService.SetToolTip(button, tip);
        AutomationProperties.SetName(button, name);
        AutomationProperties.SetAutomationId(button, automationId);
        return button;
    }

    /// <summary>
    /// A link that opens a web or mail address.
    /// </summary>
    public static HyperlinkButton Link(string text, string url, string automationId = "")
    {
        var link = new HyperlinkButton { Content = text, NavigateUri = new Uri(url), Padding = new Thickness(0), FontSize = 13 };
        if (automationId.Length > 0) AutomationProperties.SetAutomationId(link, automationId);
        return link;
    }

    /// <summary>
    /// A link that acts in the App: the words and a chevron after them.
    /// </summary>
    public static Button OpenLink(string text, Action open, string automationId)
    {
        var button = new Button
        {
            Style = Ui.StyleOf("MacLinkButton"),
            Content = Line(Text(text, "MacCallout", B("MacLink")), Icon("\uE76C", 9, B("MacLink"))),
        };
        button.Click += (_, _) => open();
        AutomationProperties.SetName(button, text);
        AutomationProperties.SetAutomationId(button, automationId);
        return button;
    }

    /// <summary>
    /// A check box whose changes go to <paramref name="changed"/>.
    /// </summary>
    public static CheckBox CheckBox(string label, bool on, Action<bool> changed, string automationId = "", bool enabled = true, string? tip = null)
    {
        var box = new CheckBox { Content = label.Length > 0 ? Text(label, "MacBody", null, true) : null, IsChecked = on, IsEnabled = enabled, MinWidth = 0 };
        box.Checked += (_, _) => changed(true);
        box.Unchecked += (_, _) => changed(false);
        if (automationId.Length > 0) AutomationProperties.SetAutomationId(box, automationId);
        AutomationProperties.SetName(box, label.Length > 0 ? label : tip ?? "");
        if (tip != null) ToolTipService.SetToolTip(box, tip);
        return box;
    }

    /// <summary>
    /// A text field <paramref name="width"/> wide whose every edit goes to <paramref name="changed"/>.
    /// </summary>
    public static TextBox Field(string text, string placeholder, Action<string> changed, double width, string automationId)
    {
        var box = new TextBox { Text = text, PlaceholderText = placeholder, Width = width, HorizontalAlignment = HorizontalAlignment.Left };
        box.TextChanged += (_, _) => changed(box.Text);
        AutomationProperties.SetAutomationId(box, automationId);
        AutomationProperties.SetName(box, placeholder);
        return box;
    }

    /// <summary>
    /// A segmented picker: one segment per (words, glyph), the chosen one raised; picking one
    /// calls <paramref name="chosen"/> with its index.
    /// </summary>
    public static Border Segmented(IEnumerable<(string Words, string Glyph)> segments, int selected, Action<int> chosen,
        double width = 0, string automationId = "", string id = "")
    {
        if (automationId.Length == 0) automationId = id;
        var list = segments.ToList();
        var grid = new Grid { ColumnSpacing = 2 };
        for (var i = 0; i < list.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var (words, glyph) = list[i];
            var button = new Button
            {
                Style = Ui.StyleOf("MacPlainButton"), HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(8, 2, 8, 3), CornerRadius = new CornerRadius(5),
                Content = glyph.Length > 0 ? Line(Icon(glyph, 12), Text(words, "MacCallout")) : Text(words, "MacCallout"),
            };
            AutomationProperties.SetName(button, words);
            Grid.SetColumn(button, i);
            grid.Children.Add(button);
        }

        var box = SegmentBox(grid, selected, chosen, (_, _) => { }, automationId);
        box.HorizontalAlignment = HorizontalAlignment.Left;
        if (width > 0) box.Width = width;
        return box;
    }

    /// <summary>
    /// A segmented picker's frame round the panel of its buttons, one a segment, the chosen one
    /// raised: clicking another raises it and calls <paramref name="chosen"/> with its index.
    /// <paramref name="dress"/> puts on the button at an index what else shows whether it is chosen.
    /// </summary>
    public static Border SegmentBox(Panel panel, int selected, Action<int> chosen, Action<int, bool> dress, string automationId)
    {
        var buttons = panel.Children.OfType<Button>().ToList();
        for (var i = 0; i < buttons.Count; i++)
        {
            var index = i;
            buttons[i].Click += (_, _) =>
            {
                if (index == selected) return;
                selected = index;
                Paint();
                chosen(index);
            };
        }

        Paint();
        var box = new Border { Child = panel, Padding = new Thickness(2), CornerRadius = new CornerRadius(7), Background = Wash(0.06) };
        if (automationId.Length > 0) AutomationProperties.SetAutomationId(box, automationId);
        return box;

        void Paint()
        {
            for (var i = 0; i < buttons.Count; i++)
            {
                buttons[i].Background = i == selected ? B("MacButtonFill") : new SolidColorBrush(Colors.Transparent);
                dress(i, i == selected);
            }
        }
    }

    /// <summary>
    /// A pop-up button showing the current choice; its menu checks the chosen one and calls the
    /// action of the one picked.
    /// </summary>
    public static Button PopUp(string shown, IEnumerable<(string Words, bool On, Action Pick)> choices, string? automationId = null, string? tip = null,
        double width = double.NaN)
    {
        var items = choices.ToList();
        var inner = new Grid { ColumnSpacing = 12 };
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.Children.Add(Text(shown));
        var button = new Button
        {
            Style = Ui.StyleOf("MacButton"), Content = inner, Padding = new Thickness(10, 3, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Left, HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        var chevron = Chevron(button, 8, 4);
        Grid.SetColumn(chevron, 1);
        inner.Children.Add(chevron);
        button.Click += (_, _) =>
        {
            var menu = Menu();
            foreach (var (words, on, pick) in items) menu.Items.Add(Check(words, on, pick));
            menu.ShowAt(button, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft });
        };
        AutomationProperties.SetName(button, shown);
        if (automationId != null) AutomationProperties.SetAutomationId(button, automationId);
        if (tip != null) ToolTipService.SetToolTip(button, tip);
        if (!double.IsNaN(width)) button.Width = width;
        return button;
    }

    /// <summary>
    /// A pull-down button: its words and a chevron, opening the menu of items.
    /// </summary>
    public static Button PullDown(string text, IEnumerable<MenuFlyoutItemBase> items, string? tip = null)
    {
        var menu = Menu();
        foreach (var item in items) menu.Items.Add(item);
        return MenuButton(text, "MacBody", "MacButton", menu, tip);
    }

    /// <summary>
    /// Words with a chevron that open a menu, as a menu title in the text.
    /// </summary>
    public static Button MenuWords(string text, MenuFlyout menu, string tip) => MenuButton(text, "MacHeadline", "MacPlainButton", menu, tip);

    /// <summary>
    /// A button of that style showing the words in that text style and a chevron, opening the menu
    /// under it.
    /// </summary>
    private static Button MenuButton(string text, string textStyle, string style, MenuFlyout menu, string? tip)
    {
        var button = new Button { Style = Ui.StyleOf(style) };
        button.Content = Line(Text(text, textStyle), Chevron(button, 8, 4));
        button.Click += (_, _) => menu.ShowAt(button, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft });
        AutomationProperties.SetName(button, text);
        if (tip != null) ToolTipService.SetToolTip(button, tip);
        return button;
    }

    /// <summary>
    /// A menu in the App's menu look.
    /// </summary>
    public static MenuFlyout Menu() => new() { MenuFlyoutPresenterStyle = Ui.MenuStyle() };

    /// <summary>
    /// A menu item.
    /// </summary>
    public static MenuFlyoutItem Item(string text, Action click, bool enabled = true, string? tip = null)
    {
        var item = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
        item.Click += (_, _) => click();
        if (tip != null) ToolTipService.SetToolTip(item, tip);
        return item;
    }

    /// <summary>
    /// A menu item with a check mark when on.
    /// </summary>
    public static MenuFlyoutItemBase Check(string text, bool on, Action click, string? tip = null)
    {
        var item = new ToggleMenuFlyoutItem { Text = text, IsChecked = on };
        item.Click += (_, _) => click();
        if (tip != null) ToolTipService.SetToolTip(item, tip);
        return item;
    }

    /// <summary>
    /// Opens a menu at a point of the target, as a right-click does.
    /// </summary>
    public static void ShowMenu(MenuFlyout menu, UIElement target, Point at) =>
        menu.ShowAt(target, new FlyoutShowOptions { Position = at, ShowMode = FlyoutShowMode.Standard });

    /// <summary>
    /// The pop-up of schedule intervals: every preset (and the current one, if not a preset),
    /// plus the instant choice (seconds 0) when its words are given.
    /// </summary>
    public static UIElement ScheduleMenu(int seconds, bool off, Action<int> chosen, string? instantWords = null,
        string? glyph = null, string? automationId = null)
    {
        var choices = new List<(string, bool, Action)>();
        if (instantWords != null) choices.Add((instantWords, seconds == 0, () => chosen(0)));
        foreach (var c in IntervalChoices.Contains(seconds) || seconds == 0 ? IntervalChoices : [.. IntervalChoices, seconds])
            choices.Add((Words.Every(c), c == seconds, () => chosen(c)));
        var shown = seconds == 0 && instantWords != null ? instantWords : Words.Every(seconds);
        var popup = PopUp(shown, choices, automationId);
        popup.IsEnabled = !off;
        return glyph == null ? popup : Line(Icon(glyph, 13, B("MacSecondaryText")), popup);
    }

    /// <summary>
    /// A "Schedule" row holding the schedule pop-up.
    /// </summary>
    public static UIElement ScheduleRow(int seconds, bool off, Action<int> chosen, string? instantWords = null,
        string? glyph = null, string? automationId = null) =>
        Row("Schedule", ScheduleMenu(seconds, off, chosen, instantWords, glyph, automationId), 100);

    // MARK: - Section cards

    /// <summary>
    /// A page's section card: its head, its details (unless folded) and its foot. The title is the
    /// clock's name, whose live texts it holds.
    /// </summary>
    public static Border SectionCard(string key, string feature, string clock, string subtitle, Light light, bool running,
        string message, CardButtons buttons, List<UIElement> decorations, Func<UIElement> details, string name)
    {
        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(SectionHead(key, feature, clock, subtitle, light, running, buttons, decorations, name, out var closed));
        if (!closed) stack.Children.Add(details());
        stack.Children.Add(SectionFoot(message, buttons, running, name));
        var card = Card(stack, 18);
        AutomationProperties.SetAutomationId(card, name + "Card");
        return card;
    }

    /// <summary>
    /// A section card's head: the feature tile, title and subtitle, the status pill and the extra
    /// buttons; the tile and title fold the card. closed tells whether it is folded.
    /// </summary>
    public static UIElement SectionHead(string key, string feature, string title, string subtitle, Light light, bool running,
        CardButtons buttons, List<UIElement> decorations, string name, out bool closed)
    {
        closed = Folds.IsClosed(key);
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var who = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Background = new SolidColorBrush(Colors.Transparent) };
        who.Children.Add(Chevron(closed));
        who.Children.Add(Feature(feature, 40));
        Foldable(who, key, closed);
        grid.Children.Add(who);

        var words = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Line(Text(title, "MacTitle3"), Pill(light.Words, light.Tone, running, subtle: true)));
        words.Children.Add(Fitted(subtitle, "MacCallout", Cut.Middle, B("MacSecondaryText")));
        Grid.SetColumn(words, 1);
        grid.Children.Add(words);

        var tools = Line(decorations);
        Grid.SetColumn(tools, 2);
        grid.Children.Add(tools);
        AutomationProperties.SetAutomationId(grid, name + "Head");
        return grid;
    }

    /// <summary>
    /// A section card's foot: the toggle and View Log at the left, the message, then Cancel while
    /// running and the main action at the right.
    /// </summary>
    public static UIElement SectionFoot(string message, CardButtons buttons, bool running, string name)
    {
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (buttons.Toggle.Length > 0 && buttons.OnToggle is { } toggle)
            left.Children.Add(Named(Button(buttons.Toggle, toggle, buttons.ToggleIsEnable ? "MacProminentButton" : "MacButton"), "Toggle"));
        if (buttons.OnLog is { } log) left.Children.Add(Named(Button("View Log", log), "Log"));

        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (message.Length > 0) right.Children.Add(Secondary(message, "MacCallout"));
        if (running)
        {
            right.Children.Add(Spinner(14));
            if (buttons.OnCancel is { } cancel) right.Children.Add(Named(Button("Cancel", cancel), "Cancel"));
        }

        if (buttons.Action.Length > 0 && buttons.OnAction is { } act)
        {
            var action = Button(buttons.Action, act, buttons.ToggleIsEnable ? "MacButton" : "MacProminentButton", buttons.ActionEnabled);
            if (Shortcuts.Card(buttons.Action) is { Length: > 0 } keys) ToolTipService.SetToolTip(action, buttons.Action + " (" + keys + ")");
            right.Children.Add(Named(action, "Action"));
        }

        return Spread(left, right);

        Button Named(Button b, string part)
        {
            AutomationProperties.SetAutomationId(b, name + part);
            return b;
        }
    }
}
