/*
 * Shows a small badge window for a live session. On load it moves to the top-right corner of the
 * work area and starts a one-second clock that shows the time since the window was created.
 * SetSession fills in the technician, company and permission text and sets which buttons are
 * enabled. The four buttons only raise events, so the subscriber does the work. A user close is
 * refused and just collapses the details; only Dismiss lets the window close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LanleVex.Desktop;

public partial class SessionBadgeWindow : Window
{
    public SessionBadgeWindow()
    {
        InitializeComponent();
        // Placement and the clock wait for Loaded, so the timer never ticks before the window is
        // shown.
        Loaded += (_, _) => { PlaceInCorner(); _timer.Start(); };
        // Elapsed time counts from _started, which is set when the window object is built, not
        // when SetSession runs.
        _timer.Tick += (_, _) => DurationText.Text = $"Conectado há {DateTime.UtcNow - _started:hh\\:mm\\:ss}";
        // A close that doesn't come through Dismiss is cancelled, so the badge stays open and only
        // hides its details.
        Closing += (_, e) => { if (!_allowClose) { e.Cancel = true; Details.Visibility = Visibility.Collapsed; } };
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// These events are raised by the buttons; this window never acts on them itself.
    /// </summary>
    public event EventHandler? EndRequested;
    public event EventHandler? ControlRequested;
    public event EventHandler? ChatRequested;
    public event EventHandler? FilesRequested;
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so Tick can write to DurationText directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private DateTime _started = DateTime.UtcNow;
    /// <summary>
    /// Only Dismiss sets this, and the Closing handler reads it.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// A blank company falls back to a fixed line of text. controlBlocked only picks the toggle's
    /// label, while canControl and canChat only enable or disable the buttons.
    /// </summary>
    public void SetSession(string name, string company, string permissions, bool controlBlocked, bool canControl, bool canChat)
    {
        TechnicianText.Text = name; TechnicianText.ToolTip = name;
        CompanyText.Text = string.IsNullOrWhiteSpace(company) ? "Identidade confirmada pelo LanleVex" : company;
        PermissionText.Text = permissions;
        ControlButton.Content = controlBlocked ? "Liberar controle" : "Bloquear controle";
        ControlButton.IsEnabled = canControl;
        ChatButton.IsEnabled = canChat;
    }
    public void Dismiss()
    {
        // The flag must be set before Close, or the Closing handler would cancel it.
        _allowClose = true;
        Close();
    }

    private void PlaceInCorner()
    {
        var work = SystemParameters.WorkArea;
        // With a work area right edge of 1920 and Width 300, Left is 1604. Math.Max keeps the
        // window's left edge inside the work area when the window is wider than the area.
        Left = Math.Max(work.Left, work.Right - Width - 16);
        Top = work.Top + 16;
    }

    // Presses that start on a button (or inside one) are left to the button;
    // anywhere else the window is dragged.
    private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element, using the logical parent for elements that are not
        // Visuals, until it finds a button or runs out of parents.
        for (DependencyObject? origin = e.OriginalSource as DependencyObject; origin is not null;
             origin = origin is Visual ? VisualTreeHelper.GetParent(origin) : LogicalTreeHelper.GetParent(origin))
            if (origin is ButtonBase) return;

        if (e.LeftButton != MouseButtonState.Pressed) return;
        // Marking the event handled stops it from routing on once the drag starts.
        e.Handled = true;
        try { DragMove(); }
        catch (InvalidOperationException) { /* A mouse interaction can expire before the system accepts it. */ }
    }

    private void Expand_Click(object sender, RoutedEventArgs e)
    {
        Details.Visibility = Details.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
        ExpandButton.Content = Details.Visibility == Visibility.Visible ? "⌃" : "⌄";
        ExpandButton.ToolTip = Details.Visibility == Visibility.Visible
            ? "Recolher detalhes"
            : "Mostrar detalhes";
        // Forces a layout pass so ActualHeight reflects the new details visibility before it is
        // used below.
        UpdateLayout();
        // Keeps the window's bottom on the virtual screen. For a top of 0, height 1080 and
        // ActualHeight 400, Top ends up at most 680. The inner Max keeps the upper bound from
        // dropping below the lower one when the window is taller than the screen, which Math.Clamp
        // would not accept.
        Top = Math.Clamp(Top, SystemParameters.VirtualScreenTop,
            Math.Max(SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - ActualHeight));
    }

    private void End_Click(object sender, RoutedEventArgs e) => EndRequested?.Invoke(this, EventArgs.Empty);
    private void Control_Click(object sender, RoutedEventArgs e) => ControlRequested?.Invoke(this, EventArgs.Empty);
    private void Chat_Click(object sender, RoutedEventArgs e) => ChatRequested?.Invoke(this, EventArgs.Empty);
    private void Files_Click(object sender, RoutedEventArgs e) => FilesRequested?.Invoke(this, EventArgs.Empty);
}
