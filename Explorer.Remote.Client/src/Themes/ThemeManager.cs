using System.Windows;
using System.Windows.Media;

namespace Explorer.Remote.Client.Themes
{
    /// <summary>
    /// Swaps the brushes the main window takes as DynamicResource; App.xaml holds the light ones.
    /// </summary>
    public static class ThemeManager
    {
        public static void ApplyTheme(bool isRedTheme)
        {
            SetBrush("HeaderBackgroundBrush", isRedTheme ? "#B91C1C" : "#FFFFFF");
            SetBrush("HeaderForegroundBrush", isRedTheme ? "#FFFFFF" : "#111827");
            SetBrush("WindowBackgroundBrush", isRedTheme ? "#FEF2F2" : "#F3F4F6");
            SetBrush("AccentBrush", isRedTheme ? "#DC2626" : "#2563EB");
        }

        private static void SetBrush(string key, string color)
        {
            Application.Current.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!);
        }
    }
}
