/*
 * A Grid that lays out like any other but gives UI Automation a custom peer, so assistive tools
 * see it as an image-type control with class name Chart.
 */
namespace NasSync.App.Pages
{
    internal sealed class ChartArea : Microsoft.UI.Xaml.Controls.Grid
    {
        // Reports automation metadata for assistive technologies.
        protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        {
            // Returning this nested peer in place of the default Grid peer is what makes the
            // custom metadata below apply.
            return new ChartPeer(this);
        }

        // Accessibility-only peer; it does not change rendering behavior.
        private sealed class ChartPeer : Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer
        {
            public ChartPeer(ChartArea owner) : base(owner)
            {
            }

            protected override Microsoft.UI.Xaml.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
            {
                // Image replaces the default control type, so assistive tools identify the area as
                // a picture.
                return Microsoft.UI.Xaml.Automation.Peers.AutomationControlType.Image;
            }

            protected override string GetClassNameCore()
            {
                return "Chart";
            }

            protected override bool IsControlElementCore()
            {
                // Returning true here and in IsContentElementCore keeps the element in both the
                // control and content views of the automation tree, so clients that filter by
                // either view still find it.
                return true;
            }

            protected override bool IsContentElementCore()
            {
                return true;
            }
        }
    }
}
