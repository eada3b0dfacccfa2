/*
 * Builds, in code, a borderless modal dialog that edits one of several record kinds, chosen by the
 * kind string, and returns the entered values as a key/value payload. The constructor lays out a
 * custom title bar, a subtitle, a scrolling field panel and a footer, then calls BuildFields.
 * BuildFields adds inputs through AddText, AddCombo and AddDateTime. Each helper appends its
 * control to the shared field panel and registers it in the controls dictionary under its payload
 * key. Save_Click checks required text, required dates and the client selection in that order,
 * then reads every registered control into Payload and closes with a true result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LanleVex.Desktop.Models;

namespace LanleVex.Desktop;

public sealed class RecordEditorWindow:Window
{
    /// <summary>
    /// Maps each payload key to the control that supplies its value. A helper called twice with the
    /// same key overwrites the entry, so each key yields exactly one payload value.
    /// </summary>
    readonly Dictionary<string,FrameworkElement> _controls=new();
    /// <summary>
    /// _kind selects the field set and the titles. _id is empty for a new record, which switches
    /// the window to create wording and leaves "id" out of the payload.
    /// </summary>
    readonly string _kind,_id;
    /// <summary>
    /// Starts empty and is replaced only by a successful save, so callers should read it only after
    /// the dialog returns true.
    /// </summary>
    public IReadOnlyDictionary<string,object?>Payload{get;private set;}=new Dictionary<string,object?>();
    readonly StackPanel _fields=new();
    readonly TextBlock _validationText;

    public RecordEditorWindow(string kind,IReadOnlyList<ApiClient>clients,object?record)
    {
        _kind=kind;
        // A null record, or an object that is none of the six handled types, yields an empty id,
        // and the dialog then behaves as a create form.
        _id=record switch{ApiCompany item=>item.Id,ApiClient item=>item.Id,ApiTicket item=>item.Id,ApiWorkOrder item=>item.Id,ApiReminder item=>item.Id,ApiAppointment item=>item.Id,_=>""};
        _validationText=new TextBlock{Foreground=Brush("#DC2626"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)};
        Title=string.IsNullOrWhiteSpace(_id)?NewTitle(kind):EditTitle(kind);Width=580;SizeToContent=SizeToContent.Height;MaxHeight=760;
        // WPF allows a transparent window only with WindowStyle.None. With no system chrome, the
        // header drag handler and the custom close button are the only move and close controls.
        WindowStartupLocation=WindowStartupLocation.CenterOwner;ResizeMode=ResizeMode.NoResize;WindowStyle=WindowStyle.None;AllowsTransparency=true;Background=Brushes.Transparent;ShowInTaskbar=false;
        FontFamily=new FontFamily("Segoe UI Variable, Segoe UI");
        var close=new Button{Content="\uE8BB",Style=Application.Current.FindResource("TitleBarCloseButton") as Style,Width=44,Height=44};close.Click+=Close_Click;
        var titleBar=new Border{Height=58,Background=Brush("#0A1020"),CornerRadius=new CornerRadius(16,16,0,0),Padding=new Thickness(18,0,8,0)};
        titleBar.MouseLeftButtonDown+=Header_MouseDown;
        // The close button is added before the brand panel so it docks right, and the last child,
        // the brand, fills the remaining width.
        var header=new DockPanel();DockPanel.SetDock(close,Dock.Right);header.Children.Add(close);
        var brand=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
        brand.Children.Add(new Image{Width=30,Height=30,Source=(ImageSource)Application.Current.FindResource("LanleVexLogo")});
        brand.Children.Add(new TextBlock{Text=Title,Foreground=Brushes.White,FontSize=16,FontWeight=FontWeights.SemiBold,Margin=new Thickness(11,0,0,0),VerticalAlignment=VerticalAlignment.Center});
        header.Children.Add(brand);titleBar.Child=header;
        var subtitle=new TextBlock{Text=Subtitle(kind),Foreground=Brush("#64748B"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(28,20,28,14)};
        var scroll=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new Thickness(28,0,28,0),Content=_fields};
        var cancel=MakeButton("Cancelar",true);cancel.Click+=Cancel_Click;
        var save=MakeButton(string.IsNullOrWhiteSpace(_id)?"Cadastrar":"Salvar alterações",false);save.Margin=new Thickness(9,0,0,0);save.Click+=Save_Click;
        var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};actions.Children.Add(cancel);actions.Children.Add(save);
        var footer=new StackPanel{Margin=new Thickness(28,8,28,24)};footer.Children.Add(_validationText);footer.Children.Add(actions);
        var grid=new Grid();
        grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        // The star-sized row holds the scrolling fields. With SizeToContent.Height and MaxHeight
        // 760, the window grows with its fields until the cap, and then this row shrinks and
        // scrolls.
        grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        grid.Children.Add(titleBar);Grid.SetRow(subtitle,1);grid.Children.Add(subtitle);Grid.SetRow(scroll,2);grid.Children.Add(scroll);Grid.SetRow(footer,3);grid.Children.Add(footer);
        Content=new Border{Background=Brushes.White,BorderBrush=Brush("#DDE5F0"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(16),Child=grid,Effect=new System.Windows.Media.Effects.DropShadowEffect{BlurRadius=34,ShadowDepth=10,Opacity=.22,Color=Colors.Black}};
        // The controls dictionary is empty until this call, so Save_Click sees no fields before it
        // runs.
        BuildFields(clients,record);
    }

    /// <summary>
    /// For the operational kinds, the client combo comes first and the kind-specific fields follow.
    /// A kind that is not listed in the switch gets only the client combo.
    /// </summary>
    void BuildFields(IReadOnlyList<ApiClient>clients,object?record)
    {
        // Todo registro operacional deve nascer vinculado a um cliente. A tela
        // bloqueia o envio quando não há cliente.
        if(_kind is not("company" or "client"))
        {
            // The preselected client is the edited record's ClientId. For a new record it is the
            // first client's id, or "" when the list is empty.
            var clientId=record switch
            {
                ApiTicket item=>item.ClientId,
                ApiWorkOrder item=>item.ClientId,
                ApiReminder item=>item.ClientId,
                ApiAppointment item=>item.ClientId,
                _=>clients.FirstOrDefault()?.Id??""
            };
            var clientChoices=clients.Select(item=>new Choice(item.Id,item.Name)).ToList();
            // The placeholder has an empty Value, so the combo shows the message while Save_Click
            // still rejects it as no client selected.
            if(clientChoices.Count==0)clientChoices.Add(new Choice("","Nenhum cliente cadastrado — cadastre um cliente primeiro"));
            AddCombo("clientId","Cliente vinculado",clientChoices,clientId);
        }
        switch(_kind)
        {
            case "company":
                var company=record as ApiCompany;
                AddText("name","Nome da empresa",company?.Name,true);
                AddText("email","E-mail",company?.Email);
                AddText("phone","Telefone",company?.Phone);
                // A stored plan code that matches none of the choices falls back to the first
                // choice, through AddCombo.
                AddCombo("planCode","Plano",new[]{new Choice("initial","Inicial"),new Choice("team","Equipe"),new Choice("professional","Profissional")},company?.PlanCode??"initial");
                AddCombo("billingStatus","Situação",new[]{new Choice("trial","Em avaliação"),new Choice("active","Ativa"),new Choice("overdue","Em atraso"),new Choice("blocked","Bloqueada")},company?.BillingStatus??"trial");
                // A new company defaults to today plus seven days, formatted as yyyy-MM-dd.
                // AddDateTime parses that string, and the field shows the date only.
                AddDateTime("trialEndsAt","Fim da avaliação",company?.TrialEndsAt??DateTime.Today.AddDays(7).ToString("yyyy-MM-dd"),includeTime:false);
                // The due day is edited as free text and reaches the payload as a trimmed string,
                // not as a number.
                AddText("dueDay","Dia do vencimento (1 a 28)",(company?.DueDay??10).ToString(CultureInfo.InvariantCulture));
                break;
            case "client":
                var client=record as ApiClient;
                AddText("name","Nome do cliente",client?.Name,true);
                AddText("legalName","Razão social",client?.LegalName);
                AddText("taxId","CNPJ / CPF",client?.TaxId);
                AddText("email","E-mail",client?.Email);
                AddText("phone","Telefone",client?.Phone);
                AddText("contractNumber","Número do contrato",client?.ContractNumber);
                AddText("slaHours","SLA em horas",(client?.SlaHours??8).ToString(CultureInfo.InvariantCulture));
                AddCombo("status","Situação do vínculo",new[]{new Choice("prospect","Em negociação"),new Choice("active","Ativo"),new Choice("paused","Pausado"),new Choice("ended","Encerrado")},client?.Status??"active");
                AddText("notes","Observações internas",client?.Notes,false,76);
                break;
            case "ticket":
                var ticket=record as ApiTicket;
                AddText("subject","Assunto",ticket?.Subject,true);
                AddText("description","Descrição",ticket?.Description,true,92);
                AddCombo("priority","Prioridade",new[]{new Choice("low","Baixa"),new Choice("normal","Normal"),new Choice("high","Alta"),new Choice("urgent","Urgente")},ticket?.Priority??"normal");
                AddDateTime("slaDueAt","Prazo do SLA",ticket?.SlaDueAt,includeTime:true);
                break;
            case "work-order":
                var order=record as ApiWorkOrder;
                AddText("title","Serviço",order?.Title,true);
                AddText("description","Descrição",order?.Description,true,92);
                AddCombo("type","Modalidade",new[]{new Choice("remote","Remoto"),new Choice("onsite","Presencial"),new Choice("hybrid","Híbrido")},order?.Type??"remote");
                AddDateTime("scheduledAt","Agendamento",order?.ScheduledAt,includeTime:true);
                // The "0.##" format drops trailing zeros: 1.5 shows "1.5", 2 shows "2", and a new
                // order shows "0".
                AddText("hours","Horas",(order?.Hours??0).ToString("0.##",CultureInfo.InvariantCulture));
                AddText("parts","Peças e materiais",order?.Parts);
                break;
            case "reminder":
                var reminder=record as ApiReminder;
                AddText("title","Lembrete",reminder?.Title,true);
                // The positional true makes the due date required.
                AddDateTime("dueAt","Data e hora",reminder?.DueAt,true,includeTime:true);
                AddCombo("priority","Prioridade",new[]{new Choice("low","Baixa"),new Choice("normal","Normal"),new Choice("high","Alta")},reminder?.Priority??"normal");
                break;
            case "appointment":
                var appointment=record as ApiAppointment;
                AddText("title","Compromisso",appointment?.Title,true);
                AddText("description","Detalhes",appointment?.Description,false,76);
                // The start date is required and the end date is optional, and both include a
                // time.
                AddDateTime("startsAt","Início",appointment?.StartsAt,true,true);
                AddDateTime("endsAt","Término",appointment?.EndsAt,false,true);
                AddCombo("type","Tipo",[new Choice("remote","Suporte remoto"),new Choice("onsite","Visita presencial"),new Choice("return","Retorno"),new Choice("preventive","Manutenção preventiva")],appointment?.Type??"remote");
                AddCombo("status","Status",[new Choice("scheduled","Agendado"),new Choice("confirmed","Confirmado"),new Choice("in_progress","Em andamento"),new Choice("completed","Concluído"),new Choice("cancelled","Cancelado"),new Choice("no_show","Não compareceu")],appointment?.Status??"scheduled");
                AddText("reminderMinutes","Avisar antes (minutos)",(appointment?.ReminderMinutes??60).ToString(CultureInfo.InvariantCulture));
                break;
        }
    }
    /// <summary>
    /// A height above zero gives a multi-line box that wraps and accepts Enter. Zero gives a single
    /// line with automatic height (NaN). A null Tag marks the field as required, and Save_Click
    /// relies on that; optional fields carry the "Opcional" tag.
    /// </summary>
    void AddText(string key,string label,string?value,bool required=false,double height=0)
    {
        var stack=new StackPanel{Margin=new Thickness(0,0,0,13)};
        stack.Children.Add(new TextBlock{Text=label+(required?" *":""),FontWeight=FontWeights.SemiBold,Foreground=Brush("#334155")});
        var box=new TextBox{Text=value??"",Margin=new Thickness(0,6,0,0),Padding=new Thickness(11,9,11,9),BorderBrush=Brush("#CBD5E1"),AcceptsReturn=height>0,TextWrapping=height>0?TextWrapping.Wrap:TextWrapping.NoWrap,Height=height>0?height:double.NaN,Tag=required?null:"Opcional"};
        stack.Children.Add(box);
        _fields.Children.Add(stack);
        _controls[key]=box;
    }
    void AddCombo(string key,string label,IEnumerable<Choice>choices,string selected)
    {
        var stack=new StackPanel{Margin=new Thickness(0,0,0,13)};
        stack.Children.Add(new TextBlock{Text=label+" *",FontWeight=FontWeights.SemiBold,Foreground=Brush("#334155")});
        // SelectedValue is matched against each Choice.Value while Label is displayed. Every combo
        // label gets an asterisk because a combo always holds a selection.
        var box=new ComboBox{Margin=new Thickness(0,6,0,0),Padding=new Thickness(9,7,9,7),ItemsSource=choices.ToList(),DisplayMemberPath="Label",SelectedValuePath="Value",SelectedValue=selected};
        // When the requested value is not among the choices, the first item is selected, so a
        // combo is blank only if it has no items.
        if(box.SelectedIndex<0&&box.Items.Count>0)box.SelectedIndex=0;
        stack.Children.Add(box);
        _fields.Children.Add(stack);
        _controls[key]=box;
    }
    void AddDateTime(string key,string label,string? value,bool required=false,bool includeTime=true)
    {
        // Parsing uses the invariant culture and treats the time as local. A null or unparsable
        // value leaves the picker empty and the time at "09:00".
        DateTime? parsed=DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.AssumeLocal,out var date)?date:null;
        var stack=new StackPanel{Margin=new Thickness(0,0,0,13)};
        stack.Children.Add(new TextBlock{Text=label+(required?" *":""),FontWeight=FontWeights.SemiBold,Foreground=Brush("#334155")});
        var field=new DateTimeField(required,includeTime){Margin=new Thickness(0,6,0,0)};
        field.Date.SelectedDate=parsed?.Date;
        var time=parsed?.ToString("HH:mm",CultureInfo.InvariantCulture)??"09:00";
        // A stored time off the half-hour grid, such as "14:45", is appended and the list is
        // re-sorted. Zero-padded HH:mm strings sort in time order, so it lands between "14:30" and
        // "15:00".
        if(!field.Time.Items.Contains(time))field.Time.ItemsSource=field.Time.Items.Cast<string>().Append(time).Order().ToArray();
        field.Time.SelectedValue=time;
        // A date-only field hides the time combo, and Value ignores its selection when IncludeTime
        // is false.
        field.Time.Visibility=includeTime?Visibility.Visible:Visibility.Collapsed;
        stack.Children.Add(field);
        _fields.Children.Add(stack);
        _controls[key]=field;
    }
    /// <summary>
    /// The first failed check shows a message, focuses the offending control and returns, which
    /// leaves the dialog open with Payload unchanged.
    /// </summary>
    void Save_Click(object sender,RoutedEventArgs e)
    {
        foreach(var box in _controls.Values.OfType<TextBox>())
        {
            // A whitespace-only entry counts as empty in a required field.
            if(box.Tag is null&&string.IsNullOrWhiteSpace(box.Text))
            {
                _validationText.Text="Preencha todos os campos obrigatórios antes de continuar.";
                box.Focus();
                return;
            }
        }
        foreach(var field in _controls.Values.OfType<DateTimeField>())
        {
            if(field.Required&&field.Date.SelectedDate is null)
            {
                _validationText.Text="Escolha a data dos campos obrigatórios antes de continuar.";
                field.Date.Focus();
                return;
            }
        }
        // Only the operational kinds register "clientId". An empty SelectedValue means either the
        // no-clients placeholder or no selection.
        if(_controls.TryGetValue("clientId",out var clientField)&&clientField is ComboBox clientBox&&string.IsNullOrWhiteSpace(clientBox.SelectedValue?.ToString()))
        {
            _validationText.Text="Cadastre ou selecione um cliente para criar este registro.";
            clientBox.Focus();
            return;
        }
        var result=new Dictionary<string,object?>();
        // The id is sent only when an existing record is being edited.
        if(!string.IsNullOrWhiteSpace(_id))result["id"]=_id;
        foreach(var (key,field) in _controls)
        {
            // Text is trimmed, and a combo gives its selected value or "". A date field gives
            // "yyyy-MM-dd HH:mm", the date alone, or "" when no date is picked.
            result[key]=field switch
            {
                TextBox box=>box.Text.Trim(),
                ComboBox box=>box.SelectedValue?.ToString()??"",
                DateTimeField box=>box.Value,
                _=>""
            };
        }
        // Companies and clients are always sent with active set to true.
        if(_kind is "company" or "client")result["active"]=true;
        Payload=result;
        // Setting DialogResult on a window shown with ShowDialog closes it, and ShowDialog returns
        // true.
        DialogResult=true;
    }
    static Button MakeButton(string text,bool secondary)
    {
        return new Button{Content=text,Padding=new Thickness(17,10,17,10),Background=Brush(secondary?"#FFFFFF":"#2563EB"),Foreground=Brush(secondary?"#334155":"#FFFFFF"),BorderBrush=Brush("#CBD5E1"),BorderThickness=secondary?new Thickness(1):new Thickness(0)};
    }
    /// <summary>
    /// Creates a new brush on every call from a hex color string.
    /// </summary>
    static SolidColorBrush Brush(string color)=>new((Color)ColorConverter.ConvertFromString(color));
    /// <summary>
    /// Any kind not listed, "reminder" included, falls through to the reminder wording, and the two
    /// functions below work the same way.
    /// </summary>
    static string NewTitle(string kind)=>kind switch { "company"=>"Cadastrar empresa", "client"=>"Cadastrar cliente", "ticket"=>"Novo chamado", "work-order"=>"Nova ordem de serviço", "appointment"=>"Novo compromisso", _=>"Novo lembrete" };
    static string EditTitle(string kind)=>kind switch { "company"=>"Editar empresa", "client"=>"Editar cliente", "ticket"=>"Editar chamado", "work-order"=>"Editar ordem de serviço", "appointment"=>"Editar compromisso", _=>"Editar lembrete" };
    static string Subtitle(string kind)=>kind switch { "company"=>"Plano, avaliação e situação financeira.", "client"=>"Contrato, contato, SLA e vínculo com sua operação.", "ticket"=>"Assunto, prioridade e prazo de atendimento.", "work-order"=>"Serviço, agenda, horas e materiais.", "appointment"=>"Data, modalidade, lembrete e responsável.", _=>"Retorno, contrato ou compromisso operacional." };
    private void Cancel_Click(object sender,RoutedEventArgs e) => DialogResult=false ;
    private void Close_Click(object sender,RoutedEventArgs e) => DialogResult=false ;
    /// <summary>
    /// DragMove is valid only while the left button is held, hence the check before calling it.
    /// </summary>
    private void Header_MouseDown(object sender,MouseButtonEventArgs args) { if(args.LeftButton==MouseButtonState.Pressed)DragMove(); }

    /// <summary>
    /// The property names Value and Label must match the strings passed as SelectedValuePath and
    /// DisplayMemberPath in AddCombo.
    /// </summary>
    private sealed record Choice(string Value,string Label);

    /// <summary>
    /// Pairs a date picker in a star-width column with a time combo in an auto-width column. The
    /// two are read together through Value.
    /// </summary>
    private sealed class DateTimeField:Grid
    {
        public DatePicker Date{get;}=new(){Padding=new Thickness(8,7,8,7),BorderBrush=Brush("#CBD5E1")};
        public ComboBox Time{get;}=new(){Width=112,Padding=new Thickness(9,7,9,7),Margin=new Thickness(9,0,0,0)};
        public bool Required{get;}
        public bool IncludeTime{get;}
        /// <summary>
        /// A picked day with time "14:30" becomes "yyyy-MM-dd 14:30". When no time is selected,
        /// "09:00" is used.
        /// </summary>
        public string Value{get=>Date.SelectedDate is null?"":IncludeTime?$"{Date.SelectedDate:yyyy-MM-dd} {Time.SelectedValue??"09:00"}":$"{Date.SelectedDate:yyyy-MM-dd}";}
        public DateTimeField(bool required,bool includeTime)
        {
            Required=required;
            IncludeTime=includeTime;
            ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
            ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            Children.Add(Date);
            // Creates 48 half-hour slots: index 19 gives 19/2 = 9 and (19%2)*30 = 30, so "09:30".
            // Index 0 is "00:00" and index 47 is "23:30".
            Time.ItemsSource=Enumerable.Range(0,48).Select(index=>$"{index/2:00}:{(index%2)*30:00}").ToArray();
            // Index 18 is "09:00", the same default that AddDateTime and Value use.
            Time.SelectedIndex=18;
            SetColumn(Time,1);
            Children.Add(Time);
        }
    }
}
