/*
 * Builds a modal dialog that collects a name, an e-mail address and a company for a technician
 * invitation. The companies passed in fill a combo box, which starts on the current company or the
 * first one. The picker is shown only when there is more than one company. Submit checks the
 * trimmed input and shows an error without closing if the check fails. Otherwise it sets
 * DialogResult to true, and the caller then reads TechnicianName, Email and CompanyId. The frame,
 * title bar and dragging are drawn in code because the window has no system frame.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LanleVex.Desktop.Models;

namespace LanleVex.Desktop;

public sealed class TeamInvitationWindow : Window
{
    /// <summary>
    /// MaxLength caps what can be typed: 120 characters for the name and 180 for the e-mail.
    /// </summary>
    private readonly TextBox _name = new() { Margin = new Thickness(0, 6, 0, 13), MaxLength = 120 };
    private readonly TextBox _email = new() { Margin = new Thickness(0, 6, 0, 13), MaxLength = 180 };
    private readonly ComboBox _company = new() { Margin = new Thickness(0, 6, 0, 13), DisplayMemberPath = "Name", SelectedValuePath = "Id" };
    /// <summary>
    /// The error line stays empty until a submit fails validation.
    /// </summary>
    private readonly TextBlock _error = new() { Foreground = Brush("#DC2626"), Margin = new Thickness(0, 4, 0, 10) };
    /// <summary>
    /// Validation and the caller both see trimmed text, so surrounding spaces never count.
    /// </summary>
    public string TechnicianName => _name.Text.Trim();
    public string Email => _email.Text.Trim();
    /// <summary>
    /// This is empty when no company is selected.
    /// </summary>
    public string CompanyId => _company.SelectedValue?.ToString() ?? "";

    public TeamInvitationWindow(IReadOnlyList<ApiCompany> companies, string? currentCompanyId)
    {
        Title = "Convidar técnico"; Width = 520; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent; ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI Variable, Segoe UI");
        // Companies are added to Items directly rather than bound through ItemsSource.
        foreach (var company in companies) _company.Items.Add(company);
        // A null currentCompanyId falls back to the first company's Id. With no companies this is
        // null, so nothing is selected.
        _company.SelectedValue = currentCompanyId ?? companies.FirstOrDefault()?.Id;
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Novo acesso técnico", FontSize = 22, FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock { Text = "O técnico receberá um link para criar a própria senha e PIN. Sua senha nunca será compartilhada.", Foreground = Brush("#64748B"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 18) });
        panel.Children.Add(new TextBlock { Text = "Nome do técnico", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(_name);
        panel.Children.Add(new TextBlock { Text = "E-mail", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(_email);
        // With exactly one company the picker stays hidden but its preset selection still supplies
        // CompanyId. With none, CompanyId is empty and submit always shows the error.
        if (companies.Count > 1)
        {
            panel.Children.Add(new TextBlock { Text = "Empresa", FontWeight = FontWeights.SemiBold });
            panel.Children.Add(_company);
        }
        panel.Children.Add(_error);
        var cancel = MakeButton("Cancelar", true); cancel.Click += (_, _) => DialogResult = false;
        var submit = MakeButton("Enviar convite", false); submit.Margin = new Thickness(9, 0, 0, 0);
        // A name of " A " trims to one character and fails. "joao@x" passes the e-mail check,
        // since it only looks for an '@'.
        submit.Click += (_, _) => { if (TechnicianName.Length < 2 || !Email.Contains('@') || string.IsNullOrWhiteSpace(CompanyId)) { _error.Text = "Informe nome, e-mail e empresa válidos."; return; } DialogResult = true; };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(cancel); actions.Children.Add(submit); panel.Children.Add(actions);
        // The local values that MakeButton set outrank the style's setters, so the style supplies
        // only the properties left unset here.
        var close = MakeButton("\uE8BB", true);
        close.Style = Application.Current.FindResource("TitleBarCloseButton") as Style;
        close.Width = 44;
        close.Height = 44;
        close.Padding = new Thickness(0);
        close.Click += (_, _) => DialogResult = false;
        var titleBar = new Border
        {
            Height = 58,
            Background = Brush("#0A1020"),
            CornerRadius = new CornerRadius(16, 16, 0, 0),
            Padding = new Thickness(18, 0, 8, 0)
        };
        // Pressing on the title bar drags the whole window.
        titleBar.MouseLeftButtonDown += (_, args) =>
        {
            if (args.LeftButton == MouseButtonState.Pressed) DragMove();
        };
        var header = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new TextBlock
        {
            Text = "LANLEVEX  ·  EQUIPE",
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        });
        titleBar.Child = header;
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The padding sits around the form only, so the title bar runs edge to edge.
        var content = new Border { Padding = new Thickness(28, 24, 28, 26), Child = panel };
        grid.Children.Add(titleBar);
        Grid.SetRow(content, 1);
        grid.Children.Add(content);
        // The outer rounded border draws the dialog's background, outline and shadow. The window
        // itself stays transparent around it.
        Content = new Border { Background = Brushes.White, BorderBrush = Brush("#DDE5F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Child = grid, Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 34, ShadowDepth = 10, Opacity = .22, Color = Colors.Black } };
    }
    /// <summary>
    /// A secondary button is white with a 1-pixel outline. A primary button is filled blue with no
    /// border.
    /// </summary>
    private static Button MakeButton(string text, bool secondary) => new() { Content = text, Padding = new Thickness(17, 10, 17, 10), Background = Brush(secondary ? "#FFFFFF" : "#2563EB"), Foreground = Brush(secondary ? "#334155" : "#FFFFFF"), BorderBrush = Brush("#CBD5E1"), BorderThickness = secondary ? new Thickness(1) : new Thickness(0) };
    /// <summary>
    /// Parses a color string such as "#2563EB" into a new brush on each call. ColorConverter throws
    /// on a string it cannot parse.
    /// </summary>
    private static SolidColorBrush Brush(string color) => new((Color)ColorConverter.ConvertFromString(color));
}
