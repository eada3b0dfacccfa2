/*
 * Routes incoming signaling messages to the right actions for both roles this window can play: the
 * computer being supported (host) and the technician. Each handler switches on the message type
 * string and usually ignores a message with a blank session id. It then updates per-session
 * dictionaries for permissions, technicians, capture profiles and connections, refreshes status
 * text and session rows, and hands work to the capture, clipboard, file-transfer and chat helpers.
 * On the host, the permission set stored by "session.accept" is what later allows or blocks
 * "screen.start" and "clipboard.set". On the technician side, receiving "session.accept" is what
 * triggers the outgoing "screen.start".
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using LanleVex.Desktop.Models;
using LanleVex.Desktop.Services;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ColorConverter = System.Windows.Media.ColorConverter;
using Image = System.Drawing.Image;
using Keyboard = System.Windows.Input.Keyboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MenuSeparator = System.Windows.Controls.Separator;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using FlowDocument = System.Windows.Documents.FlowDocument;
using Paragraph = System.Windows.Documents.Paragraph;
using Run = System.Windows.Documents.Run;
using UserControl = System.Windows.Controls.UserControl;

namespace LanleVex.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Handles messages that reach this computer in its host role. Being async void, it is not
    /// awaited by the code that delivers the message. Awaited steps inside one call run in order,
    /// and the listed I/O, socket and cancellation exceptions are caught below.
    /// </summary>
    private async void HandleHostSignalAsync(RemoteSignalMessage message)
    {
        try
        {
            switch (message.Type)
            {
                // A consent request only fills a single pending slot, so a newer request replaces
                // the session id and permissions of an earlier one that was not yet answered.
                case "session.request":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    _pendingHostSessionId=message.SessionId;
                    _pendingHostPermissions=message.RequestedPermissions;
                    RequestedPermissionsText.Text=FormatSignalPermissions(message.RequestedPermissions);
                    // A request without technician details gets an empty SignalTechnician, so the
                    // title line and later lookups by session id still find an entry.
                    _hostTechnicians[message.SessionId]=message.Technician??new SignalTechnician();
                    TechnicianRequestTitleText.Text=_hostTechnicians[message.SessionId].DisplayName+" solicita acesso";
                    PermissionOverlay.Visibility=Visibility.Visible;
                    // Only a minimized window is restored so the permission overlay can be seen; a
                    // normal or maximized window keeps its state.
                    WindowState=WindowState==WindowState.Minimized ? WindowState.Normal : WindowState;
                    Activate();
                    QuickStatusText.Text="  Solicitação recebida — confira e escolha as permissões";
                    SetHostOnlineState(HostConnectionState.Pending);
                    break;
                case "session.accept":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    // The granted list replaces any earlier set for this session and uses ordinal
                    // comparison, so "View" would not match "view". This set is the gate checked
                    // by "screen.start" and "clipboard.set". Its count also decides the host state
                    // after "session.end".
                    _hostSessionPermissions[message.SessionId]=message.GrantedPermissions.ToHashSet(StringComparer.Ordinal);
                    // Technician fallback order: the one in this message, then the one stored from
                    // "session.request", then an empty default.
                    _hostTechnicians[message.SessionId]=message.Technician??_hostTechnicians.GetValueOrDefault(message.SessionId)??new SignalTechnician();
                    RefreshSessionBadge();
                    // The chat target is set only when "chat" was granted. Otherwise it is cleared
                    // to null, even if an earlier session had chat.
                    _hostChatSessionId=message.GrantedPermissions.Contains("chat",StringComparer.Ordinal) ? message.SessionId : null;
                    HostChatOpenButton.Visibility=_hostChatSessionId==null ? Visibility.Collapsed : Visibility.Visible;
                    HostDisconnectButton.Visibility=Visibility.Visible;
                    UpsertSession(new SessionRow(message.SessionId,"Ativa","Este computador",_identity.DisplayId,_hostTechnicians[message.SessionId].DisplayName,DateTime.Now.ToString("HH:mm"),FormatSignalPermissions(message.GrantedPermissions)));
                    QuickStatusText.Text="  Sessão ativa — tela compartilhada com aviso visível";
                    QuickStatusText.Foreground=(Brush)FindResource("Success");
                    SetHostOnlineState(HostConnectionState.Active);
                    break;
                case "screen.start":
                    // Screen capture starts only for a session whose stored permissions contain
                    // "view". An unknown session gives null, which the ?? turns into false, so the
                    // message is dropped.
                    if (string.IsNullOrWhiteSpace(message.SessionId) || !(_hostSessionPermissions.GetValueOrDefault(message.SessionId)?.Contains("view")??false)) break;
                    // With no payload the profile is Balanced. Otherwise the "quality" string is
                    // parsed, for example the "fullhd" the technician side sends in its own
                    // "screen.start".
                    var profile=message.Payload is {} qualityPayload ? CaptureProfile.From(PayloadString(qualityPayload,"quality")) : CaptureProfile.Balanced;
                    _hostCaptureProfiles[message.SessionId]=profile;
                    // Tile encoding is used only when the payload's "encoding" equals
                    // DesktopTileEncoder.Protocol. Without a payload the monitor id and display
                    // request are passed as empty strings.
                    StartHostCapture(
                        message.SessionId,
                        message.Payload is {} encodingPayload && PayloadString(encodingPayload,"encoding")==DesktopTileEncoder.Protocol,
                        message.Payload is {} monitorPayload ? PayloadString(monitorPayload,"monitorId") : "",
                        message.Payload is {} displayPayload ? PayloadString(displayPayload,"displayRequest") : "");
                    break;
                case "clipboard.set":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    // The && chain short-circuits, so the clipboard is written only when a payload
                    // exists and "clipboard" was granted. The success status appears only when the
                    // write succeeds.
                    if (message.Payload is {} clipboardPayload
                        && (_hostSessionPermissions.GetValueOrDefault(message.SessionId)?.Contains("clipboard")??false)
                        && TrySetClipboardText(PayloadString(clipboardPayload,"text")))
                    {
                        QuickStatusText.Text="  Texto recebido na área de transferência — sessão visível";
                        QuickStatusText.Foreground=(Brush)FindResource("Success");
                    }
                    break;
                case "clipboard.request":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    await HandleClipboardRequestAsync(message.SessionId);
                    break;
                case "file.offer":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    // The offer is processed only while the host signal connection exists.
                    // "técnico" is passed as the label for the other side.
                    if (message.Payload is {} offerPayload && _hostSignal!=null)
                        await ReceiveFileOfferAsync(message.SessionId,offerPayload,_hostSignal,"técnico");
                    break;
                case "file.request":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    if (message.Payload is {} requestPayload)
                        await HandleFileRequestAsync(message.SessionId,requestPayload);
                    break;
                case "file.accept":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    if (message.Payload is {} acceptPayload)
                        SendOutgoingFileAsync(message.SessionId,acceptPayload);
                    break;
                case "file.reject":
                    // Cancelling and cleaning up the rejected transfer use only the payload's
                    // transferId, so they run even with a blank session id. Only the user-facing
                    // message needs a session, and the break below leaves the whole switch.
                    if (message.Payload is {} rejectPayload)
                    {
                        await CancelTransferForSessionAsync(message.SessionId,PayloadString(rejectPayload,"transferId"),notify:false);
                        CleanupRejectedTransfer(rejectPayload);
                        if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                        UpdateTransferCompletion(message.SessionId,$"Transferência recusada: {PayloadString(rejectPayload,"reason")}",false);
                    }
                    break;
                case "file.result":
                    if (message.Payload is {} resultPayload)
                    {
                        if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                        CompleteOutgoingTransfer(message.SessionId,resultPayload);
                        // PayloadBool reads "success". On failure the remote "message" text is
                        // shown in the status line.
                        var ok=PayloadBool(resultPayload,"success");
                        UpdateTransferCompletion(message.SessionId,ok?"Arquivo enviado e verificado no computador do técnico":$"Falha no arquivo: {PayloadString(resultPayload,"message")}",ok);
                    }
                    break;
                case "file.chunk":
                    // Chunks are queued by message type without the blank-session check that
                    // "file.complete" performs.
                    if (message.Payload is {} chunkPayload) QueueFileMessage(message.SessionId,"file.chunk",chunkPayload);
                    break;
                case "file.complete":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    if (message.Payload is {} completePayload) QueueFileMessage(message.SessionId,"file.complete",completePayload);
                    break;
                case "chat.message":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    if (message.Payload is {} chatPayload)
                    {
                        // An incoming chat message makes its session the current host chat target
                        // before the text is shown and a notification is raised.
                        _hostChatSessionId=message.SessionId;
                        var hostChatText=PayloadString(chatPayload,"text");
                        AddHostChatMessage("Técnico",hostChatText,false);
                        NotifyIncomingChat(message.SessionId,"Técnico",hostChatText,true);
                    }
                    break;
                case "session.end":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    // Capture is stopped and permissions removed first, so later frames or
                    // clipboard writes for this session fail their permission checks.
                    StopHostCapture(message.SessionId);
                    _hostSessionPermissions.TryRemove(message.SessionId,out _);
                    if (_hostChatSessionId==message.SessionId)
                    {
                        _hostChatSessionId=null;
                        HostChatOpenButton.Visibility=Visibility.Collapsed;
                        HostChatPanel.Visibility=Visibility.Collapsed;
                    }
                    // If the ended session was still waiting for consent, the pending slot and
                    // overlay are cleared so a stale prompt cannot be answered.
                    if (_pendingHostSessionId==message.SessionId)
                    {
                        _pendingHostSessionId=null;
                        _pendingHostPermissions=Array.Empty<string>();
                        PermissionOverlay.Visibility=Visibility.Collapsed;
                    }
                    RemoveSession(message.SessionId);
                    // The remaining sessions decide the button, text and state. For example, with
                    // two active sessions and one ending, the count is 1, so the window stays
                    // Active and the disconnect button stays visible.
                    HostDisconnectButton.Visibility=_hostSessionPermissions.Count==0 ? Visibility.Collapsed : Visibility.Visible;
                    QuickStatusText.Text=_hostSessionPermissions.IsEmpty ? "  Sessão encerrada — aguardando nova solicitação" : "  Sessão ativa — tela compartilhada com aviso visível";
                    SetHostOnlineState(_hostSessionPermissions.IsEmpty ? HostConnectionState.Online : HostConnectionState.Active);
                    break;
                // No session id is needed here; only the status line changes.
                case "server.error":
                    QuickStatusText.Text="  Solicitação recusada pelo servidor seguro";
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or WebSocketException or OperationCanceledException)
        {
            // A failure is reported as an interrupted operation only when the message carried a
            // session id to attach it to.
            if (!string.IsNullOrEmpty(message.SessionId))
                UpdateTransferCompletion(message.SessionId,"A operação foi interrompida. Verifique a conexão e tente novamente.",false);
        }
    }

    /// <summary>
    /// Handles messages arriving on one of the technician's outgoing connections. The connection
    /// argument identifies which target they belong to, and the display label falls back to
    /// "Computador remoto" when none is stored for it.
    /// </summary>
    private async void HandleTechnicianSignalAsync(SignalConnection connection, RemoteSignalMessage message)
    {
        try
        {
            var target=_technicianTargets.GetValueOrDefault(connection,"Computador remoto");
            switch (message.Type)
            {
                case "session.pending":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    UpdateConnectionPopup(connection,ConnectionStage.Consent);
                    // Mapping the session to its connection lets later per-session sends find the
                    // right socket.
                    _sessionConnections[message.SessionId]=connection;
                    UpsertSession(new SessionRow(message.SessionId,"Aguardando","Cliente",target,_login?.User.Name??"Técnico",DateTime.Now.ToString("HH:mm"),"Consentimento pendente"));
                    // The viewer opens in a waiting state with no permissions until the client
                    // answers.
                    OpenOrUpdateViewer(message.SessionId,target,Array.Empty<string>(),"Aguardando o cliente aceitar a conexão...",false);
                    NavigateTo("Sessions"); CloudStatusText.Text="●  Aguardando aceite do cliente"; CloudStatusText.Foreground=(Brush)FindResource("Warning");
                    break;
                case "session.accept":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    // The mapping is written again on accept, so it exists even if
                    // "session.pending" never arrived.
                    _sessionConnections[message.SessionId]=connection;
                    UpdateConnectionPopup(connection,ConnectionStage.Image);
                    UpsertSession(new SessionRow(message.SessionId,"Ativa","Cliente",target,_login?.User.Name??"Técnico",DateTime.Now.ToString("HH:mm"),FormatSignalPermissions(message.GrantedPermissions)));
                    // The viewer now receives the granted permissions and is marked as active.
                    OpenOrUpdateViewer(message.SessionId,target,message.GrantedPermissions,"Cliente aceitou. Abrindo a tela remota...",true);
                    CloudStatusText.Text="●  Cliente autorizou — conectando a tela"; CloudStatusText.Foreground=(Brush)FindResource("Success");
                    // Asks the host to start streaming at "fullhd" quality with tile encoding. The
                    // host honors this only if "view" was among the granted permissions.
                    await connection.SendAsync(new
                    {
                        type="screen.start",
                        sessionId=message.SessionId,
                        payload=new { quality="fullhd", encoding=DesktopTileEncoder.Protocol }
                    });
                    break;
                case "screen.frame":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    if (message.Payload is {} frame) ShowRemoteFrame(message.SessionId, frame);
                    break;
                case "file.offer":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    // "cliente" is passed as the label for the sending side, the counterpart of
                    // "técnico" in the host handler.
                    if (message.Payload is {} payload) await ReceiveFileOfferAsync(message.SessionId, payload, connection, "cliente");
                    break;
                case "file.chunk":
                    // Like the host handler, chunks skip the blank-session check that
                    // "file.complete" applies.
                    if (message.Payload is {} chunk) QueueFileMessage(message.SessionId, "file.chunk", chunk);
                    break;
                case "file.complete":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    if (message.Payload is {} complete) QueueFileMessage(message.SessionId, "file.complete", complete);
                    break;
                case "control.busy":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    // The busy notice is started and its task discarded, so this handler does not
                    // wait for it.
                    _ = ShowControlBusyAsync(message.SessionId); break;
                case "clipboard.data":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    if (message.Payload is {} clipboard)
                    {
                        var text = PayloadString(clipboard,"text");
                        // The client's text is placed on the technician's clipboard, and the
                        // viewer's file status reports whether that worked.
                        UpdateFileStatus(message.SessionId,TrySetClipboardText(text)?"Texto do cliente copiado para sua área de transferência.":"Não foi possível acessar a área de transferência agora.");
                    }
                    break;
                case "clipboard.reject":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    UpdateFileStatus(message.SessionId,"O cliente não compartilhou o texto copiado.");
                    break;
                case "file.accept":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    if (message.Payload is {} accept)
                        SendOutgoingFileAsync(message.SessionId, accept);
                    break;
                case "file.reject":
                    if (message.Payload is {} reject)
                    {
                        // Cancel and cleanup need only the payload, so they run before the session
                        // id check, as on the host side.
                        await CancelTransferForSessionAsync(message.SessionId, PayloadString(reject,"transferId"), notify:false);
                        CleanupRejectedTransfer(reject);
                        if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                        UpdateTransferCompletion(message.SessionId,$"Envio recusado: {PayloadString(reject,"reason")}",false);
                    }
                    break;
                case "file.result":
                    if (message.Payload is {} result)
                    {
                        if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                        // The outgoing transfer is completed before the result text is chosen from
                        // the "success" flag.
                        CompleteOutgoingTransfer(message.SessionId, result);
                        var ok = PayloadBool(result,"success");
                        UpdateTransferCompletion(message.SessionId,ok?"Arquivo recebido e verificado no computador do cliente.":$"Falha no arquivo: {PayloadString(result,"message")}",ok);
                    }
                    break;
                case "chat.message":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    if (message.Payload is {} chat)
                    {
                        var chatText = PayloadString(chat,"text");
                        // The message is added to that session's viewer chat, and a notification
                        // is raised for it.
                        AddViewerChatMessage(message.SessionId,"Cliente",chatText,false);
                        NotifyIncomingChat(message.SessionId,"Cliente",chatText,false);
                    }
                    break;
                case "session.reject":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    // A refusal or consent timeout marks the connection popup as failed, removes
                    // the session row and leaves a final status in the viewer.
                    UpdateConnectionPopup(connection,ConnectionStage.Failed,"O cliente recusou ou o tempo para autorizar terminou.");
                    RemoveSession(message.SessionId);
                    SetViewerStatus(message.SessionId,"O cliente recusou ou o tempo para aceitar terminou.",false);
                    CloudStatusText.Text="●  Conexão não autorizada pelo cliente"; CloudStatusText.Foreground=(Brush)FindResource("Warning");
                    break;
                case "session.end":
                    if (string.IsNullOrWhiteSpace(message.SessionId)) break;
                    RemoveSession(message.SessionId);
                    SetViewerStatus(message.SessionId,"Sessão encerrada pelo outro computador.",false);
                    UpdateConnectionPopup(connection,ConnectionStage.Failed,"O cliente encerrou a sessão antes de concluir a conexão.");
                    // The session-to-connection mapping is dropped only after the UI has been
                    // updated using the session id.
                    _sessionConnections.Remove(message.SessionId);
                    break;
                case "server.error":
                    // Known codes get specific texts, and any other code, including null, falls
                    // back to a generic refusal.
                    var errorText=message.Code switch
                    {
                        "device_offline" => "O computador informado não está online.",
                        "invalid_access_code" => "A chave temporária não confere.",
                        _ => "O servidor recusou a solicitação de sessão."
                    };
                    CloudStatusText.Text="●  "+errorText;
                    UpdateConnectionPopup(connection,ConnectionStage.Failed,errorText);
                    CloudStatusText.Foreground=(Brush)FindResource("Danger");
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or WebSocketException or OperationCanceledException)
        {
            if (!string.IsNullOrEmpty(message.SessionId))
                UpdateTransferCompletion(message.SessionId,"A operação foi interrompida. Verifique a conexão e tente novamente.",false);
        }
    }

    /// <summary>
    /// Fields follow the order of the Win32 FLASHWINFO structure: size, window handle, flags, flash
    /// count and timeout.
    /// </summary>
    private struct FlashInfo
    {
        public uint Size;
        public nint Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }
}
