/*
 * Builds the entire main window in code instead of markup: the fields create every named control,
 * and InitializeComponent configures them, wires their events and nests them into the title bar,
 * the host support view, the login and registration forms, the technician console pages and three
 * floating cards. The static helpers at the end do the repeated work of creating buttons,
 * captions, stacks, choice lists, list columns and context menus. ShowRows binds five of the lists
 * to collections held on the window and sets filter predicates on their default collection views.
 * Only the quick support view and the title bar are visible after construction. All other views
 * start collapsed.
 */
using System.Collections;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace LanleVex.Desktop;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Row 0 takes the title bar at its natural height and row 1 takes the rest. All seven views
    /// share row 1, so the views are separated only by their Visibility.
    /// </summary>
    internal Grid RootLayout = new();
    internal TextBlock TitleConnectionStatusText = new();
    internal Button MinimizeButton = new();
    internal Button MaximizeButton = new();
    internal Button CloseWindowButton = new();

    internal Grid QuickSupportView = new();
    internal Border SupportIllustration = new();
    internal TextBlock HostOnlineSidebarText = new();
    internal TextBlock HostVersionText = new();
    internal Button HostDisconnectButton = new();
    internal Button HostChatOpenButton = new();
    internal TextBlock HostOnlineTopText = new();
    internal TextBlock HostStatusText = new();
    internal TextBlock DeviceIdText = new();
    internal TextBlock OneTimeCodeText = new();
    internal CheckBox ViewScreenCheck = new();
    internal CheckBox ControlCheck = new();
    internal CheckBox ClipboardCheck = new();
    internal CheckBox FileTransferCheck = new();
    internal TextBlock QuickStatusText = new();
    /// <summary>
    /// Starts collapsed and has no rows of its own. It sits at the end of the quick support stack.
    /// </summary>
    internal Border HostTransferPanel = new();
    internal TextBlock HostTransferPercentText = new();
    internal TextBlock HostTransferStatusText = new();
    internal ProgressBar HostTransferProgress = new();

    internal Grid TechLoginView = new();
    internal StackPanel LoginCredentialStage = new();
    internal TextBox LoginUsernameInput = new();
    internal PasswordBox LoginPasswordInput = new();
    /// <summary>
    /// Shares the login form with LoginCredentialStage and starts collapsed. Both stages feed the
    /// same LoginButton.
    /// </summary>
    internal StackPanel LoginPinStage = new();
    internal TextBlock LoginPinHelpText = new();
    internal PasswordBox LoginPinInput = new();
    internal TextBlock LoginStatusText = new();
    internal Button LoginButton = new();

    internal Grid RegistrationView = new();
    /// <summary>
    /// Each item carries a Tag value, such as "company" or "client", separate from its Portuguese
    /// caption (see Choices).
    /// </summary>
    internal ComboBox RegisterAccountTypeInput = new();
    internal ComboBox RegisterPlanInput = new();
    internal TextBox RegisterInvitationInput = new();
    internal TextBox RegisterNameInput = new();
    internal TextBox RegisterCompanyInput = new();
    internal TextBox RegisterEmailInput = new();
    internal TextBox RegisterPhoneInput = new();
    internal TextBox RegisterUsernameInput = new();
    internal PasswordBox RegisterPinInput = new();
    internal PasswordBox RegisterPasswordInput = new();
    internal PasswordBox RegisterPasswordConfirmationInput = new();
    internal CheckBox RegisterConsentInput = new();
    internal TextBlock RegisterStatusText = new();
    internal Button RegisterButton = new();

    internal Grid TechShell = new();
    internal TextBlock ConsoleRoleLabel = new();
    internal Border RemoteConnectPanel = new();
    internal Expander QuickConnectExpander = new();
    internal TextBox RemoteCodeInput = new();
    internal PasswordBox RemoteAccessCodeInput = new();
    internal Button ConnectButton = new();
    internal Button DashboardNavButton = new();
    internal Button SessionsNavButton = new();
    internal TextBlock AdminSectionLabel = new();
    internal Button AdminCompaniesNavButton = new();
    internal Button TeamNavButton = new();
    internal TextBlock OperationSectionLabel = new();
    internal Button ClientsNavButton = new();
    internal Button TicketsNavButton = new();
    internal Button WorkOrdersNavButton = new();
    internal Button AgendaNavButton = new();
    internal Button AuditNavButton = new();
    internal Button PlansNavButton = new();
    internal Button SettingsNavButton = new();
    internal TextBlock TechPresenceText = new();
    internal TextBlock CurrentUserInitialsText = new();
    internal TextBlock CurrentUserNameText = new();
    internal TextBlock CurrentUserRoleText = new();
    internal TextBlock CloudStatusText = new();
    internal TextBlock LastSyncText = new();
    internal TextBlock PageTitle = new();
    internal TextBlock PageSubtitle = new();

    /// <summary>
    /// Every page is added to the same cell of one Grid that has no rows or columns, so the pages
    /// overlap. None of them is collapsed in InitializeComponent.
    /// </summary>
    internal ScrollViewer DashboardPage = new();
    internal UniformGrid OperationalDashboardCards = new();
    internal TextBlock OpenTicketsCountText = new();
    internal TextBlock ActiveSessionsCountText = new();
    internal TextBlock SlaOnTimeText = new();
    internal TextBlock SlaStatusDetailText = new();
    internal TextBlock TodayRemindersCountText = new();
    internal UniformGrid FinancialDashboardCards = new();
    internal TextBlock DashboardRevenueText = new();
    internal TextBlock DashboardExpenseText = new();
    internal TextBlock DashboardProfitText = new();
    internal TextBlock DashboardReceivableText = new();
    internal Grid DashboardDetailsGrid = new();
    internal StackPanel PriorityTicketRows = new();
    internal StackPanel DashboardSecondaryCards = new();
    internal StackPanel DashboardReminderRows = new();

    internal ScrollViewer SessionsPage = new();
    internal TextBox SessionQuickCodeInput = new();
    internal TextBox SessionQuickKeyInput = new();
    internal TextBox SessionSearchInput = new();
    internal ComboBox SessionStatusFilter = new();
    internal CheckBox FavoriteConnectionsOnly = new();
    internal TextBlock RecentConnectionCountText = new();
    internal WrapPanel RecentConnectionsPanel = new();
    /// <summary>
    /// Its single tab, "Sessões", holds SessionCountText and SessionsList.
    /// </summary>
    internal TabControl ViewerTabs = new();
    internal TextBlock SessionCountText = new();
    internal ListView SessionsList = new();

    internal ScrollViewer AdminCompaniesPage = new();
    internal TextBlock AdminCompanyCountText = new();
    internal ListView AdminCompaniesList = new();

    internal ScrollViewer TeamPage = new();
    internal Button InviteTechnicianButton = new();
    internal TextBox TeamSearchInput = new();
    internal ComboBox TeamStatusFilter = new();
    internal TextBlock OnlineTechnicianCountText = new();
    internal ListView TeamList = new();

    internal ScrollViewer CompaniesPage = new();
    internal Button CreateInvitationButton = new();
    internal Button EditCompanyButton = new();
    internal Button AddCompanyButton = new();
    internal TextBox CompanySearchInput = new();
    internal ComboBox CompanyStatusFilter = new();
    internal ListView CompaniesList = new();

    internal ScrollViewer TicketsPage = new();
    internal Button EditTicketButton = new();
    internal Button StatusTicketButton = new();
    internal Button DeleteTicketButton = new();
    internal TextBox TicketSearchInput = new();
    internal ComboBox TicketStatusFilter = new();
    internal ListView TicketsList = new();

    internal ScrollViewer WorkOrdersPage = new();
    internal TextBox WorkOrderSearchInput = new();
    internal ComboBox WorkOrderStatusFilter = new();
    internal ListView WorkOrdersList = new();

    internal ScrollViewer RemindersPage = new();
    internal TextBox AgendaSearchInput = new();
    internal ComboBox AgendaStatusFilter = new();
    internal ListView AppointmentsList = new();
    /// <summary>
    /// Besides its text columns, it gets an extra "Concluído" column: a disabled checkbox bound
    /// one-way to each row's Done, so it can show the value but not change it.
    /// </summary>
    internal ListView RemindersList = new();

    internal ScrollViewer AuditPage = new();
    internal Border AuditIntegrityBanner = new();
    internal TextBlock AuditIntegrityText = new();
    /// <summary>
    /// Gets its columns from ShowRows, but no ItemsSource or filter, because null is passed for
    /// both.
    /// </summary>
    internal ListView AuditList = new();

    internal ScrollViewer PlansPage = new();
    internal TextBlock InitialPlanPriceText = new();
    internal TextBlock InitialPlanLimitsText = new();
    internal TextBlock TeamPlanPriceText = new();
    internal TextBlock TeamPlanLimitsText = new();
    internal TextBlock ProfessionalPlanPriceText = new();
    internal TextBlock ProfessionalPlanLimitsText = new();
    internal TextBlock InvoiceCountText = new();
    internal ListView InvoicesList = new();
    internal Border FinancialEntriesCard = new();
    internal TextBlock FinancialEntryCountText = new();
    internal ListView FinancialEntriesList = new();
    internal Border PlanEditorCard = new();
    internal TextBox InitialTechniciansInput = new();
    internal TextBox InitialSessionsInput = new();
    internal TextBox InitialPriceInput = new();
    internal TextBox TeamTechniciansInput = new();
    internal TextBox TeamSessionsInput = new();
    internal TextBox TeamPriceInput = new();
    internal TextBox ProfessionalTechniciansInput = new();
    internal TextBox ProfessionalSessionsInput = new();
    internal TextBox ProfessionalPriceInput = new();
    internal TextBlock PlanSaveStatusText = new();

    internal ScrollViewer SettingsPage = new();
    internal TextBox ProfileNameInput = new();
    internal TextBox ProfileEmailInput = new();
    internal TextBox ProfilePhoneInput = new();
    internal TextBox ProfileJobTitleInput = new();
    internal Button SaveProfileButton = new();
    internal TextBlock ProfileStatusText = new();
    internal PasswordBox CurrentPasswordInput = new();
    internal PasswordBox NewPasswordInput = new();
    internal PasswordBox ConfirmPasswordInput = new();
    internal PasswordBox CurrentPinInput = new();
    internal PasswordBox NewPinInput = new();
    internal PasswordBox ConfirmPinInput = new();
    internal Button ChangeCredentialsButton = new();
    internal TextBlock CredentialsStatusText = new();
    /// <summary>
    /// This is an editable TextBox, unlike the other "Text" fields, which are TextBlocks.
    /// </summary>
    internal TextBox ApiBaseUrlText = new();
    internal TextBlock ApiStatusText = new();
    internal TextBlock CurrentVersionText = new();
    internal Button DownloadUpdateButton = new();
    internal TextBlock UpdateStatusText = new();

    internal Border HostChatPanel = new();
    internal Button HostChatSoundButton = new();
    internal ScrollViewer HostChatScroll = new();
    internal StackPanel HostChatMessages = new();
    internal TextBox HostChatInput = new();

    /// <summary>
    /// A full-cell grid with a translucent dark background behind the centred consent card. The
    /// background covers the views under it.
    /// </summary>
    internal Grid PermissionOverlay = new();
    internal Border ConsentCard = new();
    internal Button ConsentDenyButton = new();
    internal Button ConsentAllowButton = new();
    internal TextBlock TechnicianRequestTitleText = new();
    internal TextBlock RequestedPermissionsText = new();

    /// <summary>
    /// A left-button release anywhere on this card raises OpenChatNotification_Click. Its own
    /// "Fechar" button has a separate handler.
    /// </summary>
    internal Border ChatNotification = new();
    internal TextBlock ChatNotificationTitle = new();
    internal TextBlock ChatNotificationText = new();

    /// <summary>
    /// Order matters here. Views added later to the same cell draw on top, so ChatNotification sits
    /// above PermissionOverlay, which sits above the host chat and the views. The filter handlers
    /// are attached before Choices selects index 0, so FilterChanged can run during construction,
    /// before ShowRows has set that list's ItemsSource. With WindowStyle.None the window has no
    /// system frame; the title bar calls DragMove only while the left button is pressed. Navigation
    /// buttons and some page buttons share Nav_Click and carry the target page name in Tag, for
    /// example "Reminders" or "Tickets".
    /// </summary>
    private void InitializeComponent()
    {
        Title = "LanleVex";
        Width = 1280;
        Height = 800;
        MinWidth = 960;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowStyle = WindowStyle.None;
        FontFamily = new FontFamily("Segoe UI Variable, Segoe UI");
        StateChanged += MainWindow_StateChanged;

        RootLayout.SizeChanged += RootLayout_SizeChanged;
        RootLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootLayout.RowDefinitions.Add(new RowDefinition());

        MinimizeButton.Click += Minimize_Click;
        MaximizeButton.Click += MaximizeRestore_Click;
        CloseWindowButton.Click += Close_Click;
        TitleButton(MinimizeButton, "\uE921", "Minimizar");
        TitleButton(MaximizeButton, "\uE922", "Maximizar");
        TitleButton(CloseWindowButton, "\uE8BB", "Fechar");
        var titleButtons = Stack(MinimizeButton, MaximizeButton, CloseWindowButton);
        titleButtons.Orientation = Orientation.Horizontal;
        DockPanel.SetDock(titleButtons, Dock.Right);
        TitleConnectionStatusText.VerticalAlignment = VerticalAlignment.Center;
        TitleConnectionStatusText.Margin = new Thickness(14, 0, 0, 0);
        var titleBar = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(10, 16, 32)) };
        Fill(titleBar, titleButtons, TitleConnectionStatusText);
        titleBar.MouseLeftButtonDown += (_, args) => { if (args.LeftButton == MouseButtonState.Pressed) DragMove(); };

        // Quick support (host side)
        HostDisconnectButton.Click += HostDisconnect_Click;
        HostChatOpenButton.Click += OpenHostChat_Click;
        HostDisconnectButton.Content = "Encerrar acesso";
        HostChatOpenButton.Content = "Abrir chat";
        HostDisconnectButton.Visibility = HostChatOpenButton.Visibility = Visibility.Collapsed;
        SupportIllustration.Child = Stack(
            HostOnlineSidebarText,
            HostVersionText,
            NewButton("Entrar como técnico", OpenTechConsole_Click),
            HostDisconnectButton,
            HostChatOpenButton);
        HostTransferPanel.Child = Stack(HostTransferPercentText, HostTransferStatusText, HostTransferProgress, NewButton("Ver transferências", OpenTransferCenter_Click));
        HostTransferPanel.Visibility = Visibility.Collapsed;
        foreach (var (check, caption) in new[]
                 {
                     (ViewScreenCheck, "Visualizar tela"), (ControlCheck, "Controlar mouse e teclado"),
                     (ClipboardCheck, "Compartilhar área de transferência"), (FileTransferCheck, "Transferir arquivos")
                 })
        {
            check.Content = caption;
            check.IsChecked = true;
        }
        ViewScreenCheck.IsEnabled = false;
        Fill(QuickSupportView, Stack(
            SupportIllustration,
            HostOnlineTopText,
            HostStatusText,
            Labeled("Código deste computador", DeviceIdText),
            NewButton("Copiar código", CopyDeviceId_Click),
            Labeled("Chave de uso único", OneTimeCodeText),
            NewButton("Copiar chave", CopyCode_Click),
            NewButton("Gerar nova chave", RefreshCode_Click),
            NewButton("Copiar código e chave", CopyAllConnectionData_Click),
            ViewScreenCheck,
            ControlCheck,
            ClipboardCheck,
            FileTransferCheck,
            NewButton("Revisar permissões", ShowPermissionRequest_Click),
            QuickStatusText,
            HostTransferPanel));

        // Technician login
        TechLoginView.PreviewKeyDown += Authentication_PreviewKeyDown;
        Fill(LoginCredentialStage, Labeled("Usuário ou e-mail", LoginUsernameInput), Labeled("Senha", LoginPasswordInput), NewButton("Esqueci minha senha", ForgotPassword_Click));
        Fill(LoginPinStage, LoginPinHelpText, Labeled("PIN", LoginPinInput), NewButton("Cancelar", CancelPin_Click));
        LoginPinStage.Visibility = Visibility.Collapsed;
        LoginButton.Click += Login_Click;
        LoginButton.Content = "Entrar";
        Fill(TechLoginView, Stack(
            LoginCredentialStage,
            LoginPinStage,
            LoginStatusText,
            LoginButton,
            NewButton("Entrar com Google", GoogleLogin_Click),
            NewButton("Criar conta", ShowRegistration_Click),
            NewButton("Voltar para receber suporte", BackToQuick_Click)));

        // Registration
        RegistrationView.PreviewKeyDown += Authentication_PreviewKeyDown;
        RegisterButton.Click += Register_Click;
        RegisterButton.Content = "Criar conta";
        Choices(RegisterAccountTypeInput, ("Empresa de suporte", "company"), ("Cliente convidado", "client"));
        Choices(RegisterPlanInput, ("Inicial", "initial"), ("Equipe", "team"), ("Profissional", "professional"));
        RegisterConsentInput.Content = "Aceito os termos de uso e a política de privacidade";
        Fill(RegistrationView, Stack(
            NewButton("Voltar para o login", BackToLogin_Click),
            Labeled("Tipo de conta", RegisterAccountTypeInput),
            Labeled("Plano (empresa de suporte)", RegisterPlanInput),
            Labeled("Código do convite (cliente convidado)", RegisterInvitationInput),
            Labeled("Nome", RegisterNameInput),
            Labeled("Empresa (empresa de suporte)", RegisterCompanyInput),
            Labeled("E-mail", RegisterEmailInput),
            Labeled("Telefone / WhatsApp", RegisterPhoneInput),
            Labeled("Usuário", RegisterUsernameInput),
            Labeled("PIN (6 números)", RegisterPinInput),
            Labeled("Senha", RegisterPasswordInput),
            Labeled("Confirmar senha", RegisterPasswordConfirmationInput),
            RegisterConsentInput,
            RegisterStatusText,
            RegisterButton));

        // Technician console: sidebar
        ConnectButton.Click += Connect_Click;
        ConnectButton.Content = "Conectar agora  →";
        QuickConnectExpander.Header = "Conexão rápida";
        QuickConnectExpander.Content = Stack(Labeled("Código do computador", RemoteCodeInput), Labeled("Chave temporária", RemoteAccessCodeInput), ConnectButton);
        RemoteConnectPanel.Child = QuickConnectExpander;
        RemoteConnectPanel.Background = Brushes.White;
        TextElement.SetForeground(RemoteConnectPanel, Brushes.Black);
        AdminSectionLabel.Text = "ADMINISTRAÇÃO";
        OperationSectionLabel.Text = "OPERAÇÃO";
        foreach (var (navButton, page, caption) in new[]
                 {
                     (DashboardNavButton, "Dashboard", "Visão geral"), (SessionsNavButton, "Sessions", "Conexões"),
                     (AdminCompaniesNavButton, "AdminCompanies", "Empresas assinantes"), (TeamNavButton, "Team", "Equipe"),
                     (ClientsNavButton, "Companies", "Clientes"), (TicketsNavButton, "Tickets", "Chamados"),
                     (WorkOrdersNavButton, "WorkOrders", "Ordens de serviço"), (AgendaNavButton, "Reminders", "Agenda"),
                     (AuditNavButton, "Audit", "Auditoria"), (PlansNavButton, "Plans", "Financeiro e planos"),
                     (SettingsNavButton, "Settings", "Configurações")
                 })
        {
            navButton.Tag = page;
            navButton.Content = caption;
            navButton.Click += Nav_Click;
        }
        var sidebar = Stack(
            ConsoleRoleLabel,
            RemoteConnectPanel,
            DashboardNavButton,
            SessionsNavButton,
            AdminSectionLabel,
            AdminCompaniesNavButton,
            TeamNavButton,
            OperationSectionLabel,
            ClientsNavButton,
            TicketsNavButton,
            WorkOrdersNavButton,
            AgendaNavButton,
            AuditNavButton,
            PlansNavButton,
            SettingsNavButton,
            NewButton("Receber suporte", BackToQuick_Click),
            NewButton("Sair da conta", Logout_Click));
        // NavigateTo colours the navigation for a dark sidebar.
        sidebar.Background = new SolidColorBrush(Color.FromRgb(10, 16, 32));
        TextElement.SetForeground(sidebar, new SolidColorBrush(Color.FromRgb(184, 196, 216)));

        var header = Stack(
            TechPresenceText,
            CurrentUserInitialsText,
            CurrentUserNameText,
            CurrentUserRoleText,
            CloudStatusText,
            LastSyncText,
            NewButton("Sincronizar agora", SyncNow_Click),
            NewButton("Transferências", OpenTransferCenter_Click),
            NewButton("Ajuda", Help_Click),
            PageTitle,
            PageSubtitle);

        // Dashboard
        Fill(OperationalDashboardCards,
            Labeled("Chamados abertos", OpenTicketsCountText),
            Labeled("Sessões ativas", ActiveSessionsCountText),
            Stack(Labeled("SLA no prazo", SlaOnTimeText), SlaStatusDetailText),
            Labeled("Lembretes até hoje", TodayRemindersCountText));
        Fill(FinancialDashboardCards,
            Labeled("Receita do mês", DashboardRevenueText),
            Labeled("Despesas do mês", DashboardExpenseText),
            Labeled("Resultado do mês", DashboardProfitText),
            Labeled("A receber no mês", DashboardReceivableText));
        Fill(DashboardSecondaryCards, DashboardReminderRows, NewButton("Ver agenda", Nav_Click, "Reminders"));
        Fill(DashboardDetailsGrid, Stack(NewButton("Ver chamados", Nav_Click, "Tickets"), PriorityTicketRows, DashboardSecondaryCards));
        Page(DashboardPage, OperationalDashboardCards, FinancialDashboardCards, DashboardDetailsGrid);

        // Sessions
        SessionSearchInput.TextChanged += FilterChanged;
        SessionStatusFilter.SelectionChanged += FilterChanged;
        Choices(SessionStatusFilter, Statuses(["Aguardando", "Ativa"]));
        FavoriteConnectionsOnly.Content = "Somente favoritos";
        FavoriteConnectionsOnly.Checked += RecentFilterChanged;
        FavoriteConnectionsOnly.Unchecked += RecentFilterChanged;
        ViewerTabs.SelectionChanged += ViewerTabs_SelectionChanged;
        SessionsList.MouseDoubleClick += SessionsList_MouseDoubleClick;
        SessionsList.ContextMenu = NewContextMenu(
            ("Abrir sessão", OpenSelectedSession_Click),
            ("Copiar código", CopySelectedSessionCode_Click),
            ("Compartilhar no WhatsApp", ShareSelectedSessionWhatsApp_Click),
            ("Compartilhar por e-mail", ShareSelectedSessionEmail_Click));
        ShowRows(SessionsList, _sessions, FilterSession, ("Status", "Status"), ("Cliente", "Client"), ("Computador", "Device"),
            ("Técnico", "Technician"), ("Início", "Started"), ("Permissões", "Permission"));
        ViewerTabs.Items.Add(new TabItem { Header = "Sessões", Content = Stack(SessionCountText, SessionsList) });
        Page(SessionsPage,
            NewButton("Nova conexão", FocusRemoteCode_Click),
            Labeled("Código do computador", SessionQuickCodeInput),
            Labeled("Chave temporária", SessionQuickKeyInput),
            NewButton("Conectar", SessionQuickConnect_Click),
            Labeled("Buscar", SessionSearchInput),
            Labeled("Status", SessionStatusFilter),
            NewButton("Atualizar recentes", RefreshRecentConnections_Click),
            FavoriteConnectionsOnly,
            RecentConnectionCountText,
            RecentConnectionsPanel,
            ViewerTabs);

        // Platform companies
        AdminCompaniesList.MouseDoubleClick += AdminCompaniesList_MouseDoubleClick;
        AdminCompaniesList.ContextMenu = NewContextMenu(("Ver detalhes", ViewPlatformCompanyDetails_Click), ("Editar", EditPlatformCompany_Click));
        ShowRows(AdminCompaniesList, _platformCompanies, null, ("Empresa", "Name"), ("Plano", "Plan"), ("Cobrança", "Billing"),
            ("Vencimento", "Due"), ("E-mail", "Email"), ("Ativa", "Active"));
        Page(AdminCompaniesPage,
            NewButton("Editar empresa", EditPlatformCompany_Click),
            NewButton("Nova empresa", AddPlatformCompany_Click),
            AdminCompanyCountText,
            AdminCompaniesList);

        // Team
        InviteTechnicianButton.Click += InviteTechnician_Click;
        InviteTechnicianButton.Content = "Convidar técnico";
        TeamSearchInput.TextChanged += FilterChanged;
        TeamStatusFilter.SelectionChanged += FilterChanged;
        Choices(TeamStatusFilter, Statuses(["Online", "Em atendimento", "Offline"]));
        TeamList.MouseDoubleClick += TeamList_MouseDoubleClick;
        TeamList.ContextMenu = NewContextMenu(("Ver detalhes", ViewTechnicianDetails_Click), ("Ver sessões", ViewTechnicianSessions_Click));
        ShowRows(TeamList, _team, FilterTeam, ("Nome", "Name"), ("Empresa", "Company"), ("E-mail", "Email"),
            ("Cargo", "JobTitle"), ("Status", "Status"), ("Atividade", "Activity"));
        Page(TeamPage,
            NewButton("Atualizar", RefreshTeam_Click),
            InviteTechnicianButton,
            Labeled("Buscar", TeamSearchInput),
            Labeled("Status", TeamStatusFilter),
            OnlineTechnicianCountText,
            TeamList);

        // Clients
        CreateInvitationButton.Click += CreateInvitation_Click;
        EditCompanyButton.Click += EditCompany_Click;
        AddCompanyButton.Click += AddCompany_Click;
        CreateInvitationButton.Content = "Gerar convite";
        EditCompanyButton.Content = "Editar cliente";
        AddCompanyButton.Content = "Novo cliente";
        CompanySearchInput.TextChanged += FilterChanged;
        CompanyStatusFilter.SelectionChanged += FilterChanged;
        Choices(CompanyStatusFilter, Statuses(new[] { "active", "prospect", "paused", "ended" }.Select(ClientStatusLabel)));
        CompaniesList.MouseDoubleClick += CompaniesList_MouseDoubleClick;
        CompaniesList.ContextMenu = NewContextMenu(("Ver detalhes", ViewClientDetails_Click), ("Editar", EditCompany_Click));
        ShowRows(CompaniesList, _companies, FilterCompany, ("Cliente", "Name"), ("E-mail", "Branches"), ("Telefone", "Devices"),
            ("Contrato", "Contract"), ("SLA", "Sla"), ("Vínculo", "Status"));
        Page(CompaniesPage,
            CreateInvitationButton,
            EditCompanyButton,
            AddCompanyButton,
            Labeled("Buscar", CompanySearchInput),
            Labeled("Vínculo", CompanyStatusFilter),
            CompaniesList);

        // Tickets
        EditTicketButton.Click += EditTicket_Click;
        StatusTicketButton.Click += StatusTicket_Click;
        DeleteTicketButton.Click += DeleteTicket_Click;
        EditTicketButton.Content = "Editar";
        StatusTicketButton.Content = "Alterar status";
        DeleteTicketButton.Content = "Excluir";
        TicketSearchInput.TextChanged += FilterChanged;
        TicketStatusFilter.SelectionChanged += FilterChanged;
        Choices(TicketStatusFilter, Statuses(TicketStatuses.Keys.Select(StatusLabel)));
        TicketsList.MouseDoubleClick += TicketsList_MouseDoubleClick;
        TicketsList.ContextMenu = NewContextMenu(("Ver detalhes", ViewTicketDetails_Click), ("Editar", EditTicket_Click), ("Alterar status", StatusTicket_Click));
        ShowRows(TicketsList, _tickets, FilterTicket, ("Número", "Number"), ("Cliente · assunto", "Subject"), ("Prioridade", "Priority"),
            ("Responsável", "Technician"), ("Status", "Status"), ("Prazo do SLA", "Sla"));
        Page(TicketsPage,
            EditTicketButton,
            StatusTicketButton,
            DeleteTicketButton,
            NewButton("Novo chamado", AddTicket_Click),
            Labeled("Buscar", TicketSearchInput),
            Labeled("Status", TicketStatusFilter),
            TicketsList);

        // Work orders
        WorkOrderSearchInput.TextChanged += FilterChanged;
        WorkOrderStatusFilter.SelectionChanged += FilterChanged;
        Choices(WorkOrderStatusFilter, Statuses(WorkOrderStatuses.Keys.Select(StatusLabel)));
        WorkOrdersList.MouseDoubleClick += WorkOrdersList_MouseDoubleClick;
        WorkOrdersList.ContextMenu = NewContextMenu(("Ver detalhes", ViewWorkOrderDetails_Click), ("Editar", EditWorkOrder_Click), ("Alterar status", StatusWorkOrder_Click));
        ShowRows(WorkOrdersList, _workOrders, FilterWorkOrder, ("Número", "Number"), ("Cliente · serviço", "Service"), ("Agendamento", "Schedule"),
            ("Responsável", "Technician"), ("Tipo", "Type"), ("Status", "Status"));
        Page(WorkOrdersPage,
            NewButton("Editar", EditWorkOrder_Click),
            NewButton("Alterar status", StatusWorkOrder_Click),
            NewButton("Excluir", DeleteWorkOrder_Click),
            NewButton("Nova ordem", CreateWorkOrder_Click),
            Labeled("Buscar", WorkOrderSearchInput),
            Labeled("Status", WorkOrderStatusFilter),
            WorkOrdersList);

        // Agenda and reminders
        AgendaSearchInput.TextChanged += FilterChanged;
        AgendaStatusFilter.SelectionChanged += FilterChanged;
        Choices(AgendaStatusFilter, Statuses(AppointmentStatuses.Keys.Select(StatusLabel)));
        AppointmentsList.MouseDoubleClick += AppointmentsList_MouseDoubleClick;
        AppointmentsList.ContextMenu = NewContextMenu(("Ver detalhes", ViewAppointmentDetails_Click), ("Editar", EditAppointment_Click));
        ShowRows(AppointmentsList, _appointments, FilterAppointment, ("Quando", "When"), ("Cliente", "Client"), ("Compromisso", "Title"),
            ("Tipo", "Type"), ("Status", "Status"));
        RemindersList.MouseDoubleClick += RemindersList_MouseDoubleClick;
        RemindersList.ContextMenu = NewContextMenu(("Ver detalhes", ViewReminderDetails_Click), ("Editar", EditReminder_Click));
        ShowRows(RemindersList, _reminders, FilterReminder, ("Quando", "When"), ("Lembrete", "Title"), ("Cliente", "Related"), ("Prioridade", "Priority"));
        var done = new FrameworkElementFactory(typeof(CheckBox));
        done.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Done") { Mode = BindingMode.OneWay });
        done.SetValue(IsEnabledProperty, false);
        ((GridView)RemindersList.View).Columns.Add(new GridViewColumn { Header = "Concluído", CellTemplate = new DataTemplate { VisualTree = done } });
        Page(RemindersPage,
            NewButton("Ver compromisso", ViewAppointmentDetails_Click),
            NewButton("Editar compromisso", EditAppointment_Click),
            NewButton("Status do compromisso", StatusAppointment_Click),
            NewButton("Excluir compromisso", DeleteAppointment_Click),
            NewButton("Novo compromisso", CreateAppointment_Click),
            Labeled("Buscar", AgendaSearchInput),
            Labeled("Status", AgendaStatusFilter),
            AppointmentsList,
            NewButton("Ver lembrete", ViewReminderDetails_Click),
            NewButton("Editar lembrete", EditReminder_Click),
            NewButton("Concluir ou reabrir lembrete", StatusReminder_Click),
            NewButton("Excluir lembrete", DeleteReminder_Click),
            NewButton("Novo lembrete", CreateReminder_Click),
            RemindersList);

        // Audit
        AuditIntegrityBanner.Child = AuditIntegrityText;
        ShowRows(AuditList, null, null, ("Quando", "When"), ("Autor", "Actor"), ("Ação", "Action"), ("Alvo", "Target"),
            ("Resultado", "Result"), ("Hash", "ShortHash"));
        Page(AuditPage, NewButton("Verificar integridade", VerifyAudit_Click), AuditIntegrityBanner, AuditList);

        // Plans and billing
        InvoicesList.MouseDoubleClick += InvoicesList_MouseDoubleClick;
        InvoicesList.ContextMenu = NewContextMenu(("Ver detalhes", ViewInvoiceDetails_Click));
        ShowRows(InvoicesList, _invoices, null, ("Número", "Number"), ("Referência", "Reference"), ("Valor", "Amount"),
            ("Vencimento", "Due"), ("Status", "Status"));
        FinancialEntriesList.MouseDoubleClick += FinancialEntriesList_MouseDoubleClick;
        ShowRows(FinancialEntriesList, _financialEntries, null, ("Tipo", "Type"), ("Descrição", "Description"), ("Empresa", "Company"),
            ("Competência", "Competence"), ("Vencimento", "Due"), ("Valor", "Amount"), ("Status", "Status"));
        FinancialEntriesCard.Child = Stack(FinancialEntryCountText, FinancialEntriesList);
        PlanEditorCard.Child = Stack(
            Labeled("Inicial · técnicos", InitialTechniciansInput),
            Labeled("Inicial · sessões simultâneas", InitialSessionsInput),
            Labeled("Inicial · preço mensal (R$)", InitialPriceInput),
            Labeled("Equipe · técnicos", TeamTechniciansInput),
            Labeled("Equipe · sessões simultâneas", TeamSessionsInput),
            Labeled("Equipe · preço mensal (R$)", TeamPriceInput),
            Labeled("Profissional · técnicos", ProfessionalTechniciansInput),
            Labeled("Profissional · sessões simultâneas", ProfessionalSessionsInput),
            Labeled("Profissional · preço mensal (R$)", ProfessionalPriceInput),
            NewButton("Salvar planos", SavePlans_Click),
            PlanSaveStatusText);
        Page(PlansPage,
            Labeled("Plano Inicial", InitialPlanPriceText),
            InitialPlanLimitsText,
            Labeled("Plano Equipe", TeamPlanPriceText),
            TeamPlanLimitsText,
            Labeled("Plano Profissional", ProfessionalPlanPriceText),
            ProfessionalPlanLimitsText,
            InvoiceCountText,
            InvoicesList,
            FinancialEntriesCard,
            PlanEditorCard);

        // Settings
        SaveProfileButton.Click += SaveProfile_Click;
        ChangeCredentialsButton.Click += ChangeCredentials_Click;
        DownloadUpdateButton.Click += DownloadUpdate_Click;
        SaveProfileButton.Content = "Salvar perfil";
        ChangeCredentialsButton.Content = "Alterar senha e PIN";
        DownloadUpdateButton.Content = "Baixar e instalar atualização";
        DownloadUpdateButton.Visibility = Visibility.Collapsed;
        Page(SettingsPage,
            NewButton("Abrir perfil na web", OpenWebProfile_Click),
            Labeled("Nome", ProfileNameInput),
            Labeled("E-mail", ProfileEmailInput),
            Labeled("Telefone / WhatsApp", ProfilePhoneInput),
            Labeled("Cargo", ProfileJobTitleInput),
            SaveProfileButton,
            ProfileStatusText,
            Labeled("Senha atual", CurrentPasswordInput),
            Labeled("Nova senha", NewPasswordInput),
            Labeled("Confirmar nova senha", ConfirmPasswordInput),
            Labeled("PIN atual", CurrentPinInput),
            Labeled("Novo PIN", NewPinInput),
            Labeled("Confirmar novo PIN", ConfirmPinInput),
            ChangeCredentialsButton,
            CredentialsStatusText,
            Labeled("Endereço do servidor", ApiBaseUrlText),
            NewButton("Testar servidor", TestApi_Click),
            ApiStatusText,
            CurrentVersionText,
            NewButton("Verificar atualização", CheckUpdate_Click),
            DownloadUpdateButton,
            UpdateStatusText);

        var pages = new Grid();
        Fill(pages, DashboardPage, SessionsPage, AdminCompaniesPage, TeamPage, CompaniesPage,
            TicketsPage, WorkOrdersPage, RemindersPage, AuditPage, PlansPage, SettingsPage);
        var consoleContent = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        Fill(consoleContent, header, pages);
        TechShell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TechShell.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(consoleContent, 1);
        Fill(TechShell, sidebar, consoleContent);

        // Host chat
        HostChatSoundButton.Click += ToggleChatSound_Click;
        HostChatSoundButton.Content = ChatSoundCaption;
        HostChatScroll.Content = HostChatMessages;
        HostChatScroll.Height = 260;
        HostChatInput.KeyDown += HostChatInput_KeyDown;
        HostChatPanel.Child = Stack(
            NewButton("Minimizar chat", MinimizeHostChat_Click),
            HostChatSoundButton,
            HostChatScroll,
            Labeled("Mensagem", HostChatInput),
            NewButton("Enviar", SendHostChat_Click));
        Overlay(HostChatPanel, 360);

        // Permission request
        ConsentDenyButton.Click += DenyRequest_Click;
        ConsentAllowButton.Click += AllowNormal_Click;
        ConsentDenyButton.Content = "Negar";
        ConsentAllowButton.Content = "Permitir";
        ConsentCard.Child = Stack(
            TechnicianRequestTitleText,
            RequestedPermissionsText,
            ConsentAllowButton,
            NewButton("Permitir com direitos de administrador", AllowAdmin_Click),
            ConsentDenyButton);
        Overlay(ConsentCard, 480);
        ConsentCard.HorizontalAlignment = HorizontalAlignment.Center;
        ConsentCard.VerticalAlignment = VerticalAlignment.Center;
        Fill(PermissionOverlay, ConsentCard);
        PermissionOverlay.Background = new SolidColorBrush(Color.FromArgb(160, 10, 16, 32));

        // Chat notification
        ChatNotification.MouseLeftButtonUp += OpenChatNotification_Click;
        ChatNotification.Child = Stack(ChatNotificationTitle, ChatNotificationText, NewButton("Fechar", CloseChatNotification_Click));
        Overlay(ChatNotification, 320);

        TechLoginView.Visibility = RegistrationView.Visibility = TechShell.Visibility = Visibility.Collapsed;
        HostChatPanel.Visibility = PermissionOverlay.Visibility = ChatNotification.Visibility = Visibility.Collapsed;
        Fill(RootLayout, titleBar);
        foreach (var view in new FrameworkElement[]
                 {
                     QuickSupportView, TechLoginView, RegistrationView, TechShell,
                     HostChatPanel, PermissionOverlay, ChatNotification
                 })
        {
            Grid.SetRow(view, 1);
            view.Margin = new Thickness(16);
            RootLayout.Children.Add(view);
        }

        Content = RootLayout;
    }

    /// <summary>
    /// The optional tag becomes Button.Tag, which is how page buttons pass a page name to the
    /// shared Nav_Click. It defaults to null.
    /// </summary>
    private static Button NewButton(string caption, RoutedEventHandler click, string? tag = null)
    {
        var button = new Button { Content = caption, Tag = tag };
        button.Click += click;
        return button;
    }

    private static void TitleButton(Button button, string glyph, string caption)
    {
        button.Content = glyph;
        button.ToolTip = caption;
        // The content is a single glyph character, so the caption is set as both tooltip and
        // automation name to give the button readable text.
        AutomationProperties.SetName(button, caption);
        button.Width = 46;
        button.Height = 36;
        // A dynamic resource reference, so the style is looked up by key in the resource tree and
        // follows later changes to it. All three title buttons use the same key.
        button.SetResourceReference(StyleProperty, "TitleBarCloseButton");
    }

    /// <summary>A short caption above a control; it hides with the control.</summary>
    private static StackPanel Labeled(string label, FrameworkElement control)
    {
        var text = new TextBlock { Text = label, FontSize = 12, Margin = new Thickness(0, 8, 0, 2) };
        // Binds the caption's Visibility to the control's own Visibility. Collapsing the control
        // also collapses its label, with no extra code.
        text.SetBinding(VisibilityProperty, new Binding(nameof(Visibility)) { Source = control });
        return Stack(text, control);
    }

    /// <summary>Fills a choice box; the item's Tag is the value the code reads, and the first item is selected.</summary>
    private static void Choices(ComboBox box, params (string Label, string? Tag)[] items)
    {
        foreach (var (label, tag) in items)
            box.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
        box.SelectedIndex = 0;
    }

    /// <summary>Status filter choices: "Todos" (no Tag), then each status as the rows show it.</summary>
    private static (string, string?)[] Statuses(IEnumerable<string> statuses) =>
        [("Todos", null), .. statuses.Distinct().Select(status => (status, status))];

    /// <summary>Shows a list's rows as columns of (header, property) and filters them with the list's filter.</summary>
    private static void ShowRows(ListView list, IEnumerable? rows, Predicate<object>? filter, params (string Header, string Path)[] columns)
    {
        var view = new GridView();
        foreach (var (header, path) in columns)
            view.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new Binding(path) });
        list.View = view;
        // With null rows, the list keeps its columns but gets neither items nor a filter.
        // AuditList is the only call that passes null rows.
        if (rows is null) return;
        list.ItemsSource = rows;
        // The filter goes on the collection's default view, which is shared by every control bound
        // directly to that same collection. A null filter leaves the rows unfiltered;
        // InvoicesList, FinancialEntriesList and AdminCompaniesList are set up this way.
        if (filter is not null) CollectionViewSource.GetDefaultView(rows).Filter = filter;
    }

    /// <summary>A white card over the current view, at the bottom right unless placed otherwise.</summary>
    private static void Overlay(Border card, double width)
    {
        card.Width = width;
        // Bottom-right is only the default. ConsentCard is re-aligned to the centre after this
        // call.
        card.HorizontalAlignment = HorizontalAlignment.Right;
        card.VerticalAlignment = VerticalAlignment.Bottom;
        card.Background = Brushes.White;
        card.BorderBrush = Brushes.LightGray;
        card.BorderThickness = new Thickness(1);
        // Only the border, background, padding and width are set here. The card's content comes
        // from the caller before or after.
        card.Padding = new Thickness(16);
    }

    private static StackPanel Stack(params UIElement[] children)
    {
        // Vertical by default. The title buttons switch their stack to horizontal afterwards.
        var panel = new StackPanel();
        Fill(panel, children);
        return panel;
    }

    private static void Fill(Panel panel, params UIElement[] children)
    {
        // Appends in argument order. In a DockPanel the last child fills the remaining space,
        // which is why the status text follows the title buttons and the pages follow the header.
        // In a Grid, later children draw over earlier ones.
        foreach (var child in children)
            panel.Children.Add(child);
    }

    private static void Page(ScrollViewer page, params UIElement[] children)
    {
        // Wraps all children in one StackPanel, because a ScrollViewer holds a single content
        // element that it scrolls.
        page.Content = Stack(children);
    }

    private static ContextMenu NewContextMenu(params (string Header, RoutedEventHandler Click)[] items)
    {
        var menu = new ContextMenu();
        foreach (var (header, click) in items)
        {
            var item = new MenuItem { Header = header };
            // Menu items reuse the same handlers as the page buttons. For example, "Editar" in the
            // tickets menu and EditTicketButton both raise EditTicket_Click.
            item.Click += click;
            menu.Items.Add(item);
        }
        return menu;
    }
}
