/*
 * Whether this PC reaches the internet at all, so a product site that doesn't answer can be told
 * apart from a PC that is offline: Windows' own connectivity check (the one behind the network
 * icon) says so for the connection in use.
 */
using System.Threading.Tasks;
using Windows.Networking.Connectivity;

namespace NasSync.App;

internal sealed partial class Updater
{
    /// <summary>
    /// True when Windows reports internet access on the current connection; false when it reports
    /// less, has no connection, or can't be asked.
    /// </summary>
    static Task<bool> InternetWorksAsync() => Task.Run(() =>
    {
        try
        {
            return NetworkInformation.GetInternetConnectionProfile()?.GetNetworkConnectivityLevel()
                == NetworkConnectivityLevel.InternetAccess;
        }
        catch (System.Exception e)
        {
            Core.Log.Write("app", $"couldn't ask Windows whether the internet works: {e.Message}");
            return false;
        }
    });
}
