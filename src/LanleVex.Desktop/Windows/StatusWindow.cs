/*
 * Builds, entirely in code, a modal dialog for picking one status from key/label pairs. The combo
 * box shows each Value, selects by Key and starts on the current key. Cancel, Apply and the close
 * glyph set DialogResult, which closes the dialog. After that the caller reads SelectedStatus. The
 * window has no system frame, so a custom title bar draws the header and handles dragging.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LanleVex.Desktop;

public sealed class StatusWindow : Window
{
    private readonly ComboBox _status = new();
    /// <summary>
    /// This is empty when nothing is selected, for example when the current key is not among the
    /// pairs.
    /// </summary>
    public string SelectedStatus => _status.SelectedValue?.ToString() ?? "";
    public StatusWindow(string title, IEnumerable<KeyValuePair<string, string>> statuses, string current)
    {
        // The width is fixed and the height follows the content.
        Title = title; Width = 460; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        // WPF only allows AllowsTransparency with WindowStyle None. The transparent background
        // lets the rounded outer border and its shadow show.
        WindowStyle = WindowStyle.None; AllowsTransparency = true; ShowInTaskbar = false; Background = Brushes.Transparent;
        var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 26) };
        panel.Children.Add(new TextBlock{Text="Escolha o novo estado operacional.", Margin=new Thickness(0,0,0,14), Foreground=new SolidColorBrush(Color.FromRgb(100,116,139))});
        // The pairs are copied into a list once. SelectedValue is set after the paths, so it is
        // matched against Key.
        _status.ItemsSource = statuses.ToList(); _status.DisplayMemberPath="Value"; _status.SelectedValuePath="Key"; _status.SelectedValue=current; _status.Padding=new Thickness(10,8,10,8);
        panel.Children.Add(_status);
        var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,18,0,0)};
        // FindResource throws if the style key is not found in the application resources.
        var cancel=new Button{Content="Cancelar",Style=Application.Current.FindResource("SecondaryButton") as Style};cancel.Click+=(_,_)=>DialogResult=false;
        // Setting DialogResult closes a window opened with ShowDialog, and returns that value to
        // the caller.
        var save=new Button{Content="Aplicar status",Margin=new Thickness(9,0,0,0)};save.Click+=(_,_)=>DialogResult=true;
        actions.Children.Add(cancel);actions.Children.Add(save);panel.Children.Add(actions);
        var close=new Button{Content="\uE8BB",Style=Application.Current.FindResource("TitleBarCloseButton") as Style,Width=44,Height=44};close.Click+=(_,_)=>DialogResult=false;
        var titleBar=new Border{Height=58,Background=new SolidColorBrush(Color.FromRgb(10,16,32)),CornerRadius=new CornerRadius(16,16,0,0),Padding=new Thickness(18,0,8,0)};
        // Pressing on the title bar drags the whole window.
        titleBar.MouseLeftButtonDown+=(_,args)=>{if(args.LeftButton==MouseButtonState.Pressed)DragMove();};
        var header=new DockPanel();DockPanel.SetDock(close,Dock.Right);header.Children.Add(close);
        header.Children.Add(new TextBlock{Text=title,Foreground=Brushes.White,FontSize=16,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center});
        titleBar.Child=header;
        var grid=new Grid();grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        // Row 0 holds the title bar and row 1 holds the form, all inside a rounded white border
        // with a drop shadow.
        grid.Children.Add(titleBar);Grid.SetRow(panel,1);grid.Children.Add(panel);Content=new Border{Background=Brushes.White,BorderBrush=new SolidColorBrush(Color.FromRgb(221,229,240)),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(16),Effect=new System.Windows.Media.Effects.DropShadowEffect{BlurRadius=30,ShadowDepth=9,Opacity=.22,Color=Colors.Black},Child=grid};
    }
}
