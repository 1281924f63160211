/*
 * Hosts the app's single window. The constructor builds the navigation shell, title bar and
 * scrolling page area, and wires up the client, tray, theme and close behaviour. Render clears
 * pageContent and rebuilds the current page from client state, storing the controls that
 * UpdateState later refreshes in place. UpdateState runs on client changes, at the start and end
 * of each RunAsync, and after renders; it also returns to Home when a session starts or ends. A
 * one-second timer polls the client. Sign-in, Home, two layout panels and the control, colour and
 * JSON helpers used by every page are defined here too.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WELVITIA.Core;
using WELVITIA.Tunnel;
using WinRT.Interop;

namespace WELVITIA.App;

public sealed partial class MainWindow : Window
{
  /// <summary>
  /// The one client that every page and handler reads and acts on.
  /// </summary>
  private readonly Client client = new();
  private readonly Grid root = new() { UseLayoutRounding = true };
  private readonly TitleBar windowTitleBar = new() { Margin = new Thickness(16, 0, 0, 0) };
  private readonly NavigationView navigation = new()
  {
    IsSettingsVisible = false,
    OpenPaneLength = 208,
    CompactPaneLength = 64,
    PaneDisplayMode = NavigationViewPaneDisplayMode.Left,
    CompactModeThresholdWidth = 0,
    ExpandedModeThresholdWidth = 0,
    IsPaneOpen = false,
    IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
    AlwaysShowHeader = false,
    IsPaneToggleButtonVisible = false,
    IsTitleBarAutoPaddingEnabled = false,
  };
  private readonly StackPanel pageContent = new() { Spacing = 16, HorizontalAlignment = HorizontalAlignment.Stretch };
  /// <summary>
  /// Assigned in the constructor; Render and Alert scroll it back to the top.
  /// </summary>
  private readonly ScrollViewer pageScroll;
  private readonly InfoBar notice = new() { IsOpen = false, IsClosable = true };
  private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
  private TrayIcon? tray;
  /// <summary>
  /// page holds a navigation key; mode is the sign-in form step: login, register, register_otp,
  /// reset or reset_otp.
  /// </summary>
  private string page = "home", mode = "login";
  /// <summary>
  /// The sign-in values live here because Render discards the input boxes. challenge holds the
  /// value returned by the register or reset request and is passed back with the code.
  /// </summary>
  private string email = "", password = "", code = "", challenge = "";
  /// <summary>
  /// busy marks a RunAsync in progress. exiting lets the window really close. observedSession is
  /// the last session state UpdateState saw. closeNotified limits the tray hint to once per run.
  /// </summary>
  private bool busy, exiting, observedSession, consent, closeNotified, checkingUpdate;
  /// <summary>
  /// These control references point into the current page and are null when it lacks them; Render
  /// clears them before every rebuild.
  /// </summary>
  private TextBox? emailBox, codeBox;
  private PasswordBox? passwordBox;
  private TextBlock? statusText, elapsedText, trafficText, serverText, stateCaption, pingText;
  /// <summary>
  /// Buttons paired with predicates that UpdateState checks again to set IsEnabled; Render empties
  /// the list and each page registers its buttons again.
  /// </summary>
  private readonly List<(Button Button, Func<bool> Allowed)> commands = [];
  /// <summary>
  /// activeCommand is the ActionButton whose action is running, and it stays disabled until the
  /// action ends.
  /// </summary>
  private Button? powerButton, activeCommand;
  private TextBlock? powerLabel;
  /// <summary>
  /// Render copies client.AccountRevision here; a mismatch tells UpdateState that the account pages
  /// are stale.
  /// </summary>
  private int renderedAccountRevision = -1;
  private Border? powerHalo;
  private ProgressRing? activity;
  /// <summary>
  /// Used to notify only when the tunnel state actually changes.
  /// </summary>
  private TunnelState previousState = TunnelState.Disconnected;
  private readonly WindowSizing windowSizing;

  /// <summary>
  /// Builds the window shell; client-dependent startup waits for root.Loaded.
  /// </summary>
  public MainWindow()
  {
    // Restored before any page is drawn, so the login form opens pre-filled when a password was
    // saved.
    RestoreCredential();
    // App.StartupPhase is updated before each construction step to name the step in progress.
    App.StartupPhase = "window_content";
    Content = root;
    Title = "VPN-RZ";
    App.StartupPhase = "window_size";
    windowSizing = new WindowSizing(this);
    // The sizing helper lives exactly as long as the window.
    Closed += (_, _) => windowSizing.Dispose();
    App.StartupPhase = "window_icon";
    AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "VPN-RZ.ico"));
    App.StartupPhase = "window_layout";
    // Background is this class's theme-dependent brush; Render applies it again after theme
    // changes.
    root.Background = Background;
    ApplyTheme();
    // The tags must match the keys in Render's switch and the targets given to Go.
    foreach (var (key, label, icon) in new[] { ("home", "Подключение", "\uE80F"), ("servers", "Серверы", "\uE774"), ("account", "Аккаунт", "\uE77B"), ("devices", "Устройства", "\uE8EA"), ("premium", "Premium", "\uE734"), ("settings", "Настройки", "\uE713") })
    {
      var item = new NavigationViewItem
      {
        Content = new TextBlock { Text = label, TextTrimming = TextTrimming.CharacterEllipsis },
        HorizontalAlignment = HorizontalAlignment.Left,
        MaxWidth = 320,
        Tag = key,
        MinHeight = 44,
        Margin = new Thickness(6, 2, 6, 2),
        CornerRadius = new CornerRadius(10),
        Icon = new FontIcon { Glyph = icon, FontFamily = new FontFamily("Segoe Fluent Icons") },
      };
      AutomationProperties.SetAutomationId(item, "nav_" + key);
      navigation.MenuItems.Add(item);
    }
    // A user selection updates page and redraws.
    navigation.SelectionChanged += (_, args) => { if (args.SelectedItem is NavigationViewItem item) { page = (string)item.Tag!; Render(); } };
    var layout = new StackPanel { Spacing = 16, MaxWidth = 1800, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(24, 20, 24, 24) };
    layout.Children.Add(notice);
    layout.Children.Add(pageContent);
    var scroll = new ScrollViewer { Content = layout, HorizontalContentAlignment = HorizontalAlignment.Stretch, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    // Layout width follows the viewport minus the 24-unit margins on each side, capped at 1800: a
    // 1000-wide viewport gives 952.
    scroll.SizeChanged += (_, args) => layout.Width = Math.Min(1800, Math.Max(0, args.NewSize.Width - 48));
    pageScroll = scroll;
    AutomationProperties.SetAutomationId(scroll, "page_scroll");
    navigation.Content = scroll;
    // Title bar in an auto-height first row, navigation filling the rest; windowTitleBar stays in
    // row 0 by default.
    root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
    Grid.SetRow(navigation, 1);
    root.Children.Add(navigation);
    root.Children.Add(windowTitleBar);
    AutomationProperties.SetAutomationId(windowTitleBar, "window_titlebar");
    windowTitleBar.PaneToggleRequested += (_, _) => navigation.IsPaneOpen = !navigation.IsPaneOpen;
    ExtendsContentIntoTitleBar = true;
    SetTitleBar(windowTitleBar);
    UpdateTitleBarColors();
    // Queued on the window's DispatcherQueue so UpdateState runs on the UI thread whichever thread
    // raises Changed.
    client.Changed += () => DispatcherQueue.TryEnqueue(UpdateState);
    // Brushes are fixed when controls are created, so a theme change needs a full Render.
    // CaptureAuth first keeps any typed sign-in input.
    root.ActualThemeChanged += (_, _) =>
    {
      CaptureAuth();
      Render();
    };
    // With a tray icon, closing only hides the window and the VPN stays up; the hint is shown once
    // per run and only with notifications on. Without a tray, or when exiting is set, the window
    // closes normally.
    AppWindow.Closing += (_, args) =>
    {
      if (exiting) { return; }
      if (tray?.Available == true)
      {
        args.Cancel = true;
        AppWindow.Hide();
        if (!closeNotified && client.Preferences.Notifications)
        {
          tray.Notify("VPN-RZ находится в области уведомлений. Закрытие окна не отключает VPN.");
          closeNotified = true;
        }
      }
    };
    // Polls once a second.
    timer.Tick += async (_, _) => await client.PollAsync();
    // Startup that needs the visual tree, in order: tray icon, session restore, theme, first page,
    // polling, then an optional hide to tray and a silent update check.
    root.Loaded += async (_, _) =>
    {
      // ??= keeps an existing tray icon if Loaded fires again.
      tray ??= new TrayIcon(WindowNative.GetWindowHandle(this), TrayCommand);
      await client.RestoreAsync();
      // Applied again after the restore so the theme matches client.Preferences as they stand now.
      ApplyTheme();
      // Selects Home only when nothing is selected yet.
      navigation.SelectedItem ??= navigation.MenuItems[0];
      Render();
      navigation.IsPaneOpen = false;
      timer.Start();
      UpdateState();
      // "--tray" hides the window only when a tray icon exists; otherwise the hidden app could not
      // be reached.
      if (Environment.GetCommandLineArgs().Contains("--tray") && tray?.Available == true) { AppWindow.Hide(); }
      // Not awaited; the automatic check reports nothing unless a newer version is found.
      _ = CheckWindowsUpdateAsync(false);
    };
  }

  /// <summary>
  /// Used by the tray, Alert and the update check to bring a hidden window back.
  /// </summary>
  public void Show() { AppWindow.Show(); Activate(); }
  public void ReportUnexpectedFailure() => Alert("Не удалось выполнить действие. Попробуйте ещё раз.");

  /// <summary>
  /// ActualTheme is the resolved theme, so the "system" setting reads as whatever Windows uses.
  /// </summary>
  private bool Dark => root.ActualTheme == ElementTheme.Dark;
  /// <summary>
  /// Each colour property builds a new brush on every access, picking the dark or light value at
  /// that moment.
  /// </summary>
  private SolidColorBrush Ink => Brush(Dark ? "F4F1EA" : "18362B");
  private SolidColorBrush Paper => Brush(Dark ? "183229" : "FFFDF9");
  private SolidColorBrush Background => Brush(Dark ? "0D1F18" : "F3F5F0");
  private SolidColorBrush MutedInk => Brush(Dark ? "B5C9BD" : "5E6E65");
  private SolidColorBrush Soft => Brush(Dark ? "223E32" : "EAF0EA");
  private SolidColorBrush Line => Brush(Dark ? "385B49" : "D1DDD4");
  private static SolidColorBrush Forest => Brush("244E3E");
  private static SolidColorBrush Cream => Brush("F7F3EC");

  /// <summary>
  /// Any theme value other than "light" or "dark", including "system", follows Windows. When the
  /// resulting theme changes, ActualThemeChanged triggers a redraw.
  /// </summary>
  private void ApplyTheme() => root.RequestedTheme = client.Preferences.Theme switch
  {
    "light" => ElementTheme.Light,
    "dark" => ElementTheme.Dark,
    _ => ElementTheme.Default,
  };

  /// <summary>
  /// Caption buttons get transparent backgrounds and theme-coloured glyphs so they blend into the
  /// custom title bar.
  /// </summary>
  private void UpdateTitleBarColors()
  {
    windowTitleBar.Background = Background;
    windowTitleBar.Foreground = Ink;
    var appTitleBar = AppWindow.TitleBar;
    appTitleBar.ButtonBackgroundColor = Colors.Transparent;
    appTitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
    appTitleBar.ButtonForegroundColor = Ink.Color;
    appTitleBar.ButtonInactiveForegroundColor = MutedInk.Color;
    appTitleBar.ButtonHoverBackgroundColor = Soft.Color;
    appTitleBar.ButtonHoverForegroundColor = Ink.Color;
    appTitleBar.ButtonPressedBackgroundColor = Line.Color;
    appTitleBar.ButtonPressedForegroundColor = Ink.Color;
  }

  /// <summary>
  /// When saving is off, any stored credential is deleted; otherwise a saved pair fills the email
  /// and password fields.
  /// </summary>
  private void RestoreCredential()
  {
    if (!client.Preferences.SavePassword)
    {
      SavedCredential.Delete();
      return;
    }
    var saved = SavedCredential.Read();
    if (saved is not null)
    {
      (email, password) = saved.Value;
    }
  }

  /// <summary>
  /// Copies whatever is in the current input boxes into the fields before a redraw drops the boxes.
  /// </summary>
  private void CaptureAuth()
  {
    if (emailBox is not null) { email = emailBox.Text; }
    if (passwordBox is not null) { password = passwordBox.Password; }
    if (codeBox is not null) { code = codeBox.Text; }
  }

  /// <summary>
  /// Rebuilds the whole page. Every stored control reference is cleared first, so UpdateState never
  /// touches a control from the previous page.
  /// </summary>
  private void Render()
  {
    root.Background = Background;
    UpdateTitleBarColors();
    // Every redraw starts at the top of the page.
    pageScroll.ChangeView(null, 0, null, true);
    pageContent.Children.Clear();
    // Pages register their buttons again while they are built.
    commands.Clear();
    statusText = elapsedText = trafficText = serverText = stateCaption = pingText = null;
    powerButton = null;
    powerHalo = null;
    activity = null; emailBox = null; passwordBox = null; codeBox = null;
    var signedIn = client.Session is not null;
    // Signed-out users see neither the navigation pane nor its toggle.
    navigation.IsPaneVisible = signedIn;
    windowTitleBar.IsPaneToggleButtonVisible = signedIn;
    // Recorded before building so UpdateState does not redraw again for the same account data.
    renderedAccountRevision = client.AccountRevision;
    // The signed-out form skips the final UpdateState; the sign-in boxes start enabled.
    if (!signedIn) { Auth(); return; }
    switch (page)
    {
      case "servers": Servers(); break;
      case "account": Account(); break;
      case "devices": Devices(); break;
      case "premium": Premium(); break;
      case "settings": Settings(); break;
      default: Home(); break;
    }
    // Fills the live values of the controls that the page just stored.
    UpdateState();
  }

  /// <summary>
  /// Brings the current page up to date without rebuilding it, except when a session starts or ends
  /// or account data changes.
  /// </summary>
  private void UpdateState()
  {
    var signedIn = client.Session is not null;
    // On sign-in or sign-out the code and password are cleared, stored credentials are reloaded on
    // sign-out, and Go redraws at Home; the return skips the rest because Go's Render calls this
    // again.
    if (signedIn != observedSession)
    {
      observedSession = signedIn;
      code = password = "";
      if (!signedIn) { RestoreCredential(); }
      Go("home");
      return;
    }
    // Only Home, Account and Premium show account data, so only those pages are redrawn when the
    // revision changes.
    if (signedIn && renderedAccountRevision != client.AccountRevision && page is "home" or "account" or "premium")
    {
      Render();
      return;
    }
    // The running ActionButton stays disabled; every other button follows its predicate.
    foreach (var (button, allowed) in commands) { button.IsEnabled = button != activeCommand && allowed(); }
    if (pingText is not null) { pingText.Text = client.PingMilliseconds is { } milliseconds ? milliseconds + " мс" : "—"; }
    tray?.Update(client.Status.State, client.Preferences.Server, signedIn);
    // Notifies only on a change into Disconnected or Connected: Connecting to Connected notifies,
    // but Connected to Reconnecting does not.
    if (previousState != client.Status.State && client.Preferences.Notifications && client.Status.State is TunnelState.Disconnected or TunnelState.Connected)
    {
      tray?.Notify(TrayIcon.StateText(client.Status.State));
    }
    previousState = client.Status.State;
    if (statusText is not null)
    {
      statusText.Text = TrayIcon.StateText(client.Status.State);
      statusText.Foreground = StateInk();
    }
    if (stateCaption is not null) { stateCaption.Text = StateCaption(); }
    if (serverText is not null) { serverText.Text = ServerName(client.Preferences.Server); }
    if (powerHalo is not null) { powerHalo.Background = StateSurface(); }
    if (elapsedText is not null)
    {
      // Seconds since ConnectedSinceUnix, clamped at zero so a clock behind the start time shows
      // 00:00:00.
      var elapsed = client.Status.State == TunnelState.Connected && client.Status.ConnectedSinceUnix > 0
        ? TimeSpan.FromSeconds(Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - client.Status.ConnectedSinceUnix))
        : TimeSpan.Zero;
      // Hours come from TotalHours, so the count does not wrap after a day: 3725 seconds gives
      // "01:02:05", and 93600 gives "26:00:00".
      elapsedText.Text = client.Status.State == TunnelState.Connected ? ((int)elapsed.TotalHours).ToString("00") + elapsed.ToString(@"\:mm\:ss") : "—";
    }
    if (trafficText is not null)
    {
      trafficText.Text = "↓ " + Bytes(client.Status.ReceivedBytes) + "   ↑ " + Bytes(client.Status.SentBytes);
    }
    if (powerButton is not null)
    {
      // Label order: connecting states offer cancel, connected offers disconnect, an error offers
      // retry, and anything else offers connect.
      var connectedOrActive = client.Status.State is TunnelState.Connected or TunnelState.Connecting or TunnelState.Reconnecting;
      var command = client.Status.State is TunnelState.Connecting or TunnelState.Reconnecting ? "Отменить"
        : connectedOrActive ? "Отключить"
        : client.Status.State == TunnelState.Error ? "Повторить"
        : "Подключить";
      powerButton.Background = StateAccent();
      if (powerLabel is not null) { powerLabel.Text = command; }
      // Disabled while an action runs or the VPN service is unavailable.
      powerButton.IsEnabled = !busy && client.ServiceAvailable;
      AutomationProperties.SetName(powerButton, command + " VPN");
    }
    // The email stays fixed during the code steps, since the code belongs to the address it was
    // sent to.
    if (emailBox is not null) { emailBox.IsEnabled = !busy && mode is not ("register_otp" or "reset_otp"); }
    if (passwordBox is not null) { passwordBox.IsEnabled = !busy; }
    if (codeBox is not null) { codeBox.IsEnabled = !busy; }
    if (activity is not null)
    {
      // The ring spins during an action or while the tunnel is connecting.
      var visible = busy || client.Status.State is TunnelState.Connecting or TunnelState.Reconnecting;
      activity.IsActive = visible;
      activity.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }
  }

  /// <summary>
  /// Draws the signed-out form for the current mode. Every input writes back to email, password or
  /// code on each change, so values survive a redraw.
  /// </summary>
  private void Auth()
  {
    var title = mode switch { "register" => "Создайте аккаунт", "register_otp" => "Подтвердите почту", "reset" => "Восстановление доступа", "reset_otp" => "Новый пароль", _ => "Добро пожаловать" };
    var brand = new StackPanel { Spacing = 16, MaxWidth = 380 };
    brand.Children.Add(Brand());
    brand.Children.Add(Text(title, 28, true));
    brand.Children.Add(MutedText(mode is "register_otp" or "reset_otp"
      ? "Введите шестизначный код из письма. Он действует 10 минут."
      : "Один аккаунт для Windows и Android. Ваши серверы, устройства и подписка — в одном месте.", 15));
    brand.Children.Add(MutedText("Россия и Нидерланды · выбор сервера · фоновое соединение", 13));

    var form = new StackPanel { Spacing = 14, MaxWidth = 400, HorizontalAlignment = HorizontalAlignment.Stretch };
    // The email box starts disabled in the two code steps, matching UpdateState.
    emailBox = new TextBox { Text = email, PlaceholderText = "you@example.com", Height = 44, Padding = new Thickness(12, 10, 12, 10), FontSize = 15, VerticalContentAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(8), IsEnabled = mode is not ("register_otp" or "reset_otp") };
    AutomationProperties.SetAutomationId(emailBox, "login_email");
    AutomationProperties.SetName(emailBox, "Электронная почта");
    emailBox.TextChanged += (_, _) => email = emailBox.Text;
    form.Children.Add(Field("Электронная почта", emailBox));
    if (mode is "register_otp" or "reset_otp")
    {
      codeBox = new TextBox { Text = code, MaxLength = 6, PlaceholderText = "000000", Height = 44, Padding = new Thickness(12, 10, 12, 10), FontSize = 15, VerticalContentAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(8) };
      AutomationProperties.SetAutomationId(codeBox, "otp_code");
      AutomationProperties.SetName(codeBox, "Код из письма");
      codeBox.TextChanged += (_, _) => code = codeBox.Text;
      form.Children.Add(Field("Код из письма", codeBox));
    }
    // The password box appears in login, register and reset_otp, where it holds the new password.
    if (mode is not ("reset" or "register_otp"))
    {
      passwordBox = new PasswordBox { Password = password, MaxLength = 128, Height = 44, Padding = new Thickness(12, 10, 12, 10), FontSize = 15, VerticalContentAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(8), PasswordRevealMode = PasswordRevealMode.Peek };
      AutomationProperties.SetAutomationId(passwordBox, "login_password");
      AutomationProperties.SetName(passwordBox, mode == "reset_otp" ? "Новый пароль" : "Пароль");
      passwordBox.PasswordChanged += (_, _) => password = passwordBox.Password;
      form.Children.Add(Field(mode == "reset_otp" ? "Новый пароль" : "Пароль", passwordBox));
    }
    if (mode == "login")
    {
      var forgot = TextAction("Забыли пароль?", () => SwitchAuth("reset"));
      forgot.HorizontalAlignment = HorizontalAlignment.Right;
      AutomationProperties.SetAutomationId(forgot, "forgot_password");
      var save = new CheckBox { Content = "Сохранить пароль", IsChecked = client.Preferences.SavePassword };
      AutomationProperties.SetAutomationId(save, "save_password");
      // The choice is saved at once; unchecking also deletes any stored credential.
      save.Checked += (_, _) => { client.Preferences = client.Preferences with { SavePassword = true }; client.Preferences.Save(); };
      save.Unchecked += (_, _) => { SavedCredential.Delete(); client.Preferences = client.Preferences with { SavePassword = false }; client.Preferences.Save(); };
      var actions = new ActionRow();
      actions.Children.Add(save);
      actions.Children.Add(forgot);
      form.Children.Add(actions);
    }
    if (mode == "register")
    {
      var accept = new CheckBox { Content = MutedText("Принимаю условия использования и политику обработки данных", 13), IsChecked = consent, HorizontalAlignment = HorizontalAlignment.Stretch };
      AutomationProperties.SetAutomationId(accept, "register_consent");
      accept.Checked += (_, _) => consent = true;
      accept.Unchecked += (_, _) => consent = false;
      form.Children.Add(accept);
    }
    var submitText = mode switch { "register" or "reset" => "Получить код", "register_otp" => "Создать аккаунт", "reset_otp" => "Сохранить пароль", _ => "Войти" };
    // Submitting runs through RunAsync, so a second click while busy is dropped.
    var submit = ActionButton(submitText, () => RunAsync(AuthSubmitAsync), true); submit.HorizontalAlignment = HorizontalAlignment.Stretch; submit.MaxWidth = 400;
    AutomationProperties.SetAutomationId(submit, "login_submit");
    form.Children.Add(submit);
    // Enter in any sign-in box submits; Handled stops the key from being processed further.
    foreach (var input in new Control?[] { emailBox, passwordBox, codeBox })
    {
      if (input is not null)
      {
        input.KeyDown += async (_, args) =>
        {
          if (args.Key != VirtualKey.Enter) { return; }
          args.Handled = true;
          await RunAsync(AuthSubmitAsync);
        };
      }
    }
    activity = new ProgressRing { Width = 20, Height = 20, HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed };
    form.Children.Add(activity);
    // Login offers registration; every other mode offers a way back to login.
    var secondary = mode == "login" ? ActionButton("Создать аккаунт", () => SwitchAuth("register")) : TextAction("Назад ко входу", () => SwitchAuth("login"));
    secondary.HorizontalAlignment = HorizontalAlignment.Stretch; secondary.MaxWidth = 400;
    AutomationProperties.SetAutomationId(secondary, "auth_secondary");
    form.Children.Add(secondary);
    form.Children.Add(LegalLinks());

    // Brand and form sit side by side from a width of 616 (300*2+16) and stack below that.
    var panel = new ResponsivePanel(300);
    panel.Children.Add(brand);
    panel.Children.Add(form);
    var card = Card(panel);
    card.Padding = new Thickness(28);
    card.Margin = new Thickness(0, 8, 0, 0);
    card.MaxWidth = 1040;
    Add(card);
    if (mode == "login")
    {
      var facts = new StackPanel { Spacing = 10, MaxWidth = 1040, Margin = new Thickness(4, 12, 4, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
      facts.Children.Add(Text("Один VPN — на всех ваших устройствах", 18, true));
      facts.Children.Add(MutedText("Подключайтесь к VPN-RZ на Windows и Android. Ваши серверы, устройства и Premium доступны в одном аккаунте.", 14));
      var highlights = new ResponsivePanel(220);
      highlights.Children.Add(MutedText("✓ Быстрое подключение", 13));
      highlights.Children.Add(MutedText("✓ Россия и Нидерланды", 13));
      highlights.Children.Add(MutedText("✓ Защищённое соединение", 13));
      highlights.Children.Add(MutedText("✓ Один аккаунт на всех устройствах", 13));
      facts.Children.Add(highlights);
      facts.Children.Add(MutedText("VPN-RZ работает в фоне и остаётся подключённым после закрытия окна.", 12));
      Add(facts);
    }
  }

  private StackPanel Field(string label, Control input)
  {
    var stack = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Stretch };
    stack.Children.Add(MutedText(label, 13));
    stack.Children.Add(input);
    return stack;
  }

  /// <summary>
  /// Keeps typed values, drops the code and any open notice, then redraws the form for the new
  /// mode.
  /// </summary>
  private Task SwitchAuth(string target)
  {
    CaptureAuth();
    mode = target;
    code = "";
    notice.IsOpen = false;
    Render();
    return Task.CompletedTask;
  }

  private async Task AuthSubmitAsync()
  {
    // Kept apart from password, which UpdateState clears as soon as the new session is seen.
    var typedPassword = password;
    if (mode == "login")
    {
      // A full device limit lets the user pick one of the account's devices to replace; a cancel
      // there leaves the user signed out.
      try { await client.LoginAsync(email.Trim(), typedPassword); }
      catch (VpnApiException error) when (error.StatusCode == System.Net.HttpStatusCode.Conflict && S(error.Detail, "code") == "device_limit")
      {
        // A null id from the replacement dialog ends the submit quietly; otherwise login is
        // retried with the chosen device id.
        if (await ChooseReplacementAsync(F(error.Detail, "devices")) is not { } replacement) { return; }
        await client.LoginAsync(email.Trim(), typedPassword, replacement);
      }
      // Reached only when login did not throw; the SavePassword preference goes along with the
      // pair.
      SavedCredential.Write(email, typedPassword, client.Preferences.SavePassword);
    }
    else if (mode == "register")
    {
      if (!consent) { throw new UserError("Подтвердите условия использования и политику данных."); }
      // The returned challenge is kept for VerifyRegistrationAsync in the next step.
      challenge = await client.RegisterAsync(email.Trim(), password, true);
      mode = "register_otp";
      Render();
      Alert("Код подтверждения отправлен на " + email.Trim() + ".", false);
    }
    else if (mode == "reset")
    {
      challenge = await client.RequestPasswordResetAsync(email.Trim());
      mode = "reset_otp";
      Render();
      Alert("Код восстановления отправлен на " + email.Trim() + ".", false);
    }
    else if (mode == "register_otp")
    {
      // Sends the challenge from the register step together with the typed code.
      await client.VerifyRegistrationAsync(email.Trim(), challenge, code.Trim());
      SavedCredential.Write(email, typedPassword, client.Preferences.SavePassword);
      // Returns the form to login mode for the next time the signed-out form is drawn.
      mode = "login"; password = "";
    }
    else
    {
      // Completes the reset with the new password, which is then passed on as the credential to
      // keep.
      await client.CompletePasswordResetAsync(email.Trim(), challenge, code.Trim(), password);
      SavedCredential.Write(email, password, client.Preferences.SavePassword);
      mode = "login"; code = "";
      Render();
    }
  }

  /// <summary>
  /// Builds the dashboard: connection hero with power button, current server, subscription, elapsed
  /// time, traffic and server status. It stores the live text blocks and power controls in fields
  /// so UpdateState can refresh them without a rebuild.
  /// </summary>
  private void Home()
  {
    var status = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
    var statusPanel = new StackPanel { Spacing = 8 };
    statusPanel.Children.Add(Eyebrow("СОЕДИНЕНИЕ"));
    statusText = Text(TrayIcon.StateText(client.Status.State), 32, true);
    AutomationProperties.SetAutomationId(statusText, "status_label");
    statusPanel.Children.Add(statusText);
    var stateRow = new Grid { ColumnSpacing = 9 };
    stateRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    stateRow.ColumnDefinitions.Add(new ColumnDefinition());
    activity = new ProgressRing { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
    stateCaption = MutedText(StateCaption(), 14); stateCaption.VerticalAlignment = VerticalAlignment.Center;
    stateRow.Children.Add(activity); Grid.SetColumn(stateCaption, 1); stateRow.Children.Add(stateCaption);
    status.Children.Add(stateRow);
    status.Children.Add(MutedText("Закрытие окна не отключает активное VPN-соединение.", 13));
    powerButton = new Button { Width = 140, Height = 140, CornerRadius = new CornerRadius(70), Background = StateAccent(), Foreground = Cream, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, BorderThickness = new Thickness(0) };
    AutomationProperties.SetAutomationId(powerButton, "connect_button");
    powerLabel = Text("Подключить", 16, true); powerLabel.Foreground = Cream; powerLabel.HorizontalAlignment = HorizontalAlignment.Center;
    powerButton.Content = new StackPanel { Spacing = 9, HorizontalAlignment = HorizontalAlignment.Center, Children = { new FontIcon { Glyph = "\uE7E8", FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = 36 }, powerLabel } };
    // The state at click time decides the action: connected or connecting means disconnect,
    // including cancelling a connect; anything else means connect.
    powerButton.Click += async (_, _) =>
    {
      await RunAsync(() => client.Status.State is TunnelState.Connected or TunnelState.Connecting or TunnelState.Reconnecting
        ? client.DisconnectAsync()
        : client.ConnectAsync());
    };
    powerHalo = new Border { Width = 172, Height = 172, Padding = new Thickness(16), Background = StateSurface(), CornerRadius = new CornerRadius(86), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = powerButton };
    var currentConnection = new Grid { ColumnSpacing = 24, RowSpacing = 16 };
    currentConnection.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    currentConnection.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    currentConnection.ColumnDefinitions.Add(new ColumnDefinition());
    currentConnection.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(172) });
    currentConnection.Children.Add(statusPanel);
    Grid.SetRow(status, 1); Grid.SetRowSpan(powerHalo, 2); Grid.SetColumn(powerHalo, 1);
    currentConnection.Children.Add(status);
    currentConnection.Children.Add(powerHalo);
    var heroCard = Card(currentConnection);
    heroCard.Padding = new Thickness(20);
    heroCard.Background = Dark ? Brush("17382D") : Brush("FAFCF8");
    heroCard.BorderBrush = Dark ? Brush("406650") : Brush("C8D8CC");

    serverText = SingleLine(ServerName(client.Preferences.Server), 20, true);
    var current = new Grid { ColumnSpacing = 18 };
    current.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    current.ColumnDefinitions.Add(new ColumnDefinition());
    current.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    var mark = ServerMark(client.Preferences.Server); mark.VerticalAlignment = VerticalAlignment.Center;
    Grid.SetColumn(mark, 0); current.Children.Add(mark);
    var currentText = new StackPanel { Spacing = 4 };
    currentText.Children.Add(Eyebrow("ТЕКУЩИЙ СЕРВЕР"));
    currentText.Children.Add(serverText);
    currentText.Children.Add(MutedText(ServerDescription(client.Preferences.Server), 13));
    Grid.SetColumn(currentText, 1); current.Children.Add(currentText);
    var choose = ActionButton("Выбрать", () => Go("servers"), false); choose.Width = 108; choose.VerticalAlignment = VerticalAlignment.Center;
    Grid.SetColumn(choose, 2); current.Children.Add(choose);
    var currentCard = Card(current);

    // Placeholders; UpdateState overwrites them at the end of Render.
    elapsedText = Text("00:00:00", 23, true);
    trafficText = Text("↓ 0 Б   ↑ 0 Б", 20, true);
    var elapsedCard = Card(new StackPanel { Spacing = 5, Children = { Eyebrow("ВРЕМЯ"), elapsedText, MutedText("Текущее соединение", 13) } });
    var trafficCard = Card(new StackPanel { Spacing = 5, Children = { Eyebrow("ТРАФИК"), trafficText, MutedText("Получено и отправлено", 13) } });
    pingText = Text("—", 20, true);
    // Three outcomes: available, unknown when the server is missing from the list, or unavailable.
    var server = Rows(client.Servers).FirstOrDefault(item => S(item, "name") == client.Preferences.Server);
    var serverCard = Card(new StackPanel
    {
      Spacing = 8,
      Children =
      {
        Eyebrow("СЕРВЕР И СЕТЬ"), Text(B(server, "available") ? "Сервер доступен" : server.ValueKind == JsonValueKind.Undefined ? "Статус сервера неизвестен" : "Сервер недоступен", 18, true),
        MutedText("Задержка при последнем подключении", 13), pingText,
        TextAction("Список серверов", () => Go("servers")),
      },
    });
    // The add order matters, because DashboardPanel places children by index 0 to 5.
    var dashboard = new DashboardPanel();
    dashboard.Children.Add(heroCard);
    dashboard.Children.Add(currentCard);
    dashboard.Children.Add(SubscriptionCard());
    dashboard.Children.Add(elapsedCard);
    dashboard.Children.Add(trafficCard);
    dashboard.Children.Add(serverCard);
    Add(dashboard);
    // Shown below the dashboard when the VPN service cannot be reached.
    if (!client.ServiceAvailable)
    {
      var unavailable = Card(new StackPanel { Spacing = 7, Children = { Text("Служба VPN-RZ недоступна", 18, true), MutedText("Перезапустите приложение или переустановите VPN-RZ.", 14) } });
      unavailable.Background = Dark ? Brush("402927") : Brush("F8EAE8");
      unavailable.BorderBrush = Dark ? Brush("7A4E49") : Brush("E2B9B4");
      Add(unavailable);
    }
  }

  /// <summary>
  /// Places Home's six cards by index, so it expects exactly that child order; it indexes children
  /// 0 to 5 directly.
  /// </summary>
  private sealed class DashboardPanel : Panel
  {
    private readonly List<Rect> positions = [];

    protected override Size MeasureOverride(Size availableSize)
    {
      void Place(int index, double left, double top, double width, double height) => positions[index] = new Rect(left, top, width, height);

      // An unbounded width is measured as 1000.
      var width = double.IsInfinity(availableSize.Width) ? 1000 : Math.Max(0, availableSize.Width);
      positions.Clear();
      for (var i = 0; i < Children.Count; i++)
      {
        positions.Add(default);
      }

      // Wide layout: hero and current server on the left at two thirds of the width. For example,
      // width 1216 gives hero 800, right column 400 and snapshot cards 392 each.
      if (width >= 856)
      {
        var hero = Math.Round((width - 16) * 2 / 3);
        var right = width - hero - 16;
        var halfWidth = (hero - 16) / 2;
        // The first row takes the taller of the hero and the subscription card, and both are
        // placed at that height.
        var leftTop = Math.Max(Measure(0, hero), Measure(2, right));
        Place(0, 0, 0, hero, leftTop);
        Place(2, hero + 16, 0, right, leftTop);

        var current = Measure(1, hero);
        var snapshotRow = Math.Max(Measure(3, halfWidth), Measure(4, halfWidth));
        var serverHeight = Measure(5, right);
        // The current-server card is stretched so the left column ends level with the server card.
        // E.g. current 100, snapshots 120, server 300 gives 300-16-120 = 164.
        var rightBottom = Math.Max(current + 16 + snapshotRow, serverHeight);
        current += rightBottom - current - 16 - snapshotRow;
        Place(1, 0, leftTop + 16, hero, current);
        Place(3, 0, leftTop + current + 32, halfWidth, snapshotRow);
        Place(4, halfWidth + 16, leftTop + current + 32, halfWidth, snapshotRow);
        Place(5, hero + 16, leftTop + 16, right, rightBottom);
        return new Size(width, leftTop + 16 + rightBottom);
      }

      // Narrower layouts stack the hero, current server and subscription cards at full width.
      var y = 0.0;
      foreach (var index in new[] { 0, 1, 2 })
      {
        var height = Measure(index, width);
        Place(index, 0, y, width, height);
        y += height + 16;
      }

      // From 436 (two 210 columns plus the gap) the time and traffic cards share a row; below that
      // they stack.
      if (width >= 436)
      {
        var columnWidth = (width - 16) / 2;
        var rowHeight = Math.Max(Measure(3, columnWidth), Measure(4, columnWidth));
        Place(3, 0, y, columnWidth, rowHeight);
        Place(4, columnWidth + 16, y, columnWidth, rowHeight);
        y += rowHeight + 16;
      }
      else
      {
        foreach (var index in new[] { 3, 4 })
        {
          var height = Measure(index, width);
          Place(index, 0, y, width, height);
          y += height + 16;
        }
      }

      var serverCardHeight = Measure(5, width);
      Place(5, 0, y, width, serverCardHeight);
      return new Size(width, y + serverCardHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
      // Arrange reuses the rectangles computed in measure.
      for (var index = 0; index < Children.Count; index++)
      {
        Children[index].Arrange(positions[index]);
      }

      return finalSize;
    }

    /// <summary>
    /// Measures with unbounded height and returns the height the child wants at that width.
    /// </summary>
    private double Measure(int index, double width)
    {
      Children[index].Measure(new Size(width, double.PositiveInfinity));
      return Children[index].DesiredSize.Height;
    }
  }

  private StackPanel Brand()
  {
    var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
    row.Children.Add(BrandMark(48));
    row.Children.Add(Text("VPN-RZ", 25, true));
    return row;
  }

  /// <summary>
  /// The logo is loaded from the SVG in the app's Assets folder and scaled uniformly.
  /// </summary>
  private static FrameworkElement BrandMark(double size) => new Image
  {
    Width = size,
    Height = size,
    Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
    Source = new SvgImageSource(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "VPN-RZ.svg"))),
  };

  private ActionRow LegalLinks()
  {
    var links = new ActionRow();
    links.Children.Add(TextAction("Условия", () => Web("https://service.example/agreement.html")));
    links.Children.Add(TextAction("Политика данных", () => Web("https://service.example/privacy.html")));
    return links;
  }

  /// <summary>
  /// Flows children left to right and wraps when the next one would pass the width; a child alone
  /// on a row never wraps and is capped at the width.
  /// </summary>
  private sealed class ActionRow : Panel
  {
    private readonly List<Rect> positions = [];
    private const double Gap = 10;

    protected override Size MeasureOverride(Size availableSize)
    {
      positions.Clear();
      // An unbounded width is treated as 640.
      var width = double.IsInfinity(availableSize.Width) ? 640 : Math.Max(0, availableSize.Width);
      var x = 0.0;
      var y = 0.0;
      var rowHeight = 0.0;
      var rowWidth = 0.0;
      foreach (UIElement child in Children)
      {
        child.Measure(new Size(width, double.PositiveInfinity));
        var desired = child.DesiredSize;
        // E.g. width 300 with children of 200 and 150: the second would start at 210 and end at
        // 360, so it moves to a new row.
        if (x > 0 && x + desired.Width > width)
        {
          y += rowHeight + Gap;
          x = 0;
          rowHeight = 0;
        }

        positions.Add(new Rect(x, y, Math.Min(width, desired.Width), desired.Height));
        rowWidth = Math.Max(rowWidth, x + desired.Width);
        rowHeight = Math.Max(rowHeight, desired.Height);
        x += desired.Width + Gap;
      }

      // Reports the widest row, capped at the available width, and the total height.
      return new Size(Math.Min(width, rowWidth), y + rowHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
      // Both counts are checked, in case the children change between measure and arrange.
      for (var index = 0; index < Children.Count && index < positions.Count; index++)
      {
        Children[index].Arrange(positions[index]);
      }

      return finalSize;
    }
  }

  /// <summary>
  /// An ActionButton restyled as a borderless link with a transparent background.
  /// </summary>
  private Button TextAction(string label, Func<Task> action)
  {
    var button = ActionButton(label, action);
    button.Padding = new Thickness(0, 4, 0, 4); button.MinHeight = 32;
    button.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
    button.BorderThickness = new Thickness(0); button.Foreground = MutedInk;
    return button;
  }

  /// <summary>
  /// Replaces any earlier predicate for the button and applies the new one right away.
  /// </summary>
  private void SetAvailability(Button button, Func<bool> allowed)
  {
    commands.RemoveAll(command => command.Button == button);
    commands.Add((button, allowed));
    button.IsEnabled = button != activeCommand && allowed();
  }

  /// <summary>
  /// Shell execution opens the URL with the default handler, usually the browser.
  /// </summary>
  private static Task Web(string url)
  {
    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    return Task.CompletedTask;
  }

  /// <summary>
  /// Builds a styled button that runs action once per click, ignoring clicks while busy or while
  /// another ActionButton runs.
  /// </summary>
  private Button ActionButton(string label, Func<Task> action, bool primary = false)
  {
    var button = new Button
    {
      Content = new TextBlock { Text = label, TextTrimming = TextTrimming.CharacterEllipsis },
      HorizontalAlignment = HorizontalAlignment.Left,
      MaxWidth = 320,
      Padding = new Thickness(16, 10, 16, 10),
      MinHeight = 44,
      CornerRadius = new CornerRadius(8),
      Background = primary ? Forest : Soft,
      Foreground = primary ? Cream : Ink,
      BorderBrush = primary ? Forest : Line,
      BorderThickness = new Thickness(1),
      FontWeight = new FontWeight { Weight = 600 },
    };
    // Starts with an always-true predicate; callers can replace it through SetAvailability.
    SetAvailability(button, () => true);
    button.Click += async (_, _) =>
    {
      if (busy || activeCommand is not null) { return; }
      activeCommand = button;
      button.IsEnabled = false;
      try { await action(); }
      finally
      {
        activeCommand = null;
        var command = commands.FirstOrDefault(entry => entry.Button == button);
        // If a Render has since emptied commands, the lookup yields a default entry with a null
        // predicate, and the button is simply enabled.
        button.IsEnabled = command.Allowed?.Invoke() ?? true;
      }
    };
    return button;
  }

  /// <summary>
  /// Not registered in commands and has no busy check, so its action must guard itself, as RunAsync
  /// does.
  /// </summary>
  private Button DangerButton(string label, Func<Task> action)
  {
    var button = new Button
    {
      Content = label,
      HorizontalAlignment = HorizontalAlignment.Left,
      MaxWidth = 320,
      Padding = new Thickness(16, 10, 16, 10),
      MinHeight = 44,
      CornerRadius = new CornerRadius(8),
      Background = Dark ? Brush("3E2927") : Brush("F7E8E6"),
      Foreground = Dark ? Brush("F0C7C3") : Brush("8A3E38"),
      BorderBrush = Dark ? Brush("714844") : Brush("DFB6B1"),
      BorderThickness = new Thickness(1),
      FontWeight = new FontWeight { Weight = 600 },
    };
    button.Click += async (_, _) => await action();
    return button;
  }

  /// <summary>
  /// The two elements sit side by side from a width of 436 and stack below that.
  /// </summary>
  private static ResponsivePanel Pair(FrameworkElement first, FrameworkElement second)
  {
    var panel = new ResponsivePanel(210);
    panel.Children.Add(first);
    panel.Children.Add(second);
    return panel;
  }

  /// <summary>
  /// Trimmed to a single line; the tooltip carries the full text.
  /// </summary>
  private TextBlock SingleLine(string text, double size, bool bold = false)
  {
    var block = Text(text, size, bold);
    block.TextWrapping = TextWrapping.NoWrap;
    block.TextTrimming = TextTrimming.CharacterEllipsis;
    Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(block, text);
    return block;
  }

  /// <summary>
  /// The colour is fixed when the block is created, so a theme change needs a Render to take
  /// effect.
  /// </summary>
  private TextBlock Text(string text, double size, bool bold = false) => new()
  {
    Text = text,
    FontSize = size,
    TextWrapping = TextWrapping.Wrap,
    Foreground = Ink,
    FontWeight = new FontWeight { Weight = (ushort)(bold ? 600 : 400) },
  };
  private TextBlock MutedText(string text, double size) => new()
  {
    Text = text,
    FontSize = size,
    TextWrapping = TextWrapping.Wrap,
    Foreground = MutedInk,
  };
  private TextBlock Eyebrow(string text) => new()
  {
    Text = text,
    FontSize = 12,
    CharacterSpacing = 120,
    Foreground = MutedInk,
    FontWeight = new FontWeight { Weight = 700 },
  };
  /// <summary>
  /// The standard rounded card used by every page.
  /// </summary>
  private Border Card(UIElement child) => new()
  {
    Background = Paper,
    BorderBrush = Line,
    BorderThickness = new Thickness(1),
    CornerRadius = new CornerRadius(16),
    Padding = new Thickness(20),
    Child = child,
  };

  private FrameworkElement ServerMark(string name)
  {
    var icon = new FontIcon { Glyph = "\uE774", FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = 24 };
    icon.Foreground = MutedInk;
    return icon;
  }

  private static string ServerDescription(string name) => name switch
  {
    "VPN-RZ-RU-AUTO" => "Россия · автоматический резерв",
    "VPN-RZ-NL-1" => "Выбранная локация",
    _ => "Автоматический выбор доступной локации",
  };

  private Border Pill(string label, SolidColorBrush background, SolidColorBrush foreground) => new()
  {
    Background = background,
    CornerRadius = new CornerRadius(6),
    Padding = new Thickness(10, 5, 10, 5),
    Child = new TextBlock { Text = label, Foreground = foreground, FontSize = 11, CharacterSpacing = 70, FontWeight = new FontWeight { Weight = 700 } },
  };

  private SolidColorBrush StateAccent() => StateAccent(client.Status.State);
  /// <summary>
  /// Each state maps to a dark and a light shade; Disconnected and any other state use Forest.
  /// </summary>
  private SolidColorBrush StateAccent(TunnelState state) => state switch
  {
    TunnelState.Connected => Brush(Dark ? "5D9876" : "2F6B4F"),
    TunnelState.Connecting or TunnelState.Reconnecting => Brush(Dark ? "B78950" : "93622F"),
    TunnelState.Error => Brush(Dark ? "C77870" : "96483F"),
    _ => Forest,
  };

  private SolidColorBrush StateSurface() => StateSurface(client.Status.State);
  /// <summary>
  /// Surface tints per state; Soft is the fallback.
  /// </summary>
  private SolidColorBrush StateSurface(TunnelState state) => state switch
  {
    TunnelState.Connected => Dark ? Brush("234638") : Brush("E7F0E9"),
    TunnelState.Connecting or TunnelState.Reconnecting => Dark ? Brush("463822") : Brush("F4E9D9"),
    TunnelState.Error => Dark ? Brush("472C29") : Brush("F6E6E3"),
    _ => Soft,
  };

  private SolidColorBrush StateInk() => StateInk(client.Status.State);
  /// <summary>
  /// Text colours per state; Ink is the fallback.
  /// </summary>
  private SolidColorBrush StateInk(TunnelState state) => state switch
  {
    TunnelState.Connected => Dark ? Brush("CBE4D4") : Brush("244E3E"),
    TunnelState.Connecting or TunnelState.Reconnecting => Dark ? Brush("F1D8B8") : Brush("7A5126"),
    TunnelState.Error => Dark ? Brush("F0C2BD") : Brush("873E37"),
    _ => Ink,
  };

  private string StateCaption() => client.Status.State switch
  {
    TunnelState.Connected => "Все приложения защищены",
    TunnelState.Connecting => "Создаём защищённое соединение",
    TunnelState.Reconnecting => "Восстанавливаем соединение",
    TunnelState.Error => "Подключение не удалось — можно повторить",
    _ => "VPN сейчас выключен",
  };

  /// <summary>
  /// Appends to the page being built by Render.
  /// </summary>
  private void Add(UIElement element) => pageContent.Children.Add(element);
  /// <summary>
  /// Reads "RRGGBB" as three hex bytes with full opacity, e.g. "0A0B0C" gives 10, 11, 12. A string
  /// shorter than six characters throws.
  /// </summary>
  private static SolidColorBrush Brush(string value) => new(Color.FromArgb(255, Convert.ToByte(value[..2], 16), Convert.ToByte(value[2..4], 16), Convert.ToByte(value[4..6], 16)));
  /// <summary>
  /// Any name other than the two listed, including "VPN-RZ-BEST", is shown as the best-server
  /// label.
  /// </summary>
  private static string ServerName(string name) => name switch { "VPN-RZ-RU-AUTO" => "Россия", "VPN-RZ-NL-1" => "Нидерланды", _ => "Лучший сервер" };
  private static string ServerCode(string name) => name switch { "VPN-RZ-RU-AUTO" => "RU", "VPN-RZ-NL-1" => "NL", _ => "AUTO" };
  /// <summary>
  /// Matches without regard to case; an unknown platform is shown as given.
  /// </summary>
  private static string PlatformName(string name) => name.ToLowerInvariant() switch { "windows" => "Windows", "android" => "Android", _ => name };
  // Binary units are the familiar data-usage units people expect on devices.
  private static string Bytes(long value) => value switch { < 1024 => value + " Б", < 1024 * 1024 => (value / 1024.0).ToString("0.0") + " КБ", _ => (value / 1048576.0).ToString("0.0") + " МБ" };
  /// <summary>
  /// An unparsable value becomes a dash.
  /// </summary>
  private static string Date(string value) => DateTimeOffset.TryParse(value, out var parsed) ? parsed.ToLocalTime().ToString("dd.MM.yyyy") : "—";
  /// <summary>
  /// Returns a default (Undefined) element when data is not an object or lacks the property, so
  /// calls can be chained without checks.
  /// </summary>
  private static JsonElement F(JsonElement data, string name) => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(name, out var value) ? value : default;
  /// <summary>
  /// Non-string or missing values give "".
  /// </summary>
  private static string S(JsonElement data, string name) => F(data, name).ValueKind == JsonValueKind.String ? F(data, name).GetString()! : "";
  /// <summary>
  /// True only for a JSON true; the string "true" and 1 both give false.
  /// </summary>
  private static bool B(JsonElement data, string name) => F(data, name).ValueKind == JsonValueKind.True;
  /// <summary>
  /// Gives 0 for missing, non-number or non-Int32 values, e.g. 2.5 or a number too large for an
  /// int.
  /// </summary>
  private static int N(JsonElement data, string name) => F(data, name).ValueKind == JsonValueKind.Number && F(data, name).TryGetInt32(out var value) ? value : 0;
  /// <summary>
  /// Anything but an array yields no rows.
  /// </summary>
  private static IEnumerable<JsonElement> Rows(JsonElement data) => data.ValueKind == JsonValueKind.Array ? data.EnumerateArray() : [];

  /// <summary>
  /// RunAsync shows a UserError's message unchanged, unlike other exceptions.
  /// </summary>
  private sealed class UserError(string message) : Exception(message);
}
