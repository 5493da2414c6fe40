namespace NasSync.Core.Status;

/// <summary>One storage box: its shares, how many are connected or waiting, and its disk size.</summary>
public sealed record NasRow(string Host, bool Main, int Shares, int Connected, int Waiting, long Total, long Free, string TopUnc = "")
{
    /// <summary>The fraction of the box's disk that is in use, or 0 when the source did not say.</summary>
    public double UsedShare => Total > 0 ? 1 - (double)Free / Total : 0;
}
