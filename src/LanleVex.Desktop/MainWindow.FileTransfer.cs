/*
 * Moves files between the two sides of a remote-support session, exchanges clipboard text, filters
 * the window's lists, shuts connections down and handles several admin buttons. A file offer is
 * built by OfferFileAsync, which hashes the file and sends file.offer. The receiver's
 * ReceiveFileOfferAsync asks for consent, opens a .part file under Downloads and replies
 * file.accept or file.reject. SendOutgoingFileAsync streams 64 KiB base64 chunks with their
 * offsets and then sends file.complete. ReceiveFileChunkAsync appends the chunks in order, and
 * CompleteIncomingFileAsync checks the size and SHA-256 before renaming the file and sending
 * file.result back. The transfer dictionaries keyed by transferId are shared state, each incoming
 * transfer's WriteLock serializes its writes, completion and failure, and progress reaches the UI
 * thread through UpdateTransferProgress and UpdateTransferCompletion.
 */
using System.IO;
using System.Media;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using LanleVex.Desktop.Services;
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Text.Json;
using LanleVex.Desktop.Models;
using WinForms = System.Windows.Forms;
using Media = System.Windows.Media;

namespace LanleVex.Desktop
{
    public partial class MainWindow
    {
        /// <summary>
        /// Appends one base64 chunk to an incoming transfer's .part stream. Decoding, the order
        /// check and the write are kept apart so that any bad chunk aborts the whole transfer
        /// through FailIncomingTransferAsync, which deletes the partial file.
        /// </summary>
        private async Task ReceiveFileChunkAsync(string sessionId, JsonElement payload)
        {
            var transferId = PayloadString(payload, "transferId");
            // The session check stops one session from writing into another session's transfer
            // even if it knows the id; unknown ids are ignored.
            if (!_incomingTransfers.TryGetValue(transferId, out var transfer) || transfer.SessionId != sessionId)
            {
                return;
            }

            byte[] bytes;
            try
            {
                // A malformed base64 string ends the transfer instead of skipping the chunk,
                // because a gap would break every later offset.
                bytes = Convert.FromBase64String(PayloadString(payload, "data"));
            }
            catch (FormatException)
            {
                await FailIncomingTransferAsync(transfer, "Bloco de arquivo inválido.");
                return;
            }

            // The flags are set inside the lock but acted on only after Release, because
            // FailIncomingTransferAsync waits on the same WriteLock itself.
            var invalidSequence = false;
            long received = 0;
            await transfer.WriteLock.WaitAsync();
            try
            {
                // This is re-checked under the lock because, while this call waited, a failure or
                // completion may have removed the entry and closed its stream.
                if (!_incomingTransfers.TryGetValue(transferId, out var current) || !ReferenceEquals(current, transfer))
                {
                    return;
                }

                // A missing or non-numeric offset is taken as the expected position, so such a
                // chunk passes the order check.
                var offset = payload.TryGetProperty("offset", out var offsetProperty) &&
                    offsetProperty.ValueKind == JsonValueKind.Number ?
                    offsetProperty.GetInt64() : transfer.Received;
                // Rejects chunks that are out of order, duplicated or too large. Example: with
                // Received 65536 and Size 100000, a chunk at offset 65536 with 34464 bytes ends
                // exactly at Size and is written. A 40000-byte chunk would reach 105536 and fail
                // the transfer.
                if (offset != transfer.Received || transfer.Received + bytes.Length > transfer.Size)
                {
                    invalidSequence = true;
                }
                else
                {
                    await transfer.Stream.WriteAsync(bytes);
                    transfer.Received += bytes.Length;
                    received = transfer.Received;
                }
            }
            catch (IOException)
            {
                // A write error is handled like a broken sequence, so the partial file is
                // discarded.
                invalidSequence = true;
            }
            finally
            {
                transfer.WriteLock.Release();
            }

            if (invalidSequence)
            {
                await FailIncomingTransferAsync(transfer, "A sequência do arquivo foi interrompida. Nenhum arquivo incompleto foi mantido.");
                return;
            }

            var now = DateTime.UtcNow;
            // Progress updates are throttled to one per 160 ms, about six a second. The chunk that
            // reaches Size always reports, so the UI shows the final count.
            if (now - transfer.LastProgressAt >= TimeSpan.FromMilliseconds(160) || received == transfer.Size)
            {
                transfer.LastProgressAt = now;
                // Math.Max(1, Size) avoids dividing by zero for an empty file, and Min caps the
                // value at 100.
                var percent = Math.Min(100, received * 100.0 / Math.Max(1, transfer.Size));
                var progressText = FormatTransferProgress("Recebendo", Path.GetFileName(transfer.Path), received, transfer.Size, transfer.StartedAt);
                TrackProgress(transferId, progressText, percent);
                UpdateTransferProgress(transfer.SessionId, progressText, percent);
            }
        }

