/*
 * Records the browser's pane layout and each pane's tree and hidden-file settings, with the second
 * pane falling back to the first, and renders them as a sentence whose pane names follow the
 * layout.
 */
namespace NasSync.Core;

/// <summary>How the file browser looks: its pane layout, and per pane whether it shows a tree and hidden files.</summary>
public sealed record BrowserLook(string Layout, bool Hidden, bool Tree, bool? Hidden2 = null, bool? Tree2 = null)
{
    /// <summary>Whether the second pane shows hidden files - the first pane's setting unless it has its own.</summary>
    public bool SecondHidden => Hidden2 ?? Hidden;

    /// <summary>Whether the second pane shows a tree - the first pane's setting unless it has its own.</summary>
    public bool SecondTree => Tree2 ?? Tree;

    /// <summary>The look described in words.</summary>
    public string Words {
        get {
            // Any layout other than single or rows reads as side by side.
            string panes = Layout switch {
                "single" => "one pane",
                "rows" => "two panes stacked",
                _ => "two panes side by side",
            };
            // Matching panes get one unnamed description: rows with Tree false and Hidden true
            // gives "two panes stacked showing hidden files".
            if (SecondHidden == Hidden && SecondTree == Tree)
                return panes + Look(Tree, Hidden, false);
            if (Layout == "single")
                return $"{panes}{Look(Tree, Hidden, true)} (the second pane, when shown,{Look(SecondTree, SecondHidden, true)})";
            string first, second;
            if (Layout == "rows") {
                first = "top";
                second = "bottom";
            } else {
                first = "left";
                second = "right";
            }
            return $"{panes}, the {first}{Look(Tree, Hidden, true)}, the {second}{Look(SecondTree, SecondHidden, true)}";
        }
    }

    /// <summary>
    /// The named flag spells out List view only when panes are contrasted, so an unnamed list view
    /// adds nothing.
    /// </summary>
    private static string Look(bool tree, bool hidden, bool named) =>
        (tree ? " in Tree view" : named ? " in List view" : "") + (hidden ? " showing hidden files" : "");
}
