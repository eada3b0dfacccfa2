using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LanleVex.Desktop;

/// <summary>
/// Small WPF confirmation dialog used for access-control events on the customer computer. It is shown with an owner
/// window so the consent prompt stays attached to the session UI.
/// </summary>
public sealed class ConsentDialogWindow : Window
{
    private ConsentDialogWindow(string title, string message, string detail, string allowText)
    {
        Title = "LanleVex — " + title;
        Width = 540;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Brushes.Transparent;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable, Segoe UI");

        var close = new Button { Content = "\uE8BB", Style = Application.Current.FindResource("TitleBarCloseButton") as Style, Width = 44, Height = 44 };
        close.Click += (_, _) => DialogResult = false;

        var titleBar = new Border { Height = 64, Background = Brush("#0A1020"), CornerRadius = new CornerRadius(18, 18, 0, 0), Padding = new Thickness(20, 0, 9, 0) };
        titleBar.MouseLeftButtonDown += (_, args) => { if (args.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };
        var titleRow = new DockPanel();
        DockPanel.SetDock(close, System.Windows.Controls.Dock.Right);
        titleRow.Children.Add(close);
        var brand = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        brand.Children.Add(new Image { Width = 34, Height = 34, Source = (System.Windows.Media.ImageSource)Application.Current.FindResource("LanleVexLogo") });
        var brandText = new StackPanel { Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        brandText.Children.Add(new TextBlock { Text = "LANLEVEX", Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 14 });
        brandText.Children.Add(new TextBlock { Text = "PERMISSÃO DE SEGURANÇA", Foreground = Brush("#8EA2BF"), FontWeight = FontWeights.SemiBold, FontSize = 9 });
        brand.Children.Add(brandText);
        titleRow.Children.Add(brand);
        titleBar.Child = titleRow;

        var badge = new Border { Width = 58, Height = 58, CornerRadius = new CornerRadius(18), Background = Brush("#EAF2FF"), Child = new TextBlock { Text = "✓", Foreground = Brush("#2563EB"), FontWeight = FontWeights.Bold, FontSize = 27, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        var copy = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(new TextBlock { Text = title, Foreground = Brush("#0F172A"), FontWeight = FontWeights.Bold, FontSize = 22, TextWrapping = TextWrapping.Wrap });
        copy.Children.Add(new TextBlock { Text = "Uma ação do técnico precisa da sua autorização.", Foreground = Brush("#64748B"), Margin = new Thickness(0, 5, 0, 0), FontSize = 13 });
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        header.Children.Add(badge);
        header.Children.Add(copy);

        var detailBox = new Border
        {
            Background = Brush("#F8FAFC"), BorderBrush = Brush("#E2E8F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(15), Margin = new Thickness(0, 20, 0, 0),
            Child = new TextBlock { Text = detail, Foreground = Brush("#334155"), FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 21 }
        };

        var body = new StackPanel { Margin = new Thickness(28, 26, 28, 26) };
        body.Children.Add(header);
        body.Children.Add(new TextBlock { Text = message, Foreground = Brush("#334155"), FontSize = 14, TextWrapping = TextWrapping.Wrap, LineHeight = 22, Margin = new Thickness(0, 22, 0, 0) });
        body.Children.Add(detailBox);
        body.Children.Add(new TextBlock { Text = "Nada será transferido se você negar. A decisão ficará registrada na auditoria da sessão.", Foreground = Brush("#64748B"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0) });

        var deny = new Button { Content = "Negar", Style = Application.Current.FindResource("SecondaryButton") as Style, MinWidth = 118 };
        deny.Click += (_, _) => DialogResult = false;
        var allow = new Button { Content = allowText, MinWidth = 150, Margin = new Thickness(10, 0, 0, 0) };
        allow.Click += (_, _) => DialogResult = true;
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 22, 0, 0) };
        actions.Children.Add(deny);
        actions.Children.Add(allow);
        body.Children.Add(actions);

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(titleBar);
        Grid.SetRow(body, 1);
        grid.Children.Add(body);
        Content = new Border
        {
            Background = Brushes.White, BorderBrush = Brush("#DDE5F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 38, ShadowDepth = 12, Opacity = .24, Color = System.Windows.Media.Colors.Black },
            Child = grid
        };
    }

    public static bool Ask(Window? owner, string title, string message, string detail, string allowText = "Permitir")
    {
        var dialog = new ConsentDialogWindow(title, message, detail, allowText) { Owner = owner };
        return dialog.ShowDialog() == true;
    }

    private static System.Windows.Media.SolidColorBrush Brush(string color) => new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
}
