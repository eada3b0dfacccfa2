/*
 * Runs this window's sign-in flows and both ends of a remote support connection. The sign-in flows
 * are password with an optional PIN challenge, Google device authorization, registration and
 * restoring a saved session. Every successful sign-in passes through CompleteLoginAsync, which
 * stores the token, loads server data and shows the technician shell; logout and a credential
 * change undo that shared state (_login, the API token, the saved session). As technician,
 * Connect_Click checks the typed codes and BeginTechnicianConnectionAsync requests a ticket, opens
 * a signal connection and sends the session request while a progress window follows it. As
 * supported computer, StartHostSignalAsync registers this machine with the current one-time code
 * and HostSignal_MessageReceived routes what arrives on that connection.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
using LanleVex.Desktop.Models;
using LanleVex.Desktop.Services;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace LanleVex.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Asks the server to start a password reset for the typed user name or e-mail and shows the
    /// server's reply in the login status line.
    /// </summary>
    private async void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        var username = LoginUsernameInput.Text.Trim();
        // Fewer than three characters after trimming is refused before any request, so an empty
        // box never reaches the server.
        if (username.Length < 3)
        {
            LoginStatusText.Foreground = (Brush)FindResource("Danger");
            LoginStatusText.Text = "Informe primeiro seu usuário ou e-mail.";
            return;
        }
        try
        {
            var response = await _apiClient.RequestPasswordResetAsync(username);
            LoginStatusText.Foreground = (Brush)FindResource("Success");
            LoginStatusText.Text = response.Message;
        }
        catch (ApiRequestException ex)
        {
            LoginStatusText.Foreground = (Brush)FindResource("Danger");
            LoginStatusText.Text = ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            LoginStatusText.Foreground = (Brush)FindResource("Danger");
            LoginStatusText.Text = "Não foi possível solicitar a redefinição agora.";
        }
    }

    /// <summary>
    /// Google sign-in as a device flow: the server returns an authorization URL and a device code,
    /// the browser opens on that URL, and the window polls with the code until the server reports a
    /// finished login or the code expires.
    /// </summary>
    private async void GoogleLogin_Click(object sender, RoutedEventArgs e)
    {
        // Only the password login button is disabled while polling; the finally block turns it
        // back on for every exit path, including expiry.
        LoginButton.IsEnabled = false;
        LoginStatusText.Foreground = (Brush)FindResource("Slate500");
        LoginStatusText.Text = "Preparando o login seguro com Google...";
        try
        {
            var start = await _apiClient.StartGoogleDeviceLoginAsync();
            // UseShellExecute lets the operating system open the URL in the user's default
            // browser.
            Process.Start(new ProcessStartInfo(start.AuthorizationUrl) { UseShellExecute = true });
            LoginStatusText.Text = "Confirme sua conta no navegador. Esta janela entrará automaticamente.";

            // The loop checks the server-given expiry before each wait. When that time passes with
            // no answer, control falls through to the expiry message below.
            while (DateTimeOffset.UtcNow < start.ExpiresAt)
            {
                // The wait comes before each poll, so the first poll happens only after one
                // interval. The server's interval is held to 2–5 seconds: 1 becomes 2, 10 becomes
                // 5, 3 stays 3.
                await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(start.PollIntervalSeconds, 2, 5)));
                try
                {
                    var status = await _apiClient.CompleteGoogleDeviceLoginAsync(start.DeviceCode);
                    // The server can report "still waiting" in two ways: a Pending flag in a
                    // normal reply, or an HTTP 202 error caught just below. Both keep polling.
                    if (status.Pending) continue;
                    // Once the server no longer reports pending, its reply is turned into a normal
                    // login response and goes through the same completion path as a password
                    // login.
                    await CompleteLoginAsync(status.ToLoginResponse());
                    return;
                }
                catch (ApiRequestException pending) when (pending.StatusCode == System.Net.HttpStatusCode.Accepted)
                {
                    // The authorization is still pending; keep polling until the device code expires.
                    continue;
                }
            }

            LoginStatusText.Foreground = (Brush)FindResource("Danger");
            LoginStatusText.Text = "A autorização do Google expirou. Tente novamente.";
            return;
        }
        catch (ApiRequestException ex)
        {
            LoginStatusText.Foreground = (Brush)FindResource("Danger");
            LoginStatusText.Text = ex.Message;
            return;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            LoginStatusText.Foreground = (Brush)FindResource("Danger");
            LoginStatusText.Text = "Não foi possível iniciar o login Google.";
            return;
        }
        finally { LoginButton.IsEnabled = true; }
    }

    /// <summary>
    /// Challenge token returned when a password login also needs the account PIN. Null means the
    /// form is on the user/password stage; non-null means it is on the PIN stage. Login_Click and
    /// ResetLoginChallenge switch between the two.
    /// </summary>
    private string? _loginChallenge;

    /// <summary>
    /// The same button serves both login stages, and _loginChallenge decides which request is sent.
    /// </summary>
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        var username = LoginUsernameInput.Text.Trim();
        // On the password stage both the user name and the password must be non-empty. On the PIN
        // stage only the PIN box is checked, because the challenge already stands for the checked
        // password.
        if (_loginChallenge == null ? username.Length == 0 || LoginPasswordInput.Password.Length == 0 : LoginPinInput.Password.Length == 0)
        {
            LoginStatusText.Foreground = (Brush)FindResource("Danger");
            LoginStatusText.Text = _loginChallenge == null ? "Informe seu usuário e sua senha." : "Informe o PIN de 6 números.";
            return;
        }
        LoginButton.IsEnabled = false;
        LoginStatusText.Foreground = (Brush)FindResource("Slate500");
        LoginStatusText.Text = "Verificando suas credenciais...";
        try
        {
            if (_loginChallenge != null)
            {
                // PIN stage: the stored challenge and the typed PIN go to the server; a returned
                // login completes the sign-in directly.
                await CompleteLoginAsync(await _apiClient.CompletePinAsync(_loginChallenge, LoginPinInput.Password));
                return;
            }
            var step = await _apiClient.BeginLoginAsync(username, LoginPasswordInput.Password);
            // Accounts that need no PIN finish right after the password step.
            if (!step.PinRequired)
            {
                await CompleteLoginAsync(step.ToLoginResponse());
                return;
            }
            // Keeps the challenge and switches the form to the PIN stage. The next click of the
            // same button takes the branch above.
            _loginChallenge = step.Challenge;
            LoginCredentialStage.Visibility = Visibility.Collapsed;
            LoginPinStage.Visibility = Visibility.Visible;
            LoginPinHelpText.Text = "Digite o PIN de 6 números da sua conta para concluir a entrada.";
            LoginStatusText.Text = "";
            LoginPinInput.Focus();
        }
        catch (ApiRequestException ex)
        {
            // An API error clears the PIN box, so a wrong PIN has to be typed again. The challenge
            // itself stays, so the user remains on the PIN stage.
            LoginPinInput.Clear();
            LoginStatusText.Foreground = (Brush)FindResource("Danger");
            LoginStatusText.Text = ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            LoginStatusText.Foreground = (Brush)FindResource("Danger");
            LoginStatusText.Text = "Não foi possível alcançar o servidor.";
        }
        finally { LoginButton.IsEnabled = true; }
    }

    /// <summary>
    /// Leaves the PIN stage. Dropping the challenge means the next login starts again from user
    /// name and password.
    /// </summary>
    private void CancelPin_Click(object sender, RoutedEventArgs e)
    {
        ResetLoginChallenge(true);
        LoginStatusText.Foreground = (Brush)FindResource("Slate500");
        LoginStatusText.Text = "Entrada cancelada. Informe sua senha novamente.";
    }

    /// <summary>Back to the password stage: drops the PIN challenge and the typed password and PIN.</summary>
    /// <param name="focusPassword">Whether the password box takes the focus (the user types it again).</param>
    private void ResetLoginChallenge(bool focusPassword)
    {
        _loginChallenge = null;
        LoginPinInput.Clear();
        LoginPasswordInput.Clear();
        LoginPinStage.Visibility = Visibility.Collapsed;
        LoginCredentialStage.Visibility = Visibility.Visible;
        if (focusPassword) LoginPasswordInput.Focus();
    }

    /// <summary>
    /// The single completion path for every sign-in. The order matters: the token is set on the API
    /// client before LoadServerDataAsync so those requests carry it, and it is also saved locally
    /// so RestoreSavedSessionAsync can reuse it on the next start.
    /// </summary>
    private async Task CompleteLoginAsync(ApiLoginResponse login)
    {
        _login = login;
        _apiClient.SetToken(login.Token);
        _accountSessionStore.Save(login.Token, login.ExpiresAt);
        // Clears the PIN challenge and the typed password and PIN without taking focus, since the
        // login view is hidden just below.
        ResetLoginChallenge(false);
        ApplyIdentity();
        await LoadServerDataAsync();
        QuickSupportView.Visibility = Visibility.Collapsed;
        TechLoginView.Visibility = Visibility.Collapsed;
        RegistrationView.Visibility = Visibility.Collapsed;
        TechShell.Visibility = Visibility.Visible;
        // NavigateTo falls back to the dashboard by itself, so this always shows the dashboard
        // whatever page was open before.
        NavigateTo("Dashboard");
        await WriteAuditAsync(login.User.Name, "Entrou na operação", "Conta", "Sucesso");
        // Started without being awaited, so sign-in does not wait for the presence update.
        UpdatePresenceAsync();
    }

    /// <summary>
    /// Tries to resume the session saved on this computer. With nothing saved it returns at once.
    /// Otherwise it asks the server for the account with the saved token and completes the sign-in
    /// from that reply.
    /// </summary>
    private async Task RestoreSavedSessionAsync()
    {
        if (_accountSessionStore.Load() is not { } saved) return;
        try
        {
            _apiClient.SetToken(saved.Token);
            var login = await _apiClient.GetAccountAsync();
            // When the account reply carries no token, the saved token and its expiry are kept.
            // CompleteLoginAsync then saves and uses them again instead of a blank token.
            if (string.IsNullOrWhiteSpace(login.Token))
            {
                login.Token = saved.Token;
                login.ExpiresAt = saved.ExpiresAt;
            }
            await CompleteLoginAsync(login);
        }
        catch (ApiRequestException)
        {
            // The server refused the remembered session: forget it.
            _accountSessionStore.Clear();
            _apiClient.SetToken(null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Server unreachable: keep the session for the next start.
        }
    }

    /// <summary>
    /// Switches between the login and registration views; no field content is cleared either way.
    /// </summary>
    private void ShowRegistration_Click(object sender, RoutedEventArgs e)
    {
        TechLoginView.Visibility = Visibility.Collapsed;
        RegistrationView.Visibility = Visibility.Visible;
    }

    private void BackToLogin_Click(object sender, RoutedEventArgs e)
    {
        RegistrationView.Visibility = Visibility.Collapsed;
        TechLoginView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Creates either a client account, which joins through an invitation code, or a company
    /// account, which needs a company, a plan and a PIN. After successful registration it signs
    /// straight in.
    /// </summary>
    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        // The account type and plan come from the Tag of the selected ComboBoxItem. With no plan
        // selected, plan is null.
        var clientAccount = RegisterAccountTypeInput.SelectedItem is ComboBoxItem { Tag: "client" };
        var plan = (RegisterPlanInput.SelectedItem as ComboBoxItem)?.Tag as string;
        var name = RegisterNameInput.Text.Trim();
        var company = RegisterCompanyInput.Text.Trim();
        var email = RegisterEmailInput.Text.Trim();
        var username = RegisterUsernameInput.Text.Trim();
        var invitation = RegisterInvitationInput.Text.Trim();
        var pin = RegisterPinInput.Password;
        var password = RegisterPasswordInput.Password;
        var confirmation = RegisterPasswordConfirmationInput.Password;
        // The checks run in order and only the first failure is shown. For example, a client
        // account with everything filled except the invitation stops at the invitation message.
        // Company and PIN rules apply only to company accounts, so a client's PIN box is ignored.
        var error =
            name.Length == 0 || email.Length == 0 || username.Length == 0 || password.Length == 0 ? "Preencha nome, e-mail, usuário e senha."
            : clientAccount && invitation.Length == 0 ? "Informe o código do convite recebido."
            : !clientAccount && (company.Length == 0 || plan == null) ? "Informe o nome da empresa e escolha o plano."
            : !clientAccount && (pin.Length != 6 || !pin.All(char.IsDigit)) ? "O PIN deve ter exatamente 6 números."
            : !string.Equals(password, confirmation, StringComparison.Ordinal) ? "A confirmação da senha não coincide."
            : RegisterConsentInput.IsChecked != true ? "Confirme o consentimento para criar a conta."
            : null;
        if (error != null)
        {
            RegisterStatusText.Foreground = (Brush)FindResource("Danger");
            RegisterStatusText.Text = error;
            return;
        }

        RegisterButton.IsEnabled = false;
        RegisterStatusText.Foreground = (Brush)FindResource("Slate500");
        RegisterStatusText.Text = "Criando sua conta...";
        try
        {
            // The null-forgiving plan! holds because the check above rejects company accounts
            // without a plan. Both calls pass true for the consent just confirmed.
            var login = clientAccount
                ? await _apiClient.RegisterClientAsync(invitation, name, email, username, password, confirmation, true)
                : await _apiClient.RegisterAsync("company", plan!, name, company, email, RegisterPhoneInput.Text.Trim(), username, password, confirmation, pin, true);
            // Secret fields are cleared once the account exists and before sign-in completes, so
            // they do not linger if completion fails.
            RegisterPinInput.Clear(); RegisterPasswordInput.Clear(); RegisterPasswordConfirmationInput.Clear();
            RegisterStatusText.Text = "";
            await CompleteLoginAsync(login);
        }
        catch (ApiRequestException ex)
        {
            RegisterStatusText.Foreground = (Brush)FindResource("Danger");
            RegisterStatusText.Text = ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            RegisterStatusText.Foreground = (Brush)FindResource("Danger");
            RegisterStatusText.Text = "Não foi possível alcançar o servidor.";
        }
        finally { RegisterButton.IsEnabled = true; }
    }

    /// <summary>
    /// Returns to the quick-support view without signing out; _login and the token stay set.
    /// </summary>
    private void BackToQuick_Click(object sender, RoutedEventArgs e)
    {
        TechShell.Visibility = Visibility.Collapsed;
        TechLoginView.Visibility = Visibility.Collapsed;
        RegistrationView.Visibility = Visibility.Collapsed;
        QuickSupportView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Reopens the technician area: the shell when a login exists, otherwise the login form.
    /// </summary>
    private void OpenTechConsole_Click(object sender, RoutedEventArgs e)
    {
        QuickSupportView.Visibility = Visibility.Collapsed;
        TechShell.Visibility = _login == null ? Visibility.Collapsed : Visibility.Visible;
        TechLoginView.Visibility = _login == null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Signs out on this computer. The saved session is removed first. The audit entry is written
    /// while _login is still set, because it needs the user name. Open technician connections are
    /// closed before the token and server data are dropped.
    /// </summary>
    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        // Remove only this computer's remembered session.
        _accountSessionStore.Clear();
        if (_login != null)
            await WriteAuditAsync(_login.User.Name, "Saiu da operação", "Conta", "Sessão local encerrada");
        await CloseTechnicianConnectionsAsync();
        _login = null;
        ResetLoginChallenge(false);
        _apiClient.SetToken(null);
        ClearServerData();
        TechShell.Visibility = Visibility.Collapsed;
        TechLoginView.Visibility = Visibility.Visible;
        LoginStatusText.Text = "Sessão encerrada neste computador.";
        LoginStatusText.Foreground = (Brush)FindResource("Slate500");
        LoginUsernameInput.Focus();
    }

    /// <summary>
    /// Changes the password, the PIN or both. The current password is always required. On success
    /// every local trace of the session is dropped and the user is sent back to the login form.
    /// </summary>
    private async void ChangeCredentials_Click(object sender, RoutedEventArgs e)
    {
        if (_login == null) return;
        var currentPassword = CurrentPasswordInput.Password;
        var currentPin = CurrentPinInput.Password;
        var newPassword = NewPasswordInput.Password;
        var confirmPassword = ConfirmPasswordInput.Password;
        var newPin = NewPinInput.Password;
        var confirmPin = ConfirmPinInput.Password;
        if (string.IsNullOrWhiteSpace(currentPassword))
        {
            CredentialsStatusText.Text = "Informe a senha atual.";
            CredentialsStatusText.Foreground = (Brush)FindResource("Danger");
            return;
        }
        // At least one of the new password or the new PIN must be given. The one left empty is
        // sent as empty.
        if (string.IsNullOrEmpty(newPassword) && string.IsNullOrEmpty(newPin))
        {
            CredentialsStatusText.Text = "Informe uma nova senha ou um novo PIN.";
            CredentialsStatusText.Foreground = (Brush)FindResource("Danger");
            return;
        }
        // Ordinal comparison, so case and accents must match exactly. Two empty values count as
        // equal, which lets a PIN-only change pass this check.
        if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
        {
            CredentialsStatusText.Text = "A confirmação da nova senha não coincide.";
            CredentialsStatusText.Foreground = (Brush)FindResource("Danger");
            return;
        }
        if (!string.Equals(newPin, confirmPin, StringComparison.Ordinal))
        {
            CredentialsStatusText.Text = "A confirmação do novo PIN não coincide.";
            CredentialsStatusText.Foreground = (Brush)FindResource("Danger");
            return;
        }

        ChangeCredentialsButton.IsEnabled = false;
        CredentialsStatusText.Text = "Protegendo e atualizando suas credenciais...";
        CredentialsStatusText.Foreground = (Brush)FindResource("Slate500");
        try
        {
            var result = await _apiClient.ChangeCredentialsAsync(currentPassword, currentPin, newPassword, confirmPassword, newPin, confirmPin);
            // The audit entry is written before _login is cleared, because it reads the user name
            // from it.
            await WriteAuditAsync(_login.User.Name, "Alterou credenciais", "Conta", "Sessões encerradas");
            _accountSessionStore.Clear();
            CurrentPasswordInput.Clear(); CurrentPinInput.Clear(); NewPasswordInput.Clear();
            ConfirmPasswordInput.Clear(); NewPinInput.Clear(); ConfirmPinInput.Clear();
            _login = null;
            _apiClient.SetToken(null);
            ClearServerData();
            TechShell.Visibility = Visibility.Collapsed;
            TechLoginView.Visibility = Visibility.Visible;
            // The server's success message is shown on the login form, which is the view now
            // visible.
            LoginStatusText.Text = result.Message;
            LoginStatusText.Foreground = (Brush)FindResource("Success");
            LoginUsernameInput.Focus();
        }
        catch (ApiRequestException ex)
        {
            CredentialsStatusText.Text = ex.Message;
            CredentialsStatusText.Foreground = (Brush)FindResource("Danger");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            CredentialsStatusText.Text = "Não foi possível alcançar o servidor.";
            CredentialsStatusText.Foreground = (Brush)FindResource("Danger");
        }
        finally { ChangeCredentialsButton.IsEnabled = true; }
    }

    /// <summary>
    /// Saves profile fields to the server and refreshes the displayed identity.
    /// </summary>
    private async void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        if (_login == null) return;
        var name = ProfileNameInput.Text.Trim();
        var email = ProfileEmailInput.Text.Trim();
        // Light checks only: a name of at least two characters and an e-mail containing '@'. The
        // server may still reject the values with its own message.
        if (name.Length < 2 || !email.Contains('@'))
        {
            ProfileStatusText.Foreground = (Brush)FindResource("Danger");
            ProfileStatusText.Text = "Informe nome e e-mail válidos.";
            return;
        }
        SaveProfileButton.IsEnabled = false;
        ProfileStatusText.Foreground = (Brush)FindResource("Slate500");
        ProfileStatusText.Text = "Salvando no servidor...";
        try
        {
            var response = await _apiClient.SaveProfileAsync(name, email, ProfilePhoneInput.Text.Trim(), ProfileJobTitleInput.Text.Trim());
            // When the reply has no user item, the old user object stays but ApplyIdentity still
            // runs.
            if (response.Item != null)
                _login.User = response.Item;
            ApplyIdentity();
            ProfileStatusText.Foreground = (Brush)FindResource("Success");
            ProfileStatusText.Text = "Perfil atualizado em tempo real.";
        }
        catch (ApiRequestException ex) { ProfileStatusText.Foreground = (Brush)FindResource("Danger"); ProfileStatusText.Text = ex.Message; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { ProfileStatusText.Foreground = (Brush)FindResource("Danger"); ProfileStatusText.Text = "Não foi possível alcançar o servidor."; }
        finally { SaveProfileButton.IsEnabled = true; }
    }

    private void OpenWebProfile_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("https://support-portal.example/portal?section=profile") { UseShellExecute = true });

    /// <summary>
    /// The three copy handlers do nothing, not even auditing, when TrySetClipboardText reports
    /// failure.
    /// </summary>
    private async void CopyDeviceId_Click(object sender, RoutedEventArgs e)
    {
        if (!TrySetClipboardText(DeviceIdText.Text)) return;
        QuickStatusText.Text = "  Número desta estação copiado";
        await WriteAuditAsync("Usuário local", "Copiou identificação", DeviceIdText.Text, "Sucesso");
    }

    private async void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        if (!TrySetClipboardText(OneTimeCodeText.Text)) return;
        QuickStatusText.Text = "  Código temporário copiado";
        // The audit target is the device ID, not the copied code.
        await WriteAuditAsync("Usuário local", "Copiou código temporário", DeviceIdText.Text, "Sucesso");
    }

    private async void CopyAllConnectionData_Click(object sender, RoutedEventArgs e)
    {
        // Puts the device code and the one-time key into one block of text, each on its own line,
        // so both can be pasted together.
        if (!TrySetClipboardText(
            $"LanleVex — receber suporte{Environment.NewLine}" +
            $"Código: {DeviceIdText.Text}{Environment.NewLine}" +
            $"Chave de uso único: {OneTimeCodeText.Text}")) return;
        QuickStatusText.Text = "  Código e chave copiados juntos — envie somente ao seu técnico";
        QuickStatusText.Foreground = (Brush)FindResource("Success");
        await WriteAuditAsync("Usuário local", "Copiou dados completos da conexão", DeviceIdText.Text, "Sucesso");
    }

    /// <summary>
    /// Creates a new one-time code and registers this computer again with it.
    /// </summary>
    private async void RefreshCode_Click(object sender, RoutedEventArgs e)
    {
        // Refused while a session is active or a request is waiting, because a new code also
        // replaces the host connection those depend on.
        if (_hostSessionPermissions.Count > 0 || _pendingHostSessionId != null)
        {
            QuickStatusText.Text = "  Encerre o atendimento antes de renovar a chave";
            return;
        }
        // A count of zero means a registration is already running and holds the lock; the click is
        // then ignored with no message.
        if (_hostConnectLock.CurrentCount == 0)
            return;

        // The code is set before StartHostSignalAsync, which reads OneTimeCodeText when it asks
        // for the host ticket.
        OneTimeCodeText.Text = _deviceIdentityService.CreateOneTimeCode();
        QuickStatusText.Text = "  Renovando chave e registro seguro...";
        await StartHostSignalAsync();
        await WriteAuditAsync("Usuário local", "Renovou código temporário", DeviceIdText.Text, "Sucesso");
    }

    private void ShowPermissionRequest_Click(object sender, RoutedEventArgs e)
    {
        RequestedPermissionsText.Text = BuildPermissionSummary();
        PermissionOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Refuses the pending request. A rejection is sent only when there is a host connection and a
    /// pending session ID. Local pending state is cleared either way.
    /// </summary>
    private async void DenyRequest_Click(object sender, RoutedEventArgs e)
    {
        if (_hostSignal != null && _pendingHostSessionId != null)
            await _hostSignal.SendAsync(new { Type = "session.reject", SessionId = _pendingHostSessionId });

        PermissionOverlay.Visibility = Visibility.Collapsed;
        QuickStatusText.Text = "  Solicitação recusada — nenhum acesso foi concedido";
        _pendingHostSessionId = null;
        _pendingHostPermissions = [];
        // Sessions that were already accepted are not affected: the state returns to Active if any
        // remain, otherwise Online.
        SetHostOnlineState(_hostSessionPermissions.Count == 0 ? HostConnectionState.Online : HostConnectionState.Active);
        await WriteAuditAsync("Usuário local", "Recusou sessão remota", DeviceIdText.Text, "Negado");
    }

    private async void AllowNormal_Click(object sender, RoutedEventArgs e)
    {
        // When accepting fails, the permission overlay stays open and nothing is audited.
        if (!await AcceptPendingHostSessionAsync(includeAdmin: false))
            return;
        PermissionOverlay.Visibility = Visibility.Collapsed;
        QuickStatusText.Text = "  Sessão autorizada com permissões normais";
        await WriteAuditAsync("Usuário local", "Autorizou sessão remota", DeviceIdText.Text, "Acesso normal");
    }

    private async void AllowAdmin_Click(object sender, RoutedEventArgs e)
    {
        if (!await AcceptPendingHostSessionAsync(includeAdmin: true))
            return;
        PermissionOverlay.Visibility = Visibility.Collapsed;
        // Accepting with admin rights only records the request. The message box tells the user
        // that Windows still asks its own UAC confirmation.
        QuickStatusText.Text = "  Sessão autorizada; elevação ainda depende do UAC do Windows";
        await WriteAuditAsync("Usuário local", "Autorizou sessão remota", DeviceIdText.Text, "Direitos administrativos solicitados");
        MessageBox.Show("O Windows continuará exibindo sua confirmação protegida (UAC). A LanleVex não contorna essa proteção.", "Direitos administrativos", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string page })
            NavigateTo(page);
    }

    /// <summary>
    /// Shows one page of the technician shell and highlights its navigation button.
    /// </summary>
    private void NavigateTo(string page)
    {
        Button[] navigation =
        [
            DashboardNavButton, SessionsNavButton, AdminCompaniesNavButton, TeamNavButton, ClientsNavButton,
            TicketsNavButton, WorkOrdersNavButton, AgendaNavButton, AuditNavButton, PlansNavButton, SettingsNavButton
        ];
        var selected = navigation.FirstOrDefault(button => Equals(button.Tag, page));
        // An unknown page, or one whose button is hidden, falls back to the dashboard. This keeps
        // a hidden section from opening by name.
        if (selected is null || selected.Visibility != Visibility.Visible) page = "Dashboard";

        _currentPage = page;
        foreach (var button in navigation)
        {
            var isSelected = Equals(button.Tag, page);
            // Every button is restyled on each call: the selected one gets the Blue500 resource
            // and white text, the others a transparent background and a fixed gray-blue text.
            button.Background = isSelected ? (Brush)FindResource("Blue500") : Brushes.Transparent;
            button.Foreground = isSelected ? Brushes.White : new SolidColorBrush(Color.FromRgb(184, 196, 216));
            // Sets the automation item status, which assistive technology reads to tell which page
            // is current.
            System.Windows.Automation.AutomationProperties.SetItemStatus(button, isSelected ? "Página atual" : "");
        }

        FrameworkElement[] pages =
        [
            DashboardPage, SessionsPage, AdminCompaniesPage, TeamPage, CompaniesPage, TicketsPage,
            WorkOrdersPage, RemindersPage, AuditPage, PlansPage, SettingsPage
        ];
        foreach (var item in pages)
            item.Visibility = Visibility.Collapsed;

        // The switch keys must match the button Tags. A tag missing here still passes the
        // visibility check above but shows the dashboard content and titles.
        var (visiblePage, title, subtitle) = page switch
        {
            "Sessions" => (SessionsPage, "Conexões e computadores", "Acesso rápido, múltiplas abas, arquivos e histórico protegido"),
            "AdminCompanies" => (AdminCompaniesPage, "Empresas assinantes", "Administração de planos, vencimentos e acesso"),
            "Team" => (TeamPage, "Técnicos e equipe", "Presença, atividade, sessões e acessos individuais"),
            "Companies" => (CompaniesPage, "Clientes e vínculos", "Contratos, SLA e convites de acesso ao suporte"),
            "Tickets" => (TicketsPage, "Chamados", "Triagem, responsáveis, prioridades e SLA"),
            "WorkOrders" => (WorkOrdersPage, "Ordens de serviço", "Planejamento, execução, horas, peças e aceite"),
            "Reminders" => (RemindersPage, "Agenda", "Compromissos, retornos e lembretes operacionais"),
            "Audit" => (AuditPage, "Auditoria e logs", "Rastreabilidade das ações sensíveis"),
            "Plans" => (PlansPage, "Financeiro e planos", "Receitas, despesas, faturas e limites comerciais"),
            "Settings" => (SettingsPage, "Configurações", "Servidor, segurança e preferências"),
            _ => (DashboardPage, "Visão geral", "Operação da sua equipe em tempo real")
        };
        visiblePage.Visibility = Visibility.Visible;
        PageTitle.Text = title;
        PageSubtitle.Text = subtitle;
        // The audit page reloads on every visit; the call is not awaited.
        if (page == "Audit")
            RefreshAuditAsync();
    }
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (_login == null)
        {
            CloudStatusText.Text = "●  Entre na conta técnica antes de conectar";
            CloudStatusText.Foreground = (Brush)FindResource("Warning");
            return;
        }
        // Non-digit characters are dropped first, so "123 456-789" becomes "123456789" and passes
        // the nine-digit check.
        var digits = new string(RemoteCodeInput.Text.Where(char.IsDigit).ToArray());
        if (digits.Length != 9)
        {
            CloudStatusText.Text = "●  Informe os 9 dígitos do computador";
            CloudStatusText.Foreground = (Brush)FindResource("Warning");
            RemoteCodeInput.Focus();
            return;
        }
        // The access key is filtered the same way and must end up as exactly six digits.
        var accessCode = new string(RemoteAccessCodeInput.Password.Where(char.IsDigit).ToArray());
        if (accessCode.Length != 6)
        {
            CloudStatusText.Text = "●  Informe a chave temporária de 6 números";
            CloudStatusText.Foreground = (Brush)FindResource("Warning");
            RemoteAccessCodeInput.Focus();
            return;
        }
        await BeginTechnicianConnectionAsync(digits, accessCode, false);
    }

    /// <summary>
    /// Opens one technician connection request. It expects nine digits, as Connect_Click checks. If
    /// the same device already has a waiting or active session, it switches to that session instead
    /// of asking again.
    /// </summary>
    private async Task BeginTechnicianConnectionAsync(string digits, string accessCode, bool consentOnly)
    {
        if (_login == null) return;
        // Formats the digits in groups of three, the form used in _sessions: "123456789" becomes
        // "123 456 789".
        var formatted = $"{digits[..3]} {digits[3..6]} {digits[6..]}";
        if (_sessions.Any(item => item.Device == formatted && item.Status is "Aguardando" or "Ativa"))
        {
            NavigateTo("Sessions");
            var existing = _sessions.First(item => item.Device == formatted && item.Status is "Aguardando" or "Ativa");
            SelectViewer(existing.Id);
            CloudStatusText.Text = "●  Esta conexão já está aberta";
            return;
        }
        // Add returning false means a request for these digits is already in progress. The second
        // attempt returns without a message.
        if (!_connectingDevices.Add(digits)) return;
        ConnectButton.IsEnabled = false;
        ConnectButton.Content = "Enviando solicitação...";
        CloudStatusText.Text = "●  Abrindo canal seguro...";

        var progress = new ConnectionProgressWindow(formatted) { Owner = this };
        // The request token is cancelled either by the progress window's Cancel or by the window
        // lifetime token. The source is disposed when the progress window closes.
        var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(_windowLifetime.Token);
        var requestToken = requestCancellation.Token;
        SignalConnection? openedConnection = null;
        var requestSent = false;

        // Cancel also disposes a connection that is already open, so a request caught mid-send
        // stops too.
        progress.CancelRequested += (_, _) =>
        {
            requestCancellation.Cancel();
            if (openedConnection != null)
                _ = openedConnection.DisposeAsync();
        };
        progress.Closed += (_, _) => requestCancellation.Dispose();
        progress.ViewRequested += (_, _) =>
        {
            // Finds the session ID registered for this connection, if any. With no entry yet, the
            // default pair has a null key and nothing happens.
            var pair = _sessionConnections.FirstOrDefault(entry => ReferenceEquals(entry.Value, openedConnection));
            if (pair.Key is not null)
            {
                NavigateTo("Sessions");
                SelectViewer(pair.Key);
                Activate();
            }
        };
        progress.Show();

        try
        {
            // Asks for the full permission set, including admin. The user on the remote computer
            // decides what is granted when accepting.
            var permissions = new[] { "view", "control", "clipboard", "files", "chat", "admin" };
            var ticket = await _signalClient.RequestTechnicianTicketAsync(_login.Token, digits, accessCode, permissions, consentOnly, requestToken);
            // When the server reports the target offline, the ticket request is retried up to
            // twice, 2 seconds apart. That makes at most three requests over about 4 seconds
            // before giving up.
            for (var retry = 0; !ticket.TargetOnline && retry < 2; retry++)
            {
                CloudStatusText.Text = "●  Aguardando o registro do computador remoto...";
                progress.Update(ConnectionStage.Opening, "Aguardando o computador registrar a conexão. Confira se o aplicativo está aberto no cliente.");
                await Task.Delay(TimeSpan.FromSeconds(2), requestToken);
                ticket = await _signalClient.RequestTechnicianTicketAsync(_login.Token, digits, accessCode, permissions, consentOnly, requestToken);
            }
            if (!ticket.TargetOnline)
            {
                CloudStatusText.Text = "●  Computador sem registro no servidor. Confira o ID e aguarde a reconexão do cliente.";
                CloudStatusText.Foreground = (Brush)FindResource("Warning");
                return;
            }
            var connection = await RemoteSignalClient.ConnectAsync(ticket, requestToken);
            openedConnection = connection;
            // Catches a Cancel that arrived during ConnectAsync. The finally block then disposes
            // the new connection, because requestSent is still false.
            requestToken.ThrowIfCancellationRequested();
            // The connection is registered in the shared maps before StartReceiving, so its
            // message handlers can find the progress window and target from the first message.
            _connectionPopups[connection] = progress;
            connection.MessageReceived += TechnicianSignal_MessageReceived;
            connection.Disconnected += TechnicianSignal_Disconnected;
            _technicianSignals.Add(connection);
            _technicianTargets[connection] = formatted;
            connection.StartReceiving();
            await connection.SendAsync(new { Type = "session.request", Permissions = permissions }, requestToken);
            // Marks the point of no return: from here the progress window and the connection are
            // left to the signal handlers instead of being failed and disposed below.
            requestSent = true;
            RemoteAccessCodeInput.Clear();
            await WriteAuditAsync(_login.User.Name, "Solicitou conexão", formatted, "Aguardando consentimento no computador remoto");
            CloudStatusText.Text = "●  Aguardando o cliente aceitar";
            CloudStatusText.Foreground = (Brush)FindResource("Warning");
            NavigateTo("Sessions");
        }
        catch (ApiRequestException ex)
        {
            CloudStatusText.Text = "●  " + ex.Message;
            CloudStatusText.Foreground = (Brush)FindResource("Danger");
        }
        catch (HttpRequestException)
        {
            CloudStatusText.Text = "●  Servidor seguro de sessões indisponível";
            CloudStatusText.Foreground = (Brush)FindResource("Danger");
        }
        catch (System.Net.WebSockets.WebSocketException)
        {
            CloudStatusText.Text = "●  O canal seguro não pôde ser aberto";
            CloudStatusText.Foreground = (Brush)FindResource("Danger");
        }
        catch (OperationCanceledException)
        {
            // Separates a cancellation through this request's token (Cancel or window closing)
            // from other cancellations, which are reported as slow responses.
            CloudStatusText.Text = requestToken.IsCancellationRequested
                ? "●  Solicitação cancelada"
                : "●  A conexão demorou para responder. Tente novamente.";
            CloudStatusText.Foreground = (Brush)FindResource("Warning");
        }
        finally
        {
            // The device is released for new attempts whatever the outcome.
            _connectingDevices.Remove(digits);
            if (!requestSent)
            {
                // Before the request is sent, any exit counts as failure. The status text minus
                // its bullet goes to the progress window: "●  Solicitação cancelada" becomes
                // "Solicitação cancelada". Returning early because the target is offline also ends
                // up here.
                progress.Update(ConnectionStage.Failed,
                    CloudStatusText.Text.TrimStart('●', ' '));
                if (openedConnection is not null)
                {
                    _connectionPopups.Remove(openedConnection);
                    await openedConnection.DisposeAsync();
                }
            }
            ConnectButton.IsEnabled = true;
            ConnectButton.Content = "Conectar agora  →";
        }
    }
    /// <summary>
    /// Registers this computer as a host under the current one-time code and keeps the resulting
    /// connection in _hostSignal. The semaphore allows only one registration at a time, which
    /// RefreshCode_Click also checks.
    /// </summary>
    private async Task StartHostSignalAsync()
    {
        // The wait is outside the try, so the finally releases only a slot that was actually
        // taken.
        await _hostConnectLock.WaitAsync(_windowLifetime.Token);
        try
        {
            if (_hostSignal != null)
            {
                // The old connection's Disconnected handler is removed before disposal, so closing
                // it on purpose does not run HostSignal_Disconnected for a connection being
                // replaced.
                _hostSignal.Disconnected -= HostSignal_Disconnected;
                await _hostSignal.DisposeAsync();
                _hostSignal = null;
            }

            HostStatusText.Text = "Preparando registro seguro, aguarde...";
            HostStatusText.Foreground = (Brush)FindResource("Warning");
            // The ticket is tied to the machine identity and the one-time code now on screen, so a
            // technician needs that code to connect.
            var ticket = await _signalClient.RequestHostTicketAsync(_identity, OneTimeCodeText.Text, _windowLifetime.Token);
            var signal = await RemoteSignalClient.ConnectAsync(ticket, _windowLifetime.Token);
            signal.MessageReceived += HostSignal_MessageReceived;
            signal.Disconnected += HostSignal_Disconnected;
            _hostSignal = signal;
            // _hostSignal is set before receiving starts, so handlers that use it see the new
            // connection.
            signal.StartReceiving();

            HostStatusText.Text = "Computador pronto para receber suporte";
            HostStatusText.Foreground = (Brush)FindResource("Success");
        }
        catch (ApiRequestException ex)
        {
            HostStatusText.Text = $"Computador não registrado: {ex.Message}";
            HostStatusText.Foreground = (Brush)FindResource("Danger");
        }
        catch (HttpRequestException)
        {
            HostStatusText.Text = "Servidor seguro indisponível";
            HostStatusText.Foreground = (Brush)FindResource("Danger");
        }
        catch (OperationCanceledException)
        {
            HostStatusText.Text = "Tempo esgotado ao registrar";
            HostStatusText.Foreground = (Brush)FindResource("Warning");
        }
        catch (System.Net.WebSockets.WebSocketException)
        {
            HostStatusText.Text = "Conexão segura recusada";
            HostStatusText.Foreground = (Brush)FindResource("Danger");
        }
        finally { _hostConnectLock.Release(); }
    }
    /// <summary>
    /// Routes host messages. Region acknowledgments, remote input and file transfer messages are
    /// handled on the calling thread without waiting for the UI. Every other message type is queued
    /// to the window's dispatcher for HandleHostSignalAsync.
    /// </summary>
    private void HostSignal_MessageReceived(object? sender, RemoteSignalMessage message)
    {
        if (HandleRegionAcknowledgment(message)) return;
        if (message.Type is "input.mouse" or "input.key")
        {
            HandleHostInput(message);
            return;
        }
        // A file chunk is queued whenever it has a payload. A file completion also needs a
        // non-blank session ID; otherwise it falls through to the dispatcher path.
        if (message.Type == "file.chunk" && message.Payload is { } fileChunk)
        {
            QueueFileMessage(message.SessionId, "file.chunk", fileChunk);
            return;
        }
        if (message.Type == "file.complete" && !string.IsNullOrWhiteSpace(message.SessionId) && message.Payload is { } fileComplete)
        {
            QueueFileMessage(message.SessionId, "file.complete", fileComplete);
            return;
        }
        Dispatcher.BeginInvoke(() => HandleHostSignalAsync(message));
    }
}
