using NasSync.Core.Browser;
using System.Collections.Generic;

namespace NasSync.App.Pages;

/// <summary>One place in the sidebar — a drive, a share, or Home.</summary>
internal sealed record BrowserPlace(string Name, string Path, string Glyph, string? Share = null);

/// <summary>One device on the network and the places it shows.</summary>
internal sealed record BrowserDevice(string Id, string Name, DeviceKind Kind, string? Host, IReadOnlyList<BrowserPlace> Places)
{
    /// <summary>The sidebar tile's icon for the kind of device.</summary>
    public string Glyph => Kind switch
    {
        DeviceKind.Nas => "server.rack",
        DeviceKind.Pc => "\uE977",
        _ => "\uEDA2",
    };
}
