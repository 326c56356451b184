// Stand-in for WinUILibrary's ErrorWindow, MsgBox, VersionBox and visual-tree helpers (the maker's library): only what the app calls.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace WinUILibrary
{
    public enum MessageBoxButton { OK, YesNo }

    public enum MessageBoxImage { Question, Warning }

    public enum MessageBoxResult { None, OK, Yes, No }

    /// <summary>
    /// A window that shows only an error message.
    /// </summary>
    public sealed class ErrorWindow : Window
    {
        public ErrorWindow(string title, string message)
        {
            Title = title;
            Content = new TextBlock { Text = message, Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap };
            AppWindow.Resize(new Windows.Graphics.SizeInt32(520, 220));
        }
    }

    public static class MsgBox
    {
        /// <summary>
        /// A modal dialog over the owner's page with the message, its icon and the buttons asked for.
        /// </summary>
        public static async Task<MessageBoxResult> Show(FrameworkElement owner, string message, string title, MessageBoxButton button, MessageBoxImage image)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            panel.Children.Add(new FontIcon { Glyph = MessageBoxImage.Question == image ? "\uE9CE" : "\uE7BA", FontSize = 28 });
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            var dialog = new ContentDialog
            {
                XamlRoot = owner.XamlRoot,
                RequestedTheme = owner.ActualTheme,
                Title = title,
                Content = panel,
                DefaultButton = ContentDialogButton.Primary,
            };
            if (MessageBoxButton.YesNo == button)
            {
                dialog.PrimaryButtonText = "Yes";
                dialog.CloseButtonText = "No";
                return ContentDialogResult.Primary == await dialog.ShowAsync() ? MessageBoxResult.Yes : MessageBoxResult.No;
            }
            dialog.PrimaryButtonText = "OK";
            return ContentDialogResult.Primary == await dialog.ShowAsync() ? MessageBoxResult.OK : MessageBoxResult.None;
        }

        /// <summary>
        /// A notice with its symbol in the middle of the owner; with autoClose it goes after delay ms.
        /// </summary>
        public static async Task PopupMsg(FrameworkElement owner, string message, string? title, Symbol symbol, bool autoClose, int delay)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            panel.Children.Add(new SymbolIcon(symbol));
            panel.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(title) ? message : $"{title}\n{message}", VerticalAlignment = VerticalAlignment.Center });
            var border = new Border
            {
                Child = panel,
                Padding = new Thickness(16),
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(ElementTheme.Dark == owner.ActualTheme
                    ? Windows.UI.Color.FromArgb(0xF0, 0x2B, 0x2B, 0x2B) : Windows.UI.Color.FromArgb(0xF0, 0xF9, 0xF9, 0xF9)),
            };
            border.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            var popup = new Popup
            {
                XamlRoot = owner.XamlRoot,
                Child = border,
                RequestedTheme = owner.ActualTheme,
                HorizontalOffset = (owner.ActualWidth - border.DesiredSize.Width) / 2,
                VerticalOffset = (owner.ActualHeight - border.DesiredSize.Height) / 2,
                IsOpen = true,
            };
            if (!autoClose) return;
            await Task.Delay(delay);
            popup.IsOpen = false;
        }
    }

    public class VersionInfo
    {
        public Window? Owner { get; set; }
        public string Title { get; set; } = string.Empty;
        public Version? Version { get; set; }
        public string VectorUrl { get; set; } = string.Empty;
        public string Copyright { get; set; } = string.Empty;
        public ImageSource? IconImage { get; set; }
    }

    public static class VersionBox
    {
        /// <summary>
        /// A dialog over the owner window with the icon, title, version, copyright and the link.
        /// </summary>
        public static async Task<ContentDialogResult> Show(VersionInfo info)
        {
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(new Image { Source = info.IconImage, Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Left });
            panel.Children.Add(new TextBlock { Text = $"Version {info.Version}" });
            panel.Children.Add(new TextBlock { Text = info.Copyright });
            if (Uri.TryCreate(info.VectorUrl, UriKind.Absolute, out var uri))
            {
                panel.Children.Add(new HyperlinkButton { Content = info.VectorUrl, NavigateUri = uri });
            }
            var root = info.Owner?.Content as FrameworkElement;
            var dialog = new ContentDialog
            {
                XamlRoot = root?.XamlRoot,
                RequestedTheme = root?.ActualTheme ?? ElementTheme.Default,
                Title = info.Title,
                Content = panel,
                CloseButtonText = "OK",
            };
            return await dialog.ShowAsync();
        }
    }

    public static class VisualTreeExtensions
    {
        /// <summary>
        /// The first element of type T named name below root, such as a template part.
        /// </summary>
        public static T? FindControl<T>(this FrameworkElement root, string name) where T : FrameworkElement
        {
            return Descendants(root).OfType<T>().FirstOrDefault(e => e.Name == name);
        }

        /// <summary>
        /// The first element of type T below root, nearest first.
        /// </summary>
        public static T? FindDescendant<T>(this DependencyObject root) where T : DependencyObject
        {
            return Descendants(root).OfType<T>().FirstOrDefault();
        }

        private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
        {
            var queue = new Queue<DependencyObject>([root]);
            while (queue.TryDequeue(out var parent))
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    yield return child;
                    queue.Enqueue(child);
                }
            }
        }
    }
}