        /// <summary>
        /// Finishes an incoming transfer. Under the WriteLock it closes the .part stream and hashes
        /// it. The file is kept only if both the byte count and the SHA-256 from the offer match;
        /// otherwise the partial file is deleted. The entry is removed in both cases, and then the
        /// local UI and the sender get the outcome.
        /// </summary>
        private async Task CompleteIncomingFileAsync(string sessionId, JsonElement payload)
        {
            var transferId = PayloadString(payload, "transferId");
            if (!_incomingTransfers.TryGetValue(transferId, out var transfer) || transfer.SessionId != sessionId)
            {
                return;
            }
            var success = false;
            await transfer.WriteLock.WaitAsync();
            try
            {
                // Same re-check as for chunks: a concurrent failure may already have removed the
                // transfer and closed its stream.
                if (!_incomingTransfers.TryGetValue(transferId, out var current) || !ReferenceEquals(current, transfer))
                {
                    return;
                }
                // The stream is closed before hashing and moving, because the hash reads the file
                // back from disk and the stream was opened with FileShare.None.
                await transfer.Stream.FlushAsync();
                await transfer.Stream.DisposeAsync();
                var receivedHash = await ComputeFileHashAsync(transfer.TemporaryPath);
                // ComputeFileHashAsync returns lowercase hex, and the case-insensitive compare
                // also accepts an uppercase hash in the offer.
                success = transfer.Received == transfer.Size &&
                    string.Equals(receivedHash, transfer.Sha256, StringComparison.OrdinalIgnoreCase);
                if (success)
                {
                    // Overwrite is allowed because the destination name was checked as free when
                    // the offer was accepted. The .part suffix is dropped only after verification.
                    File.Move(transfer.TemporaryPath, transfer.Path, true);
                }
                else
                {
                    TryDeleteTransferFile(transfer.TemporaryPath);
                }
                _incomingTransfers.TryRemove(transferId, out _);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // On I/O or access errors the stream is closed, the partial file is removed and
                // the entry is dropped, so any later chunk for this id is ignored.
                await transfer.Stream.DisposeAsync();
                TryDeleteTransferFile(transfer.TemporaryPath);
                _incomingTransfers.TryRemove(transferId, out _);
                success = false;
            }
            finally
            {
                transfer.WriteLock.Release();
            }
            // Reported after the lock is released, with 100 percent on success and 0 on failure.
            TrackProgress(transferId, success ? "Recebido · integridade SHA-256 confirmada" : "Falha ao verificar ou salvar o arquivo", success ? 100 : 0, true, success);
            UpdateTransferCompletion(sessionId, success ? Path.GetFileName(transfer.Path) + " recebido e verificado" : "Arquivo não salvo: falha de integridade ou acesso", success);
            try
            {
                // The file on disk is already saved or deleted at this point, so a failed notice
                // changes nothing locally.
                await transfer.Connection.SendAsync(new
                {
                    type = "file.result",
                    sessionId,
                    payload = new { transferId, success, message = success ? "Arquivo salvo e verificado." : "Falha ao verificar ou salvar o arquivo." }
                });
            }
            catch (System.Net.WebSockets.WebSocketException)
            {
                // A sessão pode ter sido encerrada depois da gravação do arquivo.
            }
        }
        /// <summary>
        /// Aborts an incoming transfer at most once. Removing the entry under the lock picks the
        /// single caller that goes on, so several failing chunks delete the file and notify the
        /// sender only one time. A transfer that was already completed or removed returns without
        /// action.
        /// </summary>
        private async Task FailIncomingTransferAsync(IncomingFileTransfer transfer, string message)
        {
            await transfer.WriteLock.WaitAsync();
            try
            {
                if (!_incomingTransfers.TryRemove(transfer.TransferId, out _))
                {
                    return;
                }
                await transfer.Stream.DisposeAsync();
            }
            finally
            {
                transfer.WriteLock.Release();
            }
            // The deletion runs after the lock is released; the stream is already closed, so the
            // .part file can be removed.
            TryDeleteTransferFile(transfer.TemporaryPath);
            TrackProgress(transfer.TransferId, message, 0, true, false);
            try
            {
                await transfer.Connection.SendAsync(new
                {
                    type = "file.result",
                    sessionId = transfer.SessionId,
                    payload = new
                    {
                        transferId = transfer.TransferId,
                        success = false,
                        message
                    }
                });
            }
            catch (System.Net.WebSockets.WebSocketException)
            {
                // A sessão pode ter sido encerrada antes do aviso de falha.
            }
            UpdateTransferCompletion(transfer.SessionId, message, false);
        }

        /// <summary>
        /// Streams a registered outgoing file to the peer in 64 KiB chunks, each base64-encoded
        /// with its byte offset, and then sends file.complete. The request is ignored unless the
        /// transfer exists, belongs to this session and has not started sending yet.
        /// </summary>
        private async Task SendOutgoingFileAsync(string sessionId, JsonElement payload)
        {
            var transferId = PayloadString(payload, "transferId");
            // Interlocked.Exchange sets Sending to 1 and returns the old value. Only the first
            // request for a transfer sees 0 and goes on; repeated requests see 1 and return.
            if (!_outgoingTransfers.TryGetValue(transferId, out var transfer) || transfer.SessionId != sessionId ||
                Interlocked.Exchange(ref transfer.Sending, 1) != 0)
            {
                return;
            }
            try
            {
                await using var stream = File.OpenRead(transfer.Path);
                // A full chunk of 65536 bytes becomes 87384 base64 characters in the message.
                var buffer = new byte[64 * 1024];
                long sent = 0;
                var startedAt = DateTime.UtcNow;
                var lastProgressAt = DateTime.MinValue;
                UpdateTransferProgress(sessionId, "Enviando " + transfer.Name + " — iniciando em segundo plano", 0);
                // The loop runs while ReadAsync returns a positive count; 0 marks the end of the
                // file. Cancelling the transfer's token makes reads and sends throw
                // OperationCanceledException.
                while (await stream.ReadAsync(buffer, transfer.Cancellation.Token) is var count and > 0)
                {
                    var encoded = Convert.ToBase64String(buffer, 0, count);
                    // offset is the byte position before this chunk, which the receiver compares
                    // with its own Received count. sent is advanced only after the send succeeds.
                    await transfer.Connection.SendBulkAsync(new
                    {
                        type = "file.chunk",
                        sessionId,
                        payload = new { transferId, offset = sent, data = encoded }
                    }, transfer.Cancellation.Token);
                    sent += count;
                    var progressNow = DateTime.UtcNow;
                    if (progressNow - lastProgressAt >= TimeSpan.FromMilliseconds(160) || sent == transfer.Size)
                    {
                        lastProgressAt = progressNow;
                        var progressText = FormatTransferProgress("Enviando", transfer.Name, sent, transfer.Size, startedAt);
                        // Math.Max(1, Size) keeps an empty file from dividing by zero.
                        var percent = sent * 100.0 / Math.Max(1, transfer.Size);
                        TrackProgress(transferId, progressText, percent);
                        UpdateTransferProgress(sessionId, progressText, Math.Min(100, percent));
                    }
                }
                // Checked once more after the loop, so a cancellation requested during the last
                // read still prevents file.complete from being sent.
                transfer.Cancellation.Token.ThrowIfCancellationRequested();
                await transfer.Connection.SendBulkAsync(new
                {
                    type = "file.complete",
                    sessionId,
                    payload = new { transferId }
                }, transfer.Cancellation.Token);
                // The entry stays in _outgoingTransfers on this path; only the failure path below
                // removes it.
                TrackProgress(transferId, "Aguardando confirmação de integridade", 100);
                UpdateTransferProgress(sessionId, transfer.Name + " enviado — aguardando confirmação de integridade", 100);
            }
            catch (Exception exception) when (exception is IOException or System.Net.WebSockets.WebSocketException or OperationCanceledException or UnauthorizedAccessException)
            {
                // A read, socket, cancellation or access error removes the transfer and reports
                // the failure, and cancellation gets its own label.
                _outgoingTransfers.TryRemove(transferId, out _);
                TrackProgress(transferId, exception is OperationCanceledException ? "Cancelado" : "Envio interrompido", 0, true, false);
                UpdateTransferCompletion(sessionId, "O envio foi interrompido; tente novamente.", false);
            }
            finally
            {
                // Runs on both success and failure once sending has started, so a file marked
                // DeleteAfterSend is removed either way. A failed delete is ignored.
                if (transfer.DeleteAfterSend)
                {
                    try { File.Delete(transfer.Path); } catch (IOException) { }
                }
            }
        }

