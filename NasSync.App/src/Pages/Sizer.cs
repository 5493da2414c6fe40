/*
 * A grip that shows a resize pointer while the pointer is over it. WinUI keeps an element's cursor
 * behind the protected ProtectedCursor, so the grip is a Grid of its own that sets it; what a drag
 * does is up to whoever handles its pointer events (the browser's column grips).
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace NasSync.App.Pages;

/// <summary>A panel that shows the given system pointer shape, such as a left-right arrow, while the pointer is over it.</summary>
internal sealed class Sizer : Grid
{
    /// <summary>A grip with this pointer shape.</summary>
    public Sizer(InputSystemCursorShape shape)
    {
        ProtectedCursor = InputSystemCursor.Create(shape);
    }
}
