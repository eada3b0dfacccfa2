using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LanleVex.Desktop.Models;

public sealed class TransferItem(string id, string sessionId, string name, string direction, long size) : INotifyPropertyChanged
{
    private string _status = "Aguardando autorização";
    private double _percent;
    private bool _finished;
    private bool _success;
    public string Id { get; } = id;
    public string SessionId { get; } = sessionId;
    public string Name { get; } = name;
    public string Direction { get; } = direction;
    /// <summary>
    /// Sizes of 1,048,576 bytes or more show in MB, e.g. 1572864 -&gt; "1.5 MB"; smaller ones show
    /// in KB, and 0 shows as "0 KB".
    /// </summary>
    public string SizeLabel { get; } = size >= 1024 * 1024 ? $"{size / 1048576.0:0.##} MB" : $"{size / 1024.0:0.##} KB";
    public string CreatedLabel { get; } = DateTime.Now.ToString("HH:mm");
    public string Destination { get; set; } = "";
    public string Status => _status;
    public double Percent => _percent;
    public string PercentLabel => $"{_percent:0}%";
    public bool CanCancel => !_finished;
    public bool CanOpenFolder => _finished && _success && !string.IsNullOrEmpty(Destination);
    public string Accent => _finished ? (_success ? "#16A184" : "#BE5263") : "#3B82F6";

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Update(string status, double percent, bool finished = false, bool success = false)
    {
        // Once finished, later updates are ignored, so a late progress report cannot overwrite the
        // final result.
        if (_finished) return;
        _status = status;
        _percent = Math.Clamp(percent, 0, 100);
        _finished = finished;
        _success = success;
        // A null property name means all properties changed, so derived values such as Accent and
        // CanOpenFolder refresh too.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
}
