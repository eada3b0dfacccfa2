// TEMPORARY scaffold: each type here is replaced by its real file; this file is deleted.
namespace LanleVex.Desktop.Services
{
    using System.Net.WebSockets;
    using LanleVex.Desktop.Models;
    public sealed class SignalConnection : IAsyncDisposable
    {
        public event EventHandler<RemoteSignalMessage>? MessageReceived;
        public event EventHandler? Disconnected;
        public WebSocketState State => throw new NotImplementedException();
        public Task ConnectAsync(Uri uri, CancellationToken cancellationToken) => throw new NotImplementedException();
        public void StartReceiving() => throw new NotImplementedException();
        public Task SendAsync(object message, CancellationToken cancellationToken = default) => throw new NotImplementedException();
        public Task SendBulkAsync(object message, CancellationToken cancellationToken) => throw new NotImplementedException();
        public Task SendLatestFrameAsync(string key, object message) => throw new NotImplementedException();
        public bool HasPendingFrame(string key) => throw new NotImplementedException();
        public Task SendLatestControlAsync(string key, object message) => throw new NotImplementedException();
        public void ClearLatestControl(string key) => throw new NotImplementedException();
        public ValueTask DisposeAsync() => throw new NotImplementedException();
    }
}
namespace LanleVex.Desktop
{
    public sealed class ConnectionProgressWindow : System.Windows.Window
    {
        public ConnectionProgressWindow(string target) => throw new NotImplementedException();
        public event EventHandler? CancelRequested;
        public event EventHandler? ViewRequested;
        public void Update(ConnectionStage stage, string? text = null) => throw new NotImplementedException();
    }
}
