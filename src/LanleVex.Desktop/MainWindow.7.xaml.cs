using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LanleVex.Desktop;

public partial class MainWindow : System.Windows.Window
{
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
    internal TextBlock DeviceIdText = new();
    internal TextBlock OneTimeCodeText = new();
    internal CheckBox ViewScreenCheck = new();
    internal CheckBox ControlCheck = new();
    internal CheckBox ClipboardCheck = new();
    internal CheckBox FileTransferCheck = new();
    internal TextBlock QuickStatusText = new();
    internal Border HostTransferPanel = new();
    internal TextBlock HostTransferPercentText = new();
    internal TextBlock HostTransferStatusText = new();
    internal ProgressBar HostTransferProgress = new();

    internal Grid TechLoginView = new();
    internal StackPanel LoginCredentialStage = new();
    internal TextBox LoginUsernameInput = new();
    internal PasswordBox LoginPasswordInput = new();
    internal StackPanel LoginPinStage = new();
    internal TextBlock LoginPinHelpText = new();
    internal PasswordBox LoginPinInput = new();
    internal TextBlock LoginStatusText = new();
    internal Button LoginButton = new();

    internal Grid RegistrationView = new();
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
    internal ListView RemindersList = new();

    internal ScrollViewer AuditPage = new();
    internal Border AuditIntegrityBanner = new();
    internal TextBlock AuditIntegrityText = new();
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

    internal Grid PermissionOverlay = new();
    internal Border ConsentCard = new();
    internal Button ConsentDenyButton = new();
    internal Button ConsentAllowButton = new();
    internal TextBlock TechnicianRequestTitleText = new();
    internal TextBlock RequestedPermissionsText = new();

    internal Border ChatNotification = new();
    internal TextBlock ChatNotificationTitle = new();
    internal TextBlock ChatNotificationText = new();

