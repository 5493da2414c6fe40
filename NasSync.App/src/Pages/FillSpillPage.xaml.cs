/*
 * Builds a page whose body stacks the Fill/Spill bar above a panel of five statistics dashboards,
 * and redraws them all from the current app state. While the page is shown, page-list and
 * statistics change events each trigger a redraw, and hiding detaches both. A pair added through
 * the bar goes to FileSyncPage, and only a successful add asks the app state to refresh.
 */
#nullable disable
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using NasSync.Core;

namespace NasSync.App.Pages
{
    /// <summary>
    /// The "File Sync" area's hub. The Fill/Spill sits at the top as a compact bar; once there are
    /// enabled pairs, its dashboards show the fill-spill statistics below it.
    /// </summary>
    public sealed partial class FillSpillPage : Page, IShownPage
    {
        /// <summary>The Fill/Spill control, shown as a bar on this page.</summary>
        private readonly FillSpillPanel _panel;

        private readonly StackPanel _dashboards = new StackPanel
        {
            Spacing = 16,
        };
        private readonly SpillLivePanel _live = new SpillLivePanel();
        private readonly SpillDailyPanel _daily = new SpillDailyPanel();
        private readonly SpillTrendPanel _trend = new SpillTrendPanel();
        private readonly SpillServicesPanel _services = new SpillServicesPanel();
        private readonly SpillKindsPanel _kinds = new SpillKindsPanel();

        public FillSpillPage()
        {
            InitializeComponent();
            // The bar receives two callbacks: one that passes its bool on to AddAsync, and
            // Changed, which asks AppState to refresh.
            _panel = new FillSpillPanel((spill) => AddAsync(spill), Changed);
            // The Fill/Spill bar on top, then the dashboards below it.
            _dashboards.Children.Add(_live);
            _dashboards.Children.Add(_daily);
            _dashboards.Children.Add(_trend);
            _dashboards.Children.Add(_services);
            _dashboards.Children.Add(_kinds);
            Body.Children.Add(_panel);
            Body.Children.Add(_dashboards);
        }

        public void Warm() => Show();

        /// <summary>Show the Fill/Spill control whenever this tab opens.</summary>
        public void Shown()
        {
            // Each call adds one more handler, so two Shown calls without Hidden make every event
            // run Show twice.
            AppState.Current.PagesChanged += Show;
            SpillStats.Changed += Show;
            Show();
        }
        public void Hidden()
        {
            AppState.Current.PagesChanged -= Show;
            SpillStats.Changed -= Show;
        }

        private void Changed() => AppState.Current.Refresh();

        private void Show()
        {
            var state = AppState.Current;
            _panel.Update(state);
            var pairs = state.Settings.FileSync.Pairs.Where(p => p.Enabled).ToList();

            _dashboards.Visibility = pairs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // With no enabled pairs, the dashboards are collapsed and keep their earlier contents,
            // because none of their Update methods runs.
            if (pairs.Count == 0) return;
            _live.Update(state, pairs);
            _daily.Update(pairs);
            _trend.Update(state, pairs);
            _services.Update(state, pairs);
            _kinds.Update(pairs);
        }

        private async Task AddAsync(bool spill)
        {
            // A null result means no pair was added, so no refresh is requested.
            if (await FileSyncPage.AddNewPairAsync(spill) != null) Changed();
        }
    }
}
