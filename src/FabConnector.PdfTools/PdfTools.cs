using System.Windows;

namespace FabConnector.PdfTools
{
    /// <summary>Screen-side utilities bundled with the PDF connector.</summary>
    public static class PdfTools
    {
        /// <summary>
        /// Opens the non-modal split window. If <paramref name="owner"/> is null or not loaded it opens
        /// centred on screen, so the caller can pass <see cref="System.Windows.Application.MainWindow"/> or null.
        /// </summary>
        public static void ShowSplitWindow(Window owner)
        {
            var window = new SplitWindow();
            // WPF does not accept an owner that has not been shown, so an unloaded owner is left
            // unset and the window centres on screen.
            if (owner != null && owner.IsLoaded)
                window.Owner = owner;
            else
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Show rather than ShowDialog, so the caller is not blocked. Activate brings the new
            // window to the front.
            window.Show();
            window.Activate();
        }
    }
}