    private void InitializeComponent()
    {
        StateChanged += MainWindow_StateChanged;

        RootLayout.SizeChanged += RootLayout_SizeChanged;
        RootLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootLayout.RowDefinitions.Add(new RowDefinition());

        MinimizeButton.Click += Minimize_Click;
        MaximizeButton.Click += MaximizeRestore_Click;
        CloseWindowButton.Click += Close_Click;
        var titleBar = Stack(TitleConnectionStatusText, MinimizeButton, MaximizeButton, CloseWindowButton);
        titleBar.Orientation = Orientation.Horizontal;

        // Quick support (host side)
        HostDisconnectButton.Click += HostDisconnect_Click;
        HostChatOpenButton.Click += OpenHostChat_Click;
        SupportIllustration.Child = Stack(
            HostOnlineSidebarText,
            HostVersionText,
            NewButton(OpenTechConsole_Click),
            HostDisconnectButton,
            HostChatOpenButton);
        HostTransferPanel.Child = Stack(HostTransferPercentText, HostTransferStatusText, HostTransferProgress);
        Fill(QuickSupportView, Stack(
            SupportIllustration,
            HostOnlineTopText,
            DeviceIdText,
            NewButton(CopyDeviceId_Click),
            OneTimeCodeText,
            NewButton(CopyCode_Click),
            NewButton(RefreshCode_Click),
            NewButton(CopyAllConnectionData_Click),
            ViewScreenCheck,
            ControlCheck,
            ClipboardCheck,
            FileTransferCheck,
            QuickStatusText,
            HostTransferPanel));

        // Technician login
        TechLoginView.PreviewKeyDown += Authentication_PreviewKeyDown;
        Fill(LoginCredentialStage, LoginUsernameInput, LoginPasswordInput, NewButton(ForgotPassword_Click));
        Fill(LoginPinStage, LoginPinHelpText, LoginPinInput, NewButton(CancelPin_Click));
        LoginButton.Click += Login_Click;
        Fill(TechLoginView, Stack(
            LoginCredentialStage,
            LoginPinStage,
            LoginStatusText,
            LoginButton,
            NewButton(GoogleLogin_Click),
            NewButton(ShowRegistration_Click),
            NewButton(BackToQuick_Click)));

        // Registration
        RegistrationView.PreviewKeyDown += Authentication_PreviewKeyDown;
        RegisterButton.Click += Register_Click;
        Fill(RegistrationView, Stack(
            NewButton(BackToLogin_Click),
            RegisterAccountTypeInput,
            RegisterPlanInput,
            RegisterInvitationInput,
            RegisterNameInput,
            RegisterCompanyInput,
            RegisterEmailInput,
            RegisterPhoneInput,
            RegisterUsernameInput,
            RegisterPinInput,
            RegisterPasswordInput,
            RegisterPasswordConfirmationInput,
            RegisterConsentInput,
            RegisterStatusText,
            RegisterButton));

        // Technician console: sidebar
        ConnectButton.Click += Connect_Click;
        QuickConnectExpander.Content = Stack(RemoteCodeInput, RemoteAccessCodeInput, ConnectButton);
        RemoteConnectPanel.Child = QuickConnectExpander;
        foreach (var navButton in new[]
                 {
                     DashboardNavButton, SessionsNavButton, AdminCompaniesNavButton, TeamNavButton,
                     ClientsNavButton, TicketsNavButton, WorkOrdersNavButton, AgendaNavButton,
                     AuditNavButton, PlansNavButton, SettingsNavButton
                 })
        {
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
            NewButton(BackToQuick_Click),
            NewButton(Logout_Click));

        var header = Stack(
            TechPresenceText,
            CurrentUserInitialsText,
            CurrentUserNameText,
            CurrentUserRoleText,
            CloudStatusText,
            LastSyncText,
            NewButton(SyncNow_Click),
            NewButton(Help_Click),
            PageTitle,
            PageSubtitle);

        // Dashboard
        Fill(OperationalDashboardCards, OpenTicketsCountText, ActiveSessionsCountText, SlaOnTimeText, SlaStatusDetailText, TodayRemindersCountText);
        Fill(FinancialDashboardCards, DashboardRevenueText, DashboardExpenseText, DashboardProfitText, DashboardReceivableText);
        Fill(DashboardSecondaryCards, DashboardReminderRows, NewButton(Nav_Click));
        Fill(DashboardDetailsGrid, Stack(NewButton(Nav_Click), PriorityTicketRows, DashboardSecondaryCards));
        Page(DashboardPage, OperationalDashboardCards, FinancialDashboardCards, DashboardDetailsGrid);

        // Sessions
        SessionSearchInput.TextChanged += FilterChanged;
        SessionStatusFilter.SelectionChanged += FilterChanged;
        FavoriteConnectionsOnly.Checked += RecentFilterChanged;
        FavoriteConnectionsOnly.Unchecked += RecentFilterChanged;
        ViewerTabs.SelectionChanged += ViewerTabs_SelectionChanged;
        SessionsList.MouseDoubleClick += SessionsList_MouseDoubleClick;
        SessionsList.ContextMenu = NewContextMenu(
            OpenSelectedSession_Click,
            CopySelectedSessionCode_Click,
            ShareSelectedSessionWhatsApp_Click,
            ShareSelectedSessionEmail_Click);
        ViewerTabs.Items.Add(new TabItem { Content = Stack(SessionCountText, SessionsList) });
        Page(SessionsPage,
            SessionQuickCodeInput,
            SessionQuickKeyInput,
            NewButton(SessionQuickConnect_Click),
            SessionSearchInput,
            SessionStatusFilter,
            NewButton(RefreshRecentConnections_Click),
            FavoriteConnectionsOnly,
            RecentConnectionCountText,
            RecentConnectionsPanel,
            ViewerTabs);

        // Platform companies
        AdminCompaniesList.MouseDoubleClick += AdminCompaniesList_MouseDoubleClick;
        AdminCompaniesList.ContextMenu = NewContextMenu(ViewPlatformCompanyDetails_Click, EditPlatformCompany_Click);
        Page(AdminCompaniesPage,
            NewButton(EditPlatformCompany_Click),
            NewButton(AddPlatformCompany_Click),
            AdminCompanyCountText,
            AdminCompaniesList);

        // Team
        InviteTechnicianButton.Click += InviteTechnician_Click;
        TeamSearchInput.TextChanged += FilterChanged;
        TeamStatusFilter.SelectionChanged += FilterChanged;
        TeamList.MouseDoubleClick += TeamList_MouseDoubleClick;
        TeamList.ContextMenu = NewContextMenu(ViewTechnicianDetails_Click, ViewTechnicianSessions_Click);
        Page(TeamPage,
            NewButton(RefreshTeam_Click),
            InviteTechnicianButton,
            TeamSearchInput,
            TeamStatusFilter,
            OnlineTechnicianCountText,
            TeamList);

        // Clients
        CreateInvitationButton.Click += CreateInvitation_Click;
        EditCompanyButton.Click += EditCompany_Click;
        AddCompanyButton.Click += AddCompany_Click;
        CompanySearchInput.TextChanged += FilterChanged;
        CompanyStatusFilter.SelectionChanged += FilterChanged;
        CompaniesList.MouseDoubleClick += CompaniesList_MouseDoubleClick;
        CompaniesList.ContextMenu = NewContextMenu(ViewClientDetails_Click, EditCompany_Click);
        Page(CompaniesPage,
            CreateInvitationButton,
            EditCompanyButton,
            AddCompanyButton,
            CompanySearchInput,
            CompanyStatusFilter,
            CompaniesList);

        // Tickets
        EditTicketButton.Click += EditTicket_Click;
        StatusTicketButton.Click += StatusTicket_Click;
        DeleteTicketButton.Click += DeleteTicket_Click;
        TicketSearchInput.TextChanged += FilterChanged;
        TicketStatusFilter.SelectionChanged += FilterChanged;
        TicketsList.MouseDoubleClick += TicketsList_MouseDoubleClick;
        TicketsList.ContextMenu = NewContextMenu(ViewTicketDetails_Click, EditTicket_Click, StatusTicket_Click);
        Page(TicketsPage,
            EditTicketButton,
            StatusTicketButton,
            DeleteTicketButton,
            NewButton(AddTicket_Click),
            TicketSearchInput,
            TicketStatusFilter,
            TicketsList);

        // Work orders
        WorkOrderSearchInput.TextChanged += FilterChanged;
        WorkOrderStatusFilter.SelectionChanged += FilterChanged;
        WorkOrdersList.MouseDoubleClick += WorkOrdersList_MouseDoubleClick;
        WorkOrdersList.ContextMenu = NewContextMenu(ViewWorkOrderDetails_Click, EditWorkOrder_Click, StatusWorkOrder_Click);
        Page(WorkOrdersPage,
            NewButton(EditWorkOrder_Click),
            NewButton(StatusWorkOrder_Click),
            NewButton(DeleteWorkOrder_Click),
            NewButton(CreateWorkOrder_Click),
            WorkOrderSearchInput,
            WorkOrderStatusFilter,
            WorkOrdersList);

        // Agenda and reminders
        AgendaSearchInput.TextChanged += FilterChanged;
        AgendaStatusFilter.SelectionChanged += FilterChanged;
        AppointmentsList.MouseDoubleClick += AppointmentsList_MouseDoubleClick;
        AppointmentsList.ContextMenu = NewContextMenu(ViewAppointmentDetails_Click, EditAppointment_Click);
        RemindersList.MouseDoubleClick += RemindersList_MouseDoubleClick;
        RemindersList.ContextMenu = NewContextMenu(ViewReminderDetails_Click, EditReminder_Click);
        Page(RemindersPage,
            NewButton(ViewAppointmentDetails_Click),
            NewButton(EditAppointment_Click),
            NewButton(StatusAppointment_Click),
            NewButton(DeleteAppointment_Click),
            NewButton(CreateAppointment_Click),
            AgendaSearchInput,
            AgendaStatusFilter,
            AppointmentsList,
            NewButton(ViewReminderDetails_Click),
            NewButton(EditReminder_Click),
            NewButton(StatusReminder_Click),
            NewButton(DeleteReminder_Click),
            NewButton(CreateReminder_Click),
            RemindersList);

        // Audit
        AuditIntegrityBanner.Child = AuditIntegrityText;
        Page(AuditPage, NewButton(VerifyAudit_Click), AuditIntegrityBanner, AuditList);

        // Plans and billing
        InvoicesList.MouseDoubleClick += InvoicesList_MouseDoubleClick;
        InvoicesList.ContextMenu = NewContextMenu(ViewInvoiceDetails_Click);
        FinancialEntriesList.MouseDoubleClick += FinancialEntriesList_MouseDoubleClick;
        FinancialEntriesCard.Child = Stack(FinancialEntryCountText, FinancialEntriesList);
        PlanEditorCard.Child = Stack(
            InitialTechniciansInput,
            InitialSessionsInput,
            InitialPriceInput,
            TeamTechniciansInput,
            TeamSessionsInput,
            TeamPriceInput,
            ProfessionalTechniciansInput,
            ProfessionalSessionsInput,
            ProfessionalPriceInput,
            NewButton(SavePlans_Click),
            PlanSaveStatusText);
        Page(PlansPage,
            InitialPlanPriceText,
            InitialPlanLimitsText,
            TeamPlanPriceText,
            TeamPlanLimitsText,
            ProfessionalPlanPriceText,
            ProfessionalPlanLimitsText,
            InvoiceCountText,
            InvoicesList,
            FinancialEntriesCard,
            PlanEditorCard);

        // Settings
        SaveProfileButton.Click += SaveProfile_Click;
        ChangeCredentialsButton.Click += ChangeCredentials_Click;
        DownloadUpdateButton.Click += DownloadUpdate_Click;
        Page(SettingsPage,
            NewButton(OpenWebProfile_Click),
            ProfileNameInput,
            ProfileEmailInput,
            ProfilePhoneInput,
            ProfileJobTitleInput,
            SaveProfileButton,
            ProfileStatusText,
            CurrentPasswordInput,
            NewPasswordInput,
            ConfirmPasswordInput,
            CurrentPinInput,
            NewPinInput,
            ConfirmPinInput,
            ChangeCredentialsButton,
            CredentialsStatusText,
            ApiBaseUrlText,
            NewButton(TestApi_Click),
            ApiStatusText,
            CurrentVersionText,
            NewButton(CheckUpdate_Click),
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
        HostChatScroll.Content = HostChatMessages;
        HostChatInput.KeyDown += HostChatInput_KeyDown;
        HostChatPanel.Child = Stack(
            NewButton(MinimizeHostChat_Click),
            HostChatSoundButton,
            HostChatScroll,
            HostChatInput,
            NewButton(SendHostChat_Click));

        // Permission request
        ConsentDenyButton.Click += DenyRequest_Click;
        ConsentAllowButton.Click += AllowNormal_Click;
        ConsentCard.Child = Stack(
            ConsentDenyButton,
            ConsentAllowButton,
            TechnicianRequestTitleText,
            RequestedPermissionsText,
            NewButton(AllowAdmin_Click));
        Fill(PermissionOverlay, ConsentCard);

        // Chat notification
        ChatNotification.MouseLeftButtonUp += OpenChatNotification_Click;
        ChatNotification.Child = Stack(ChatNotificationTitle, ChatNotificationText, NewButton(CloseChatNotification_Click));

        Fill(RootLayout, titleBar);
        foreach (var view in new UIElement[]
                 {
                     QuickSupportView, TechLoginView, RegistrationView, TechShell,
                     HostChatPanel, PermissionOverlay, ChatNotification
                 })
        {
            Grid.SetRow(view, 1);
            RootLayout.Children.Add(view);
        }

        Content = RootLayout;
    }

    private static Button NewButton(RoutedEventHandler click)
    {
        var button = new Button();
        button.Click += click;
        return button;
    }

    private static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel();
        Fill(panel, children);
        return panel;
    }

    private static void Fill(Panel panel, params UIElement[] children)
    {
        foreach (var child in children)
            panel.Children.Add(child);
    }

    private static void Page(ScrollViewer page, params UIElement[] children)
    {
        page.Content = Stack(children);
    }

    private static ContextMenu NewContextMenu(params RoutedEventHandler[] clicks)
    {
        var menu = new ContextMenu();
        foreach (var click in clicks)
        {
            var item = new MenuItem();
            item.Click += click;
            menu.Items.Add(item);
        }
        return menu;
    }
}