        /// <summary>
        /// Shows send or receive progress. Calls from other threads are re-posted to the UI thread
        /// with BeginInvoke, which does not wait. Sessions this window views show the progress in
        /// their own file status; any other session uses the shared host transfer panel and the
        /// quick status line.
        /// </summary>
        private void UpdateTransferProgress(string sessionId, string text, double percent)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => UpdateTransferProgress(sessionId, text, percent));
                return;
            }

            if (_viewerSessions.ContainsKey(sessionId))
            {
                UpdateFileStatus(sessionId, text, percent);
                return;
            }

            HostTransferPanel.Visibility = Visibility.Visible;
            HostTransferStatusText.Text = text;
            // The percent is clamped to 0–100 and rounded for the label; for example, 45.6 shows
            // as 46%.
            HostTransferProgress.Value = Math.Clamp(percent, 0, 100);
            HostTransferPercentText.Text = $"{Math.Round(Math.Clamp(percent, 0, 100))}%";
            QuickStatusText.Text = "  " + text;
            QuickStatusText.Foreground = (Brush)FindResource("Blue500");
        }

        /// <summary>
        /// Shows the final outcome. For a viewer session, a failure passes null as the percent, so
        /// UpdateFileStatus looks for a number before % in the text and otherwise hides the bar.
        /// The quick status line is set for both kinds of session, using the Success or Danger
        /// brush.
        /// </summary>
        private void UpdateTransferCompletion(string sessionId, string text, bool success)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => UpdateTransferCompletion(sessionId, text, success));
                return;
            }

            if (_viewerSessions.ContainsKey(sessionId))
            {
                UpdateFileStatus(sessionId, text, success ? 100 : null);
            }
            else
            {
                HostTransferPanel.Visibility = Visibility.Visible;
                HostTransferStatusText.Text = text;
                HostTransferProgress.Value = success ? 100 : 0;
                HostTransferPercentText.Text = success ? "100%" : "Falhou";
            }

            QuickStatusText.Text = "  " + text;
            QuickStatusText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        }

        /// <summary>
        /// Builds a progress line with the average speed since the start and the time left. Speed
        /// is left out for the first 0.2 s, when a tiny elapsed time would inflate the rate.
        /// Example: 10 MB of 30 MB after 5 s gives 2 MB/s, and 20 MB at 2 MB/s is 10 s, shown as
        /// 00:00:10.
        /// </summary>
        private static string FormatTransferProgress(string action, string name, long completed, long total, DateTime startedAt)
        {
            var elapsed = DateTime.UtcNow - startedAt;
            var bytesPerSecond = elapsed.TotalSeconds > .2 ? completed / elapsed.TotalSeconds : 0;
            var speed = bytesPerSecond > 0 ? $" · {FormatFileSize((long)bytesPerSecond)}/s" : string.Empty;
            // Time left is omitted when nothing remains or no rate is known. The hh:mm:ss format
            // shows only hours, minutes and seconds, not days.
            var remainingText = bytesPerSecond > 0 && total > completed
                ? $" · falta {TimeSpan.FromSeconds((total - completed) / bytesPerSecond):hh\\:mm\\:ss}"
                : string.Empty;
            return $"{action} {name} — {FormatFileSize(completed)} / {FormatFileSize(total)}{speed}{remainingText}";
        }

        /// <summary>
        /// Sets a viewer session's file status and progress bar. An explicit percent wins; without
        /// one, the digits just before the last % in the text are used, so text ending in 45% gives
        /// 45. If no such number exists the bar is hidden. Blank or unknown session ids are
        /// ignored.
        /// </summary>
        private void UpdateFileStatus(string sessionId, string text, double? explicitPercent = null)
        {
            if (string.IsNullOrWhiteSpace(sessionId) || !_viewerSessions.TryGetValue(sessionId, out var session))
            {
                return;
            }
            session.FileStatus.Text = text;
            if (explicitPercent.HasValue)
            {
                session.FileProgress.Value = Math.Clamp(explicitPercent.Value, 0, 100);
                session.FileProgress.Visibility = Visibility.Visible;
                return;
            }
            var percentIndex = text.LastIndexOf('%');
            // percentIndex > 0 needs at least one character before the %. A % with no digits
            // before it leaves an empty slice, which TryParse rejects.
            if (percentIndex > 0)
            {
                var digitStart = percentIndex - 1;
                while (digitStart >= 0 && char.IsDigit(text[digitStart])) digitStart--;
                if (int.TryParse(text[(digitStart + 1)..percentIndex], out var percent))
                {
                    session.FileProgress.Value = Math.Clamp(percent, 0, 100);
                    session.FileProgress.Visibility = Visibility.Visible;
                    return;
                }
            }
            session.FileProgress.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Handles a peer's rejection of an offer. The outgoing entry is removed, and its file is
        /// deleted only when DeleteAfterSend is set. An empty transferId, like the one
        /// HandleFileRequestAsync sends when no file was chosen, does nothing.
        /// </summary>
        private void CleanupRejectedTransfer(JsonElement payload)
        {
            var transferId = PayloadString(payload, "transferId");
            if (string.IsNullOrWhiteSpace(transferId) || !_outgoingTransfers.TryRemove(transferId, out var transfer) || !transfer.DeleteAfterSend)
            {
                return;
            }
            try { File.Delete(transfer.Path); } catch (IOException) { }
        }

        /// <summary>
        /// Hashes the whole file with SHA-256 and returns 64 lowercase hex characters. This is the
        /// form sent in offers and compared on completion.
        /// </summary>
        private static async Task<string> ComputeFileHashAsync(string path)
        {
            await using var stream = File.OpenRead(path);
            var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Uses 1024-based units with up to two decimals in the current culture's format. Example:
        /// 1536 bytes is at least 1024 but below 1 MB, so 1536/1024 gives 1.5 KB; 500 stays 500
        /// bytes.
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            const double gb = 1024.0 * 1024 * 1024;
            const double mb = 1024.0 * 1024;
            const double kb = 1024.0;
            return bytes >= gb ? $"{bytes / gb:0.##} GB" :
                bytes >= mb ? $"{bytes / mb:0.##} MB" :
                bytes >= kb ? $"{bytes / kb:0.##} KB" :
                $"{bytes} bytes";
        }

        /// <summary>
        /// Example: report.pdf gives .PDF, and a name with no extension gets the no-extension
        /// label.
        /// </summary>
        private static string FileExtensionLabel(string name)
        {
            var extension = Path.GetExtension(name);
            return string.IsNullOrWhiteSpace(extension) ? "sem extensão" : extension.ToUpperInvariant();
        }

        /// <summary>
        /// Maps the extension to a category shown in the receive-consent dialog, with executables
        /// worded as a warning. The extension is lowercased, so .JPG matches .jpg. Only the last
        /// extension counts, so archive.tar.gz falls under .gz.
        /// </summary>
        private static string DescribeFileType(string name)
        {
            var extension = Path.GetExtension(name).ToLowerInvariant();
            return extension switch
            {
                ".zip" or ".rar" or ".tar" or ".7z" or ".gz" => "Arquivo compactado / pasta empacotada",
                ".exe" or ".msi" or ".bat" or ".cmd" or ".ps1" or ".scr" or ".msix" => "Executável ou instalador — atenção reforçada",
                ".png" or ".jpg" or ".jpeg" or ".webp" or ".gif" or ".bmp" or ".svg" => "Imagem",
                ".mp4" or ".mov" or ".mkv" or ".avi" or ".webm" => "Vídeo",
                ".mp3" or ".wav" or ".ogg" or ".flac" or ".aac" => "Áudio",
                ".pdf" => "Documento PDF",
                ".doc" or ".docx" or ".odt" or ".rtf" => "Documento de texto",
                ".xls" or ".xlsx" or ".csv" or ".ods" => "Planilha",
                ".ppt" or ".pptx" or ".odp" => "Apresentação",
                ".txt" or ".log" or ".md" => "Texto",
                "" => "Arquivo sem extensão reconhecida",
                _ => "Arquivo"
            };
        }

        /// <summary>
        /// Checks that the viewed session allows files, then lets the user pick a file and offers
        /// it. Cancelling the dialog sends nothing.
        /// </summary>
        private async void SendViewerFile_Click(object sender, RoutedEventArgs e)
        {
            if (ViewerConnection(sender, "files", out var sessionId) is not { } connection)
            {
                return;
            }
            var dialog = new OpenFileDialog { Title = "Enviar arquivo ao cliente" };
            if (dialog.ShowDialog(this) == true)
            {
                await OfferFileAsync(sessionId, connection, dialog.FileName);
            }
        }

        /// <summary>
        /// Sends an empty file.request and shows that it is waiting for the client to choose a
        /// file.
        /// </summary>
        private async void RequestViewerFile_Click(object sender, RoutedEventArgs e)
        {
            if (ViewerConnection(sender, "files", out var sessionId) is { } connection)
            {
                await SendViewerMessageAsync(sessionId, connection, "file.request", new { }, "Pedido enviado — aguardando o cliente escolher o arquivo.");
            }
        }

        /// <summary>
        /// Sends this computer's clipboard text. If nothing is copied, it only shows a hint and
        /// sends nothing.
        /// </summary>
        private async void SendViewerClipboard_Click(object sender, RoutedEventArgs e)
        {
            if (ViewerConnection(sender, "clipboard", out var sessionId) is not { } connection)
            {
                return;
            }
            var text = ReadClipboardText();
            if (text.Length == 0)
            {
                UpdateFileStatus(sessionId, "Copie um texto neste computador antes de enviar.");
                return;
            }
            await SendViewerMessageAsync(sessionId, connection, "clipboard.set", new { text }, "Texto copiado enviado ao cliente.");
        }

        private async void RequestViewerClipboard_Click(object sender, RoutedEventArgs e)
        {
            if (ViewerConnection(sender, "clipboard", out var sessionId) is { } connection)
            {
                await SendViewerMessageAsync(sessionId, connection, "clipboard.request", new { }, "Pedido enviado — aguardando o cliente autorizar o texto copiado.");
            }
        }

        /// <summary>
        /// Reads the session id from the clicked element's string Tag. It returns the connection
        /// only if the viewer session is active, grants the permission and has a registered
        /// connection; otherwise it shows an unavailable message and returns null. A missing Tag
        /// gives an empty id, for which UpdateFileStatus does nothing.
        /// </summary>
        private SignalConnection? ViewerConnection(object sender, string permission, out string sessionId)
        {
            sessionId = sender is FrameworkElement { Tag: string id } ? id : "";
            if (_viewerSessions.TryGetValue(sessionId, out var viewer) && viewer.Active && viewer.Permissions.Contains(permission) &&
                _sessionConnections.TryGetValue(sessionId, out var connection))
            {
                return connection;
            }
            UpdateFileStatus(sessionId, (permission == "files" ? "Arquivos indisponíveis" : "Área de transferência indisponível") +
                ": a sessão não está ativa ou o cliente não autorizou.");
            return null;
        }

        /// <summary>
        /// The given status is shown only after the send completes; a socket failure shows a
        /// disconnected message instead.
        /// </summary>
        private async Task SendViewerMessageAsync(string sessionId, SignalConnection connection, string type, object payload, string status)
        {
            try
            {
                await connection.SendAsync(new { type, sessionId, payload });
                UpdateFileStatus(sessionId, status);
            }
            catch (System.Net.WebSockets.WebSocketException)
            {
                UpdateFileStatus(sessionId, "Canal desconectado; tente novamente.");
            }
        }

        /// <summary>
        /// Registers and announces a file. The SHA-256 is computed first so the offer carries the
        /// hash that CompleteIncomingFileAsync on the other side checks. The entry is added to
        /// _outgoingTransfers before file.offer goes out, so SendOutgoingFileAsync can find it when
        /// asked.
        /// </summary>
        private async Task OfferFileAsync(string sessionId, SignalConnection connection, string path)
        {
            // Format N gives 32 hex digits with no hyphens.
            var transferId = Guid.NewGuid().ToString("N");
            try
            {
                var name = Path.GetFileName(path);
                var size = new FileInfo(path).Length;
                UpdateTransferProgress(sessionId, "Calculando SHA-256 de " + name, 0);
                var sha256 = await ComputeFileHashAsync(path);
                _outgoingTransfers[transferId] = new OutgoingFileTransfer(transferId, sessionId, path, name, size, sha256, connection);
                TrackTransfer(transferId, sessionId, name, size, incoming: false);
                await connection.SendAsync(new { type = "file.offer", sessionId, payload = new { transferId, name, size, sha256 } });
                UpdateTransferProgress(sessionId, name + " oferecido — aguardando o outro computador aceitar", 0);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Net.WebSockets.WebSocketException)
            {
                // On failure the transfer is cancelled by id even if it was never added to the
                // dictionary.
                await CancelTransferAsync(transferId, false);
                UpdateTransferCompletion(sessionId, "Não foi possível oferecer o arquivo; tente novamente.", false);
            }
        }

        /// <summary>
        /// Answers a technician's file request on the host side, and does nothing without a host
        /// connection. The reason stays empty only when the session grants files and the user
        /// consents; the file dialog is then shown. A refusal, or closing the dialog without a
        /// choice, sends file.reject with an empty transferId, since no transfer exists.
        /// </summary>
        private async Task HandleFileRequestAsync(string sessionId, JsonElement payload)
        {
            if (_hostSignal is not { } connection)
            {
                return;
            }
            var reason = _hostSessionPermissions.GetValueOrDefault(sessionId)?.Contains("files") != true
                ? "A transferência de arquivos não foi autorizada nesta sessão."
                : !await AskConsentAsync(sessionId, "Enviar arquivo ao técnico", (_hostTechnicians.GetValueOrDefault(sessionId)?.DisplayName ?? "O técnico") + " pediu um arquivo deste computador.",
                    "Você escolherá o arquivo na próxima janela. Somente ele será enviado, com verificação SHA-256.", "Escolher arquivo")
                    ? "O cliente recusou o pedido de arquivo." : "";
            // The dialog is created before the check but shown only when there is no reason to
            // refuse.
            var dialog = new OpenFileDialog { Title = "Escolha o arquivo para o técnico" };
            if (reason.Length == 0 && dialog.ShowDialog(this) == true)
            {
                await OfferFileAsync(sessionId, connection, dialog.FileName);
                return;
            }
            await connection.SendAsync(new
            {
                type = "file.reject",
                sessionId,
                payload = new { transferId = "", reason = reason.Length > 0 ? reason : "O cliente não escolheu um arquivo." }
            });
        }

        /// <summary>
        /// Handles an offer arriving on either side; the connection decides whose permissions
        /// apply. The proposed name is sanitized and the user is asked. On consent, an empty .part
        /// file at a free path under the user's Downloads folder is opened and registered in
        /// _incomingTransfers. The reply is file.accept, or file.reject with the reason.
        /// </summary>
        private async Task ReceiveFileOfferAsync(string sessionId, JsonElement payload, SignalConnection connection, string fromLabel)
        {
            var transferId = PayloadString(payload, "transferId");
            // Offers cancelled before or during the consent dialog are found under this
            // session-and-transfer key.
            var key = sessionId + ":" + transferId;
            if (_cancelledFileOffers.ContainsKey(key))
            {
                return;
            }
            // Evaluated again after the modal dialog, since the session or its permissions can
            // change while it is open.
            bool Allowed() => ReferenceEquals(connection, _hostSignal)
                ? _hostSessionPermissions.GetValueOrDefault(sessionId)?.Contains("files") == true
                : _viewerSessions.TryGetValue(sessionId, out var viewer) && viewer.Active && viewer.Permissions.Contains("files");
            // Invalid file-name characters become underscores, and trailing spaces and dots are
            // trimmed. For example, a/b.txt becomes a_b.txt, so path separators cannot leave the
            // Downloads folder. A name like ... becomes empty and gets the default name.
            var name = string.Join("_", PayloadString(payload, "name").Split(Path.GetInvalidFileNameChars())).TrimEnd(' ', '.');
            name = name.Length == 0 ? "arquivo" : name;
            var size = PayloadLong(payload, "size");
            // The checks run in order: permission, then the user's answer, then permission and
            // cancellation again after the dialog. An empty reason means accept.
            var reason = !Allowed() ? "A transferência de arquivos não foi autorizada nesta sessão."
                : !await AskConsentAsync(sessionId, "Receber arquivo", $"O {fromLabel} quer enviar um arquivo para este computador.",
                    $"{name}\n{DescribeFileType(name)} · {FileExtensionLabel(name)} · {FormatFileSize(size)}\nSerá salvo na pasta Downloads somente após a verificação SHA-256.", "Receber arquivo")
                    ? "O arquivo foi recusado no outro computador."
                : !Allowed() || _cancelledFileOffers.ContainsKey(key) ? "Transferência cancelada." : "";
            if (reason.Length == 0)
            {
                try
                {
                    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    Directory.CreateDirectory(folder);
                    var destination = Path.Combine(folder, name);
                    // Picks a free name: the final file, its .part file and every pending incoming
                    // path must all be unused. Example: if report.pdf is taken the loop tries
                    // report (2).pdf, then report (3).pdf.
                    for (var copy = 2; File.Exists(destination) || File.Exists(destination + ".part") || _incomingTransfers.Values.Any(item => item.Path == destination); copy++)
                    {
                        destination = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({copy}){Path.GetExtension(name)}");
                    }
                    var temporaryPath = destination + ".part";
                    // CreateNew throws IOException if the file appeared in the meantime, and the
                    // catch turns that into a reject. FileShare.None keeps other handles off the
                    // file until completion.
                    var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true);
                    _incomingTransfers[transferId] = new IncomingFileTransfer(transferId, sessionId, destination, size, PayloadString(payload, "sha256"), stream, connection, temporaryPath);
                    TrackTransfer(transferId, sessionId, Path.GetFileName(destination), size, incoming: true, destination);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    reason = "O outro computador não conseguiu gravar o arquivo na pasta Downloads.";
                }
            }
            await connection.SendAsync(new
            {
                type = reason.Length == 0 ? "file.accept" : "file.reject",
                sessionId,
                payload = reason.Length == 0 ? (object)new { transferId } : new { transferId, reason }
            });
        }

        /// <summary>
        /// Brings the main window forward and shows the modal consent dialog. The answer is written
        /// to the audit log with at most the first 8 characters of the session id, so abcdef123456
        /// is logged as abcdef12.
        /// </summary>
        private async Task<bool> AskConsentAsync(string sessionId, string title, string message, string detail, string allowText)
        {
            RestoreMainWindow();
            var allowed = ConsentDialogWindow.Ask(this, title, message, detail, allowText);
            await WriteAuditAsync("Usuário local", title, sessionId[..Math.Min(8, sessionId.Length)], allowed ? "Autorizado" : "Negado");
            return allowed;
        }

        /// <summary>
        /// Answers a clipboard request on the host side. Text is read only when the session grants
        /// clipboard, and the user is asked only when there is text; the preview shows at most 500
        /// characters plus an ellipsis. Empty text, a missing permission or a refusal all send
        /// clipboard.reject with empty text.
        /// </summary>
        private async Task HandleClipboardRequestAsync(string sessionId)
        {
            if (_hostSignal is not { } connection)
            {
                return;
            }
            var text = _hostSessionPermissions.GetValueOrDefault(sessionId)?.Contains("clipboard") == true ? ReadClipboardText() : "";
            if (text.Length > 0 && !await AskConsentAsync(sessionId, "Compartilhar texto copiado",
                    (_hostTechnicians.GetValueOrDefault(sessionId)?.DisplayName ?? "O técnico") + " pediu o texto que está na sua área de transferência.",
                    text.Length > 500 ? text[..500] + "…" : text, "Compartilhar texto"))
            {
                text = "";
            }
            await connection.SendAsync(new { type = text.Length > 0 ? "clipboard.data" : "clipboard.reject", sessionId, payload = new { text } });
        }

        /// <summary>
        /// Refreshes the clipboard menu on the UI thread. The button is enabled when the session is
        /// active, allows clipboard and has a registered connection.
        /// </summary>
        private async Task LoadViewerClipboardItemsAsync(ViewerSession viewer, MenuItem textItem) => await Dispatcher.InvokeAsync(() =>
        {
            var allowed = viewer.Active && viewer.Permissions.Contains("clipboard") && _sessionConnections.ContainsKey(viewer.SessionId);
            var hasText = allowed && ReadClipboardText().Length > 0;
            viewer.ClipboardButton.IsEnabled = allowed;
            // O primeiro item envia o texto copiado daqui; os demais pedem o do cliente.
            foreach (var item in textItem.Items.OfType<MenuItem>())
            {
                // Example: with permission but an empty local clipboard, only the first item is
                // disabled.
                item.IsEnabled = allowed && (hasText || !ReferenceEquals(item, textItem.Items[0]));
            }
        });

        /// <summary>
        /// Clipboard access throws ExternalException when the clipboard cannot be opened, and that
        /// case is treated as no text.
        /// </summary>
        private static string ReadClipboardText()
        {
            try
            {
                return Clipboard.GetText();
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns false for null or empty text without touching the clipboard, and also returns
        /// false on the same clipboard error.
        /// </summary>
        private static bool TrySetClipboardText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string when the payload is not an object, or the property is missing or
        /// not a JSON string.
        /// </summary>
        private static string PayloadString(JsonElement payload, string property) =>
            payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(property, out var value) &&
            value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

        /// <summary>
        /// Returns 0 when the payload is not an object, the property is absent, or the number has a
        /// fraction or does not fit in an int.
        /// </summary>
        private static int PayloadInt(JsonElement payload, string property) =>
            payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(property, out var value) &&
            value.TryGetInt32(out var number) ? number : 0;
        /// <summary>
        /// Same rules as PayloadInt, with the long range.
        /// </summary>
        private static long PayloadLong(JsonElement payload, string property) =>
            payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(property, out var value) &&
            value.TryGetInt64(out var number) ? number : 0;

        private static double PayloadDouble(JsonElement payload, string property) =>
            payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(property, out var value) &&
            value.TryGetDouble(out var number) ? number : 0;

        /// <summary>
        /// Gives true only for a JSON true; any other value, including the string "true", gives
        /// false.
        /// </summary>
        private static bool PayloadBool(JsonElement payload, string property) =>
            payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(property, out var value) &&
            (value.ValueKind is JsonValueKind.True or JsonValueKind.False) && value.GetBoolean();

        /// <summary>
        /// Re-runs the filters of all seven list views when a search box or status filter changes.
        /// The IsInitialized check skips events raised while the window is still being built.
        /// </summary>
        private void FilterChanged(object sender, EventArgs e)
        {
            if (!IsInitialized)
            {
                return;
            }

            CollectionViewSource.GetDefaultView(_sessions).Refresh();
            CollectionViewSource.GetDefaultView(_team).Refresh();
            CollectionViewSource.GetDefaultView(_companies).Refresh();
            CollectionViewSource.GetDefaultView(_tickets).Refresh();
            CollectionViewSource.GetDefaultView(_workOrders).Refresh();
            CollectionViewSource.GetDefaultView(_reminders).Refresh();
            CollectionViewSource.GetDefaultView(_appointments).Refresh();
        }

        /// <summary>
        /// Each filter hides items of another type. A row is shown only when the search text
        /// matches one of the listed fields and the status filter accepts its Status.
        /// </summary>
        private bool FilterSession(object item)
        {
            if (item is not SessionRow row)
            {
                return false;
            }

            return Matches(SessionSearchInput?.Text, row.Status, row.Client, row.Device, row.Technician, row.Permission) &&
                MatchesStatus(SessionStatusFilter, row.Status);
        }

        private bool FilterTeam(object item)
        {
            if (item is not TeamRow row)
            {
                return false;
            }

            return Matches(TeamSearchInput?.Text, row.Name, row.Company, row.Email, row.JobTitle, row.Status, row.Activity) &&
                MatchesStatus(TeamStatusFilter, row.Status);
        }

        private bool FilterCompany(object item)
        {
            if (item is not CompanyRow row)
            {
                return false;
            }

            return Matches(CompanySearchInput?.Text, row.Name, row.Branches, row.Devices, row.Contract, row.Sla, row.Status) &&
                MatchesStatus(CompanyStatusFilter, row.Status);
        }

        private bool FilterTicket(object item)
        {
            if (item is not TicketRow row)
            {
                return false;
            }

            return Matches(TicketSearchInput?.Text, row.Number, row.Subject, row.Priority, row.Technician, row.Status, row.Sla) &&
                MatchesStatus(TicketStatusFilter, row.Status);
        }

        private bool FilterWorkOrder(object item)
        {
            if (item is not WorkOrderRow row)
            {
                return false;
            }

            return Matches(WorkOrderSearchInput?.Text, row.Number, row.Service, row.Schedule, row.Technician, row.Type, row.Status) &&
                MatchesStatus(WorkOrderStatusFilter, row.Status);
        }

        private bool FilterReminder(object item)
        {
            if (item is not ReminderRow row)
            {
                return false;
            }

            // Reminders have no status box, so Done is mapped to a word and searching for that
            // word finds finished or open items.
            return Matches(AgendaSearchInput?.Text, row.When, row.Title, row.Related, row.Priority, row.Done ? "Concluído" : "Aberto");
        }

        private bool FilterAppointment(object item)
        {
            if (item is not AppointmentRow row)
            {
                return false;
            }

            return Matches(AgendaSearchInput?.Text, row.When, row.Client, row.Title, row.Type, row.Status) &&
                MatchesStatus(AgendaStatusFilter, row.Status);
        }

        /// <summary>
        /// An empty or whitespace search matches everything. Otherwise the trimmed term must appear
        /// in a non-null value, ignoring case under the current culture; for example, " ana "
        /// matches Mariana.
        /// </summary>
        private static bool Matches(string? search, params string[] values)
        {
            var term = search?.Trim();
            return string.IsNullOrWhiteSpace(term) || values.Any(value =>
                value?.Contains(term, StringComparison.CurrentCultureIgnoreCase) == true);
        }

        /// <summary>
        /// No selection, a non-ComboBoxItem or an empty Tag means no status filtering. Otherwise
        /// the Tag must equal the status, ignoring case.
        /// </summary>
        private static bool MatchesStatus(ComboBox filter, string status)
        {
            if (filter?.SelectedItem is not ComboBoxItem selectedItem || selectedItem.Tag?.ToString() is not { Length: > 0 } selectedStatus)
            {
                return true;
            }

            return string.Equals(selectedStatus, status, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Takes a snapshot before clearing the shared collections. It then detaches both handlers
        /// from each connection before disposing it, so events raised during disposal do not reach
        /// this window.
        /// </summary>
        private async Task CloseTechnicianConnectionsAsync()
        {
            var connections = _technicianSignals.ToArray();
            _technicianSignals.Clear();
            _technicianTargets.Clear();
            _sessionConnections.Clear();
            foreach (var signal in connections)
            {
                signal.MessageReceived -= TechnicianSignal_MessageReceived;
                signal.Disconnected -= TechnicianSignal_Disconnected;
                await signal.DisposeAsync();
            }
        }

        /// <summary>
        /// Shuts down in this order: completes the file inbox writer, closes the session badge and
        /// transfer center, cancels every transfer and stops host captures. It then closes the
        /// remaining incoming streams, disposes the technician and host connections, and disposes
        /// the HTTP clients last.
        /// </summary>
        private async Task ShutdownConnectionsAsync()
        {
            _fileInbox.Writer.TryComplete();
            _sessionBadge?.Dismiss();
            _sessionBadge = null;
            _transferCenter?.Close();

            // Distinct removes ids present in both dictionaries, and ToArray copies the keys
            // before cancellation changes the dictionaries.
            foreach (var transferId in _outgoingTransfers.Keys.Concat(_incomingTransfers.Keys).Distinct().ToArray())
            {
                await CancelTransferAsync(transferId, false);
            }
            foreach (var sessionId in _hostCaptureSessions.Keys.ToArray())
            {
                StopHostCapture(sessionId);
            }
            // Any incoming stream still registered after cancellation is closed here before the
            // dictionary is cleared.
            foreach (var transfer in _incomingTransfers.Values.ToArray())
            {
                await transfer.Stream.DisposeAsync();
            }
            _incomingTransfers.Clear();

            await CloseTechnicianConnectionsAsync();
            if (_hostSignal is not null)
            {
                _hostSignal.MessageReceived -= HostSignal_MessageReceived;
                _hostSignal.Disconnected -= HostSignal_Disconnected;
                await _hostSignal.DisposeAsync();
                _hostSignal = null;
            }

            _signalHttpClient.Dispose();
            _apiHttpClient.Dispose();
        }

        /// <summary>
        /// Opens the quick-connect area and selects the code field's text, so typing replaces it.
        /// </summary>
        private void FocusRemoteCode_Click(object sender, RoutedEventArgs e)
        {
            QuickConnectExpander.IsExpanded = true;
            RemoteCodeInput.Focus();
            RemoteCodeInput.SelectAll();
        }

        private async void AddCompany_Click(object sender, RoutedEventArgs e) => await EditClientAsync(null);

        private async void AddPlatformCompany_Click(object sender, RoutedEventArgs e) => await EditPlatformCompanyAsync(null);

        /// <summary>
        /// If no loaded company has the selected Id, null is passed and the editor opens as a new
        /// company.
        /// </summary>
        private async void EditPlatformCompany_Click(object sender, RoutedEventArgs e)
        {
            if (AdminCompaniesList.SelectedItem is not PlatformCompanyRow selected)
            {
                ShowSelectMessage("Selecione a empresa assinante que deseja editar.");
                return;
            }

            await EditPlatformCompanyAsync(_apiCompanies.FirstOrDefault(item => item.Id == selected.Id));
        }

        /// <summary>
        /// Only super_admin may manage subscriber companies; other users get a message. The
        /// editor's Payload is saved through RunServerOperationAsync, and the success message
        /// depends on whether a company was passed.
        /// </summary>
        private async Task EditPlatformCompanyAsync(ApiCompany? company)
        {
            if (_login?.User.Role != "super_admin")
            {
                MessageBox.Show(this, "Somente a conta administradora master gerencia empresas assinantes.",
                    "Permissão necessária", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dialog = new RecordEditorWindow("company", _apiClients, company) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            await RunServerOperationAsync(() => _apiClient.SaveCompanyAsync(dialog.Payload),
                company is null ? "Empresa assinante cadastrada." : "Empresa assinante atualizada.", "empresa assinante");
        }

        /// <summary>
        /// Reloads server data and reports the result in the cloud status line. API, HTTP and
        /// timeout errors are caught and shown there as a failure.
        /// </summary>
        private async void RefreshTeam_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await LoadServerDataAsync();
                CloudStatusText.Text = "●  Presença da equipe atualizada";
                CloudStatusText.Foreground = (Brush)FindResource("Success");
            }
            catch (Exception exception) when (exception is ApiRequestException or HttpRequestException or TaskCanceledException)
            {
                CloudStatusText.Text = "●  Não foi possível atualizar a equipe";
                CloudStatusText.Foreground = (Brush)FindResource("Danger");
            }
        }

        /// <summary>
        /// Only super_admin and company_admin may invite a technician. The company list falls back
        /// to the login's own company, or to an empty list. The activation link is copied to the
        /// clipboard and the invite is audited; when email delivery is not confirmed, the link is
        /// also shown in the message.
        /// </summary>
        private async void InviteTechnician_Click(object sender, RoutedEventArgs e)
        {
            var role = _login?.User.Role;
            if (role is not ("super_admin" or "company_admin"))
            {
                return;
            }
            // _login is non-null here, because the role check above needed a role read from it.
            var assignableCompanies = _apiCompanies.Count > 0
                ? _apiCompanies
                : _login.Company is not null
                    ? new List<ApiCompany> { _login.Company }
                    : new List<ApiCompany>();
            var dialog = new TeamInvitationWindow(assignableCompanies, _login.Company?.Id) { Owner = this };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            try
            {
                var response = await _apiClient.InviteTechnicianAsync(
                    dialog.TechnicianName,
                    dialog.Email,
                    dialog.CompanyId);
                TrySetClipboardText(response.ActivationUrl);
                await WriteAuditAsync(_login.User.Name, "Convidou técnico", dialog.Email,
                    response.EmailDelivered ? "E-mail enviado" : "Link copiado");
                MessageBox.Show(this, response.EmailDelivered
                    ? "Convite enviado por e-mail. O técnico criará a própria senha e PIN. O link também foi copiado."
                    : "Convite criado. O SMTP não confirmou o envio, então o link foi copiado:\n\n" + response.ActivationUrl,
                    "Acesso técnico individual", MessageBoxButton.OK, MessageBoxImage.Information);
                await LoadServerDataAsync();
            }
            catch (ApiRequestException exception)
            {
                // The server's own error text is shown for API errors; network failures and
                // timeouts get a generic message below.
                MessageBox.Show(this, exception.Message, "Convite não criado",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                MessageBox.Show(this, "O servidor não respondeu. Tente novamente.", "Convite não criado",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Works like EditPlatformCompany_Click: a selection with no matching loaded client passes
        /// null to EditClientAsync, the same value AddCompany_Click passes.
        /// </summary>
        private async void EditCompany_Click(object sender, RoutedEventArgs e)
        {
            if (CompaniesList.SelectedItem is not CompanyRow selected)
            {
                ShowSelectMessage("Selecione o cliente que deseja editar.");
                return;
            }

            await EditClientAsync(_apiClients.FirstOrDefault(item => item.Id == selected.Id));
        }
    }
}
