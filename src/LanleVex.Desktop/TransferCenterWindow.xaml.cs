/*
 * Window that lists transfers from a collection passed in by its creator. It shows an empty-state
 * element while the collection has no items. It raises CancelRequested with a button's string tag,
 * and it opens Explorer with a transfer's destination file selected.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using LanleVex.Desktop.Models;

namespace LanleVex.Desktop;

public partial class TransferCenterWindow : Window
{
    private readonly ObservableCollection<TransferItem> _items;
    public event Action<string>? CancelRequested;

    public TransferCenterWindow(ObservableCollection<TransferItem> items)
    {
        InitializeComponent();
        _items = items;
        TransferList.ItemsSource = items;
        items.CollectionChanged += Changed;
        // Unsubscribing on close stops the shared collection from keeping the closed window alive
        // and updating it.
        Closed += (_, _) => items.CollectionChanged -= Changed;
        // The first call sets the empty-state visibility before any change. The handler never
        // reads its arguments, so null is harmless.
        Changed(null, null!);
    }

    private void Changed(object? sender, NotifyCollectionChangedEventArgs e)
        => EmptyState.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string id }) CancelRequested?.Invoke(id);
    }

    private void OpenFolder_Click(object? sender, RoutedEventArgs e)
    {
        // Explorer is opened only for items that allow it and whose destination file still exists.
        if (sender is not Button { Tag: TransferItem item } || !item.CanOpenFolder || !File.Exists(item.Destination)) return;
        using var process = new Process { StartInfo = new ProcessStartInfo("explorer.exe") { UseShellExecute = false } };
        // "/select," and the path are passed as separate arguments, so a path containing spaces is
        // quoted for Explorer.
        process.StartInfo.ArgumentList.Add("/select,");
        process.StartInfo.ArgumentList.Add(item.Destination);
        // A failure to start Explorer is ignored without any message.
        try { process.Start(); }
        catch (Win32Exception) { }
    }
}
