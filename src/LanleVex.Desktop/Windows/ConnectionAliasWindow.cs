using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LanleVex.Desktop;

public sealed class ConnectionAliasWindow : Window
{
    private readonly TextBox _name = new() { Margin = new Thickness(0, 6, 0, 8), Padding = new Thickness(11, 9, 11, 9) };
    private readonly TextBlock _error = new() { Foreground = Brush("#DC2626"), Margin = new Thickness(0, 0, 0, 10) };
    public string Alias => _name.Text.Trim();

    public ConnectionAliasWindow(string currentName)
    {
        Title = "Renomear conexão"; Width = 460; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent; ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI Variable, Segoe UI");
        _name.Text = currentName;
        Loaded += (_, _) => { _name.Focus(); _name.SelectAll(); };
        var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 26) };
        panel.Children.Add(new TextBlock { Text = "Dê um nome fácil de reconhecer a este computador na lista de conexões.", Foreground = Brush("#64748B"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
        panel.Children.Add(new TextBlock { Text = "Nome da conexão", FontWeight = FontWeights.SemiBold, Foreground = Brush("#334155") });
        panel.Children.Add(_name);
        panel.Children.Add(_error);
        var cancel = new Button { Content = "Cancelar", Style = Application.Current.FindResource("SecondaryButton") as Style, IsCancel = true };
        var save = new Button { Content = "Salvar nome", Margin = new Thickness(9, 0, 0, 0), IsDefault = true };
        save.Click += (_, _) => { if (Alias.Length == 0) { _error.Text = "Informe um nome para a conexão."; _name.Focus(); return; } DialogResult = true; };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(cancel); actions.Children.Add(save); panel.Children.Add(actions);
        var close = new Button { Content = "\uE8BB", Style = Application.Current.FindResource("TitleBarCloseButton") as Style, Width = 44, Height = 44 };
        close.Click += (_, _) => DialogResult = false;
        var titleBar = new Border { Height = 58, Background = Brush("#0A1020"), CornerRadius = new CornerRadius(16, 16, 0, 0), Padding = new Thickness(18, 0, 8, 0) };
        titleBar.MouseLeftButtonDown += (_, args) => { if (args.LeftButton == MouseButtonState.Pressed) DragMove(); };
        var header = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        var brand = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        brand.Children.Add(new Image { Width = 30, Height = 30, Source = (ImageSource)Application.Current.FindResource("LanleVexLogo") });
        brand.Children.Add(new TextBlock { Text = "Renomear conexão", Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(brand);
        titleBar.Child = header;
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(titleBar);
        Grid.SetRow(panel, 1);
        grid.Children.Add(panel);
        Content = new Border { Background = Brushes.White, BorderBrush = Brush("#DDE5F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Child = grid, Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 34, ShadowDepth = 10, Opacity = .22, Color = Colors.Black } };
    }

    private static SolidColorBrush Brush(string color) => new((Color)ColorConverter.ConvertFromString(color));
}
