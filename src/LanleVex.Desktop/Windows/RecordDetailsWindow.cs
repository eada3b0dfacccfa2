using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LanleVex.Desktop;

public sealed class RecordDetailsWindow : Window
{
    public RecordDetailsWindow(string title, string subtitle, IEnumerable<KeyValuePair<string, string>> rows)
    {
        Title = title; Width = 560; SizeToContent = SizeToContent.Height; MaxHeight = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent; ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI Variable, Segoe UI");
        var table = new Grid();
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach (var (label, value) in rows)
        {
            var row = table.RowDefinitions.Count;
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var name = new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Foreground = Brush("#64748B"), Margin = new Thickness(0, 0, 12, 12), TextWrapping = TextWrapping.Wrap };
            var text = new TextBox { Text = string.IsNullOrWhiteSpace(value) ? "—" : value, IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(0), Foreground = Brush("#0F172A"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
            Grid.SetRow(name, row); Grid.SetRow(text, row); Grid.SetColumn(text, 1);
            table.Children.Add(name); table.Children.Add(text);
        }
        var details = new Border { Background = Brush("#F8FAFC"), BorderBrush = Brush("#E2E8F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 15, 16, 3), Child = table };
        var body = new Grid { Margin = new Thickness(28, 22, 28, 26) };
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var heading = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        heading.Children.Add(new TextBlock { Text = title, Foreground = Brush("#0F172A"), FontSize = 22, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        heading.Children.Add(new TextBlock { Text = subtitle, Foreground = Brush("#64748B"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        body.Children.Add(heading);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = details };
        Grid.SetRow(scroll, 1); body.Children.Add(scroll);
        var done = new Button { Content = "Fechar", Style = Application.Current.FindResource("SecondaryButton") as Style, MinWidth = 118, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        Grid.SetRow(done, 2); body.Children.Add(done);
        var close = new Button { Content = "\uE8BB", Style = Application.Current.FindResource("TitleBarCloseButton") as Style, Width = 44, Height = 44 };
        close.Click += (_, _) => Close();
        var titleBar = new Border { Height = 58, Background = Brush("#0A1020"), CornerRadius = new CornerRadius(16, 16, 0, 0), Padding = new Thickness(18, 0, 8, 0) };
        titleBar.MouseLeftButtonDown += (_, args) => { if (args.LeftButton == MouseButtonState.Pressed) DragMove(); };
        var header = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        var brand = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        brand.Children.Add(new Image { Width = 30, Height = 30, Source = (ImageSource)Application.Current.FindResource("LanleVexLogo") });
        brand.Children.Add(new TextBlock { Text = "LANLEVEX  ·  DETALHES", Foreground = Brushes.White, FontWeight = FontWeights.Bold, Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(brand);
        titleBar.Child = header;
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(titleBar);
        Grid.SetRow(body, 1);
        grid.Children.Add(body);
        Content = new Border { Background = Brushes.White, BorderBrush = Brush("#DDE5F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Child = grid, Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 34, ShadowDepth = 10, Opacity = .22, Color = Colors.Black } };
    }

    private static SolidColorBrush Brush(string color) => new((Color)ColorConverter.ConvertFromString(color));
}
