/*
 * Keeps two small building blocks for the folder-pair page: a Part that rebuilds a Border's
 * content only when it is given a new key, and a Group record that describes one section of the
 * pair list.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Collections.Generic;
using Windows.System;
using NasSync.Core;
using NasSync.Core.Protect;
using NasSync.Core.Status;
using NasSync.Core.Sync;

namespace NasSync.App.Pages;

public sealed partial class FileSyncPage : Page, IShownPage
{
    /// <summary>A place on the page that holds one piece of UI. It is only rebuilt when
    /// its key changes.</summary>
    private sealed class Part
    {
        /// <summary>
        /// Null at first and after Reset, so the next Show with any non-null key builds again.
        /// </summary>
        string _key;

        public Border Host { get; } = new Border();

        /// <summary>Builds the content for the key. False when that key is already shown.</summary>
        public bool Show(string key, System.Func<UIElement> build)
        {
            // Compares string values, so a repeated key leaves the current child in place, even if
            // build would now return different content.
            if (key == _key)
            {
                return false;
            }

            _key = key;
            Host.Child = null;
            Host.Child = build();
            return true;
        }

        public void Reset()
        {
            _key = null;
        }
    }

    /// <summary>A section of the pair list, with its heading, help, glyph and colour.</summary>
    private sealed record Group(string Id, string Title, string Help, string Glyph,
                                Windows.UI.Color Tint, List<Pair> Pairs)
    {
        /// <summary>The section of what needs attention, and the one of every pair.</summary>
        public const string Attention = "attention", Everything = "everything";

        /// <summary>Every section folds except the one that needs attention.</summary>
        public bool Foldable => Id != "attention";
    }
}
