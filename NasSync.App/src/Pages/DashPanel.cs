/*
 * Builds one foldable Overview card. A header row holds a tappable icon-and-title area, an
 * optional link to another page, and a chevron button; Body sits below it. Both the header area
 * and the chevron send the panel's key and current state to Folds. Folds saves the change and
 * raises Changed. While the panel is loaded, each Changed event makes it re-read its state. It
 * then shows or collapses Body and updates the chevron's glyph, accessible name and tooltip.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace NasSync.App.Pages;

/// <summary>
/// One Overview section that can be folded up - a Mac card whose icon and title stay put while its contents
/// tuck away beneath them; the [key] is what Folds remembers between sessions.
/// </summary>
internal sealed class DashPanel : UserControl
{
    private readonly string _key;
    private readonly string _title;
    private readonly TextBlock _summary = new();
    private readonly Button _fold = new() { Padding = new(8, 6, 8, 6), VerticalAlignment = VerticalAlignment.Top };
    private readonly FontIcon _chevron = new() { FontSize = 12 };

    /// <summary>What goes inside the card, below the title row - hidden whenever the section is folded.</summary>
    public StackPanel Body { get; } = new() { Spacing = 14 };

    /// <summary>
    /// Text for the wrapped line under the title, cut to two lines with an ellipsis.
    /// </summary>
    public string Summary { set => _summary.Text = value; }

    /// <summary>
    /// Builds an 18-pixel icon from the glyph and tint, then defers to the main constructor.
    /// </summary>
    public DashPanel(string key, string glyph, Windows.UI.Color tint, string title, string id, (string, string)? link = null) :
        this(key, Mac.Symbol(glyph, 18, Ui.Brush(tint)), title, id, link)
    { }

    public DashPanel(string key, FrameworkElement icon, string title, string id, (string, string)? link = null)
    {
        _key = key;
        _title = title;
        AutomationProperties.SetAutomationId(this, id);

        var stack = new StackPanel { Spacing = 14 };
        var head = new Grid { ColumnSpacing = 10 };
        // The star column takes the free width; the link and the chevron size to their content at
        // the right.
        head.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // A transparent brush, unlike none, lets taps anywhere in the area hit-test, including the
        // gaps between icon and text.
        var anchor = new Grid { ColumnSpacing = 10, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        anchor.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        anchor.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        anchor.Children.Add(new Border { Width = 30, VerticalAlignment = VerticalAlignment.Top, Child = icon });
        var titles = new StackPanel { Spacing = 1 };
        titles.Children.Add(Mac.Text(title, "MacTitle3"));
        _summary.Style = Ui.StyleOf("MacCalloutSecondary");
        _summary.TextWrapping = TextWrapping.Wrap;
        _summary.MaxLines = 2;
        _summary.TextTrimming = TextTrimming.CharacterEllipsis;
        AutomationProperties.SetAutomationId(_summary, id + "Subtitle");
        titles.Children.Add(_summary);
        Grid.SetColumn(titles, 1);
        anchor.Children.Add(titles);
        anchor.Tapped += (_, _) => Toggle();
        head.Children.Add(anchor);

        // The tuple is (page, label): the button shows the label and asks the window to show the
        // page.
        if (link is (var page, var label))
        {
            var word = new Button { Content = label, Style = Ui.StyleOf("MacLinkButton"), FontSize = 13, VerticalAlignment = VerticalAlignment.Top };
            AutomationProperties.SetAutomationId(word, id + "Open");
            word.Click += (_, _) => App.Window?.ShowPage(page);
            // The link sits between the tappable area and the chevron; without a link, column 1
            // stays empty.
            Grid.SetColumn(word, 1);
            head.Children.Add(word);
        }

        _fold.Content = _chevron;
        _fold.Style = Ui.StyleOf("MacPlainButton");
        // Replaces the padding and, below, the font size set in the field initializers.
        _fold.Width = 26; _fold.Height = 26; _fold.Padding = new(0);
        _chevron.FontSize = 11;
        _chevron.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        AutomationProperties.SetAutomationId(_fold, id + "Fold");
        _fold.Click += (_, _) => Toggle();
        Grid.SetColumn(_fold, 2);
        head.Children.Add(_fold);

        stack.Children.Add(head);
        stack.Children.Add(Body);
        Content = Mac.Card(stack);
        // The handler is attached only while loaded, so the static event does not keep unloaded
        // panels alive; the panel also refreshes on load to catch changes made while it was
        // unloaded.
        Loaded += (_, _) => { Folds.Changed += ShowFold; ShowFold(); };
        Unloaded += (_, _) => Folds.Changed -= ShowFold;
        // Sets the initial look before the panel is loaded.
        ShowFold();
    }

    /// <summary>
    /// Passes the state before the click; Folds inverts it.
    /// </summary>
    private void Toggle() => Folds.Toggle(_key, Folds.IsClosed(_key));

    private void ShowFold()
    {
        var closed = Folds.IsClosed(_key);
        Body.Visibility = closed ? Visibility.Collapsed : Visibility.Visible;
        _chevron.Glyph = closed ? "\uE76C" : "\uE70D";
        var action = closed ? "Show " : "Fold up ";
        AutomationProperties.SetName(_fold, action + _title);
        ToolTipService.SetToolTip(_fold, action + _title + " (Alt-click: every section)");
    }
}
