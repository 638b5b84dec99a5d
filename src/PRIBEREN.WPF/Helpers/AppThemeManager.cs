/*
 * Paints windows and pages with one shared light background brush. Apply and ApplyToOpenWindows
 * sweep every window the application holds and then the given root, while PrepareWindow paints one
 * window at once and again when it loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PRIBEREN.WPF.Helpers
{
    internal static class AppThemeManager
    {
        /// <summary>
        /// Frozen by Solid, so this single instance can be shared by every window.
        /// </summary>
        private static readonly Brush LightPage = Solid("#F5F7FB");

        public static bool IsDark => false;

        public static void Apply(bool dark, DependencyObject root)
        {
            ApplyToOpenWindows();
            ApplyToRoot(root);
        }

        public static void ApplyToOpenWindows()
        {
            foreach (Window window in Application.Current.Windows)
            {
                ApplyToRoot(window);
            }
        }

        /// <summary>
        /// A Window gets the brush and returns early, a Page gets it as well, and any other element
        /// is left unchanged.
        /// </summary>
        public static void ApplyToRoot(DependencyObject root)
        {
            if (root is Window window)
            {
                window.Background = LightPage;
                return;
            }

            if (root is Page page)
            {
                page.Background = LightPage;
            }
        }

        public static void PrepareWindow(Window window)
        {
            window.Loaded += (_, _) => ApplyToRoot(window);
            ApplyToRoot(window);
        }

        private static SolidColorBrush Solid(string color)
        {
            // The converter turns the hex string into a SolidColorBrush; freezing makes it
            // read-only and usable from any thread.
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
            brush.Freeze();
            return brush;
        }
    }
}
