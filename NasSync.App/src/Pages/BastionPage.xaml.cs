/*
 * Builds the vault page in code: a welcome card shown only while there are no vaults, one
 * BastionCard per vault id, and an add button shown once at least one exists. Shown subscribes to
 * store, page and fold events and starts a 15-second timer that ticks every card, and Hidden must
 * remove exactly those handlers. Show is the single refresh path. It rebuilds the welcome card
 * only when its key changes, drops cards whose ids have gone, and reorders the list only when the
 * id order differs. It then updates every card. Warm fills the page through the same path.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using NasSync.Core.Bastion;

namespace NasSync.App.Pages;

public sealed partial class BastionPage : Page, IShownPage
{
    /// <summary>
    /// Keyed by vault id so Show can reuse an existing card instead of building a new one when the
    /// order changes.
    /// </summary>
    private readonly Dictionary<string, BastionCard> _cards = new();
    private readonly Border _welcome = new();
    private readonly StackPanel _list = new() { Spacing = 16 };
    private readonly Grid _add = new();
    private DispatcherQueueTimer? _timer;
    /// <summary>
    /// The count and Basic pair the welcome card was last built for; clearing it forces the next
    /// Show to rebuild the card.
    /// </summary>
    private string _welcomeKey = "";

    public BastionPage()
    {
        InitializeComponent();
        Body.Children.Add(_welcome);
        Body.Children.Add(_list);
        var add = new Button
        {
            Style = Ui.StyleOf("MacButton"),
            Content = Mac.Line(Mac.Icon("\uE710", 12, Mac.B("MacButtonText")),
                Mac.Text("Add Another Bastion", "MacCallout")),
        };
        AutomationProperties.SetName(add, "Add Another Bastion");
        AutomationProperties.SetAutomationId(add, "BastionAddAnother");
        // Setup is posted onto the page's dispatcher through GuardedQueue rather than awaited
        // inside the click handler.
        add.Click += (_, _) => GuardedQueue.Post(DispatcherQueue, () => BastionStore.SetUpAsync());
        _add.Children.Add(add);
        Body.Children.Add(_add);
    }

    public void Warm() => Show();

    public void Shown()
    {
        BastionStore.Changed += Show;
        BastionStore.FilesChanged += FilesChanged;
        BastionStore.JobMoved += JobMoved;
        AppState.Current.PagesChanged += Show;
        Folds.Changed += Redraw;
        // The timer is created once and reused across show and hide cycles; Hidden detaches Tick,
        // so the handler is attached once per visible period.
        _timer ??= DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(15);
        _timer.Tick += Tick;
        _timer.Start();
        Show();
        // Runs after Show, so every card, including any Show has just created, exists before
        // CatchUp is called.
        foreach (var card in _cards.Values) card.CatchUp();
    }

    public void Hidden()
    {
        BastionStore.Changed -= Show;
        BastionStore.FilesChanged -= FilesChanged;
        BastionStore.JobMoved -= JobMoved;
        AppState.Current.PagesChanged -= Show;
        Folds.Changed -= Redraw;
        if (_timer is { } timer)
        {
            timer.Tick -= Tick;
            timer.Stop();
        }
    }

    private void Tick(DispatcherQueueTimer sender, object args)
        => Faults.Run(() => { foreach (var card in _cards.Values) card.Tick(); });

    private void FilesChanged(string id)
    {
        // An event for an id that has no card yet is ignored.
        if (_cards.TryGetValue(id, out var card)) card.FilesChanged();
    }

    private void JobMoved(string id, TransferJob job)
    {
        if (_cards.TryGetValue(id, out var card)) card.JobMoved();
    }

    private void Redraw()
    {
        // Clearing the key makes Show rebuild the welcome card even though the count and Basic
        // flag are unchanged.
        _welcomeKey = "";
        Show();
    }

    private void Show()
    {
        var all = BastionStore.List;
        // The key combines the vault count with Basic, which changes one welcome line. For
        // example, "0|True" to "0|False" rebuilds the card, while "2|False" to "3|False" only sets
        // Child to null again.
        var welcomeKey = $"{all.Count}|{AppState.Current.Basic}";
        if (welcomeKey != _welcomeKey)
        {
            _welcomeKey = welcomeKey;
            _welcome.Child = all.Count == 0 ? Welcome() : null;
            _welcome.Visibility = all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            _add.Visibility = all.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        var order = all.Select(b => b.Id).ToList();
        // ToList snapshots the stale keys so the dictionary is not changed while Except is still
        // reading it.
        foreach (var id in _cards.Keys.Except(order).ToList()) _cards.Remove(id);
        var current = _list.Children.OfType<BastionCard>().Select(c => c.Id);
        // The children are rebuilt only when the shown id sequence differs from the store order. A
        // store of [a, b] shown as [b, a] is rebuilt, while a matching order leaves the visual
        // tree alone.
        if (!current.SequenceEqual(order))
        {
            _list.Children.Clear();
            foreach (var id in order)
            {
                if (!_cards.TryGetValue(id, out var card))
                {
                    card = new BastionCard(id);
                    _cards[id] = card;
                }
                _list.Children.Add(card);
            }
        }
        // Every card is updated on each Show, whether or not the list was rebuilt.
        foreach (var card in _cards.Values) card.Update(false);
    }

    private static Border Welcome()
    {
        var stack = new StackPanel { Spacing = 14 };
        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.Children.Add(Mac.Feature("Bastion", 48));
        var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Mac.Text("Bastion", "MacTitle3"));
        words.Children.Add(Mac.Secondary("Encrypted (AES-256), for the files you want locked away"));
        Grid.SetColumn(words, 1);
        head.Children.Add(words);
        stack.Children.Add(head);
        stack.Children.Add(Mac.Divider());
        var points = new StackPanel { Spacing = 8 };
        points.Children.Add(Line("\uEA18", "Opens in NAS Sync with its password, Windows Hello or Credential Manager"));
        points.Children.Add(Line("\uE72E", "Locks itself when it isn't in use, and when the PC sleeps or locks"));
        points.Children.Add(Line("\uEC61", "Files you move in are checked byte for byte before the originals go to the Recycle Bin"));
        // This wording depends on AppState.Current.Basic, which is why Basic is part of the
        // welcome key.
        points.Children.Add(Line("externaldrive.connected.to.line.below", AppState.Current.Basic
            ? "A copy on your NAS is part of NAS Sync Pro"
            : "Keeps a copy on your NAS, brought up to date each time it locks"));
        stack.Children.Add(points);
        var go = Mac.Button("Set Up a Bastion", () => BastionStore.SetUpAsync(),
            "MacProminentButton", true, null);
        AutomationProperties.SetAutomationId(go, "BastionSetUp");
        stack.Children.Add(Mac.Spread(Mac.Secondary(
            "You can also right-click files in the File Browser and choose Move to Bastion.", wrap: true), go));
        var card = Mac.Card(stack, 18);
        AutomationProperties.SetAutomationId(card, "BastionWelcome");
        return card;
    }

    private static Grid Line(string glyph, string text)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        // A fixed 18-pixel icon column keeps every line's text aligned, whatever glyph it uses.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(Mac.Symbol(glyph, 14));
        var words = Mac.Text(text, "MacBody", wrap: true);
        Grid.SetColumn(words, 1);
        grid.Children.Add(words);
        return grid;
    }
}
