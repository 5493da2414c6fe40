/*
 * Shows a notice as one tinted line of text whose visibility stands for IsOpen; any change to
 * title, message or severity redraws text and colour at once.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace NasSync.App;

/// <summary>InfoBar replacement in a callout look: one selectable, wrapping
/// line of text showing the message (or the title when there is no message),
/// tinted orange for warnings, red for errors and secondary otherwise.</summary>
public sealed class MacNote : UserControl
{
    readonly TextBlock _text = Mac.Text("", "MacCallout", wrap: true);
    string _title = "";
    string _message = "";
    InfoBarSeverity _severity;

    public MacNote()
    {
        _text.IsTextSelectionEnabled = true;
        Content = _text;
        // Hidden until IsOpen is set, like a closed bar.
        Visibility = Visibility.Collapsed;
        Draw();
    }

    public bool IsOpen { get => Visibility == Visibility.Visible; set => Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
    public InfoBarSeverity Severity { get => _severity; set { _severity = value; Draw(); } }
    public string Title { get => _title; set { _title = value; Draw(); } }
    public string Message { get => _message; set { _message = value; Draw(); } }
    public bool IsClosable { get; set; } = false;

    void Draw()
    {
        // An empty message falls back to the title, so setting Title alone is enough for a
        // one-part notice.
        _text.Text = _message.Length > 0 ? _message : _title;
        // Every severity other than warning and error, success included, takes the secondary text
        // colour.
        _text.Foreground = _severity switch
        {
            InfoBarSeverity.Warning => Mac.ForText(Mac.C("MacOrange")),
            InfoBarSeverity.Error => Mac.ForText(Mac.C("MacRed")),
            _ => Mac.B("MacSecondaryText"),   // SwiftUI's .secondary
        };
    }
}
