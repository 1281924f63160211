/*
 * Builds the signed-in pages other than Home (servers, account, devices, Premium and settings) and
 * runs the update check. Each page method appends new controls to pageContent through Add. It
 * reads the client's JSON through the F, S, B, N and Rows helpers, which give empty, false or zero
 * values instead of throwing on missing fields. Actions run through RunAsync, and most call Render
 * afterwards so the page is redrawn from the updated client state. Buttons whose use depends on
 * client data register a predicate with SetAvailability, and UpdateState checks it again later.
 */
using System.Net;
using System.Text.Json;
using Microsoft.UI.Dispatching;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using WELVITIA.Core;
using WELVITIA.Tunnel;

namespace WELVITIA.App;

public sealed partial class MainWindow
{
  private void Servers()
  {
    Add(Eyebrow("СЕРВЕРЫ")); Add(Text("Серверы", 28, true));
    Add(MutedText("«Лучший сервер» выбирает доступную точку автоматически. Россия использует резервирование между узлами.", 15));
    // The three fixed cards are still drawn after a failed load; each then finds no matching row
    // and shows as unavailable.
    if (client.Servers.ValueKind != JsonValueKind.Array)
    {
      Add(MutedText("Не удалось загрузить серверы. Проверьте интернет и обновите список.", 15));
    }
    // Up to three columns, each at least 320 wide; ResponsivePanel chooses the count from the
    // width.
    var cards = new ResponsivePanel(320, 3);
    // The cards come from these three fixed names, so a server the API returns under any other
    // name gets no card.
    foreach (var name in new[] { "VPN-RZ-BEST", "VPN-RZ-RU-AUTO", "VPN-RZ-NL-1" })
    {
      // A name missing from the list yields a default JsonElement, for which B returns false, so
      // the card reads as unavailable.
      var server = Rows(client.Servers).FirstOrDefault(item => S(item, "name") == name);
      var available = B(server, "available");
      var selected = name == client.Preferences.Server;
      var header = new Grid { ColumnSpacing = 14 };
      header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      header.ColumnDefinitions.Add(new ColumnDefinition());
      var mark = ServerMark(name); mark.VerticalAlignment = VerticalAlignment.Center;
      header.Children.Add(mark);
      var title = SingleLine(ServerName(name), 20, true); title.VerticalAlignment = VerticalAlignment.Center;
      Grid.SetColumn(title, 1); header.Children.Add(title);
      var description = name switch
      {
        "VPN-RZ-RU-AUTO" => "Россия с автоматическим резервированием между узлами.",
        "VPN-RZ-NL-1" => "Подключение через сервер в Нидерландах.",
        _ => "Автоматический выбор доступной точки подключения.",
      };
      var status = new Grid { ColumnSpacing = 10 };
      status.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      status.ColumnDefinitions.Add(new ColumnDefinition());
      // The selected server always shows as selected in the connected colours, even if the API
      // marks it unavailable.
      status.Children.Add(Pill(
        selected ? "Выбран" : available ? "Доступен" : "Недоступен",
        selected || available ? StateSurface(TunnelState.Connected) : Soft,
        selected || available ? StateInk(TunnelState.Connected) : MutedInk));
      // Only the selected card shows client.PingMilliseconds; every other card, and the selected
      // one without a value, shows a dash.
      var ping = SingleLine(selected && client.PingMilliseconds is { } milliseconds ? "Ping " + milliseconds + " мс" : "Ping —", 13, false);
      ping.Foreground = MutedInk; ping.VerticalAlignment = VerticalAlignment.Center;
      Grid.SetColumn(ping, 1); status.Children.Add(ping);
      // The third argument is the primary flag, so only the chosen server's button gets the dark
      // primary style. After SelectServerAsync the page is redrawn so the pills follow
      // client.Preferences.Server.
      var choose = ActionButton(selected ? "Выбран" : "Выбрать", () => RunAsync(async () => { await client.SelectServerAsync(name); Render(); }), selected);
      AutomationProperties.SetAutomationId(choose, "server_" + name);
      // UpdateState checks this predicate again, so the button works only for an available server
      // that is not already chosen.
      SetAvailability(choose, () => available && name != client.Preferences.Server);
      choose.Width = 108;
      var body = new Grid { RowSpacing = 16 };
      body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      body.RowDefinitions.Add(new RowDefinition());
      body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      var text = MutedText(description, 14);
      body.Children.Add(header);
      Grid.SetRow(text, 1); body.Children.Add(text);
      var footer = new Grid { ColumnSpacing = 14 };
      footer.ColumnDefinitions.Add(new ColumnDefinition());
      footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      status.VerticalAlignment = VerticalAlignment.Center;
      choose.VerticalAlignment = VerticalAlignment.Center;
      footer.Children.Add(status);
      Grid.SetColumn(choose, 1); footer.Children.Add(choose);
      Grid.SetRow(footer, 2); body.Children.Add(footer);
      var card = Card(body);
      // Highlights the chosen card with a tinted background and a thicker border in both light and
      // dark themes.
      if (selected)
      {
        card.Background = Dark ? Brush("1D3C30") : Brush("F3F8F3");
        card.BorderBrush = Dark ? Brush("5A806A") : Brush("9EB8A5");
        card.BorderThickness = new Thickness(1.5);
      }
      cards.Children.Add(card);
    }
    Add(cards);
    // Refreshing through the client and then calling Render rebuilds every card from the new list.
    Add(ActionButton("Обновить список", () => RunAsync(async () => { await client.RefreshAsync(); Render(); }), false));
  }

  /// <summary>
  /// Premium means any plan string that starts with "premium" in any case, e.g. "Premium_Year"; a
  /// missing subscription or plan gives "" and so reads as free.
  /// </summary>
  private bool HasPremium => S(F(client.Account, "subscription"), "plan").StartsWith("premium", StringComparison.OrdinalIgnoreCase);

  private string SubscriptionDetail()
  {
    // Before the account loads, HasPremium would treat the empty account as free, so a loading
    // text comes first.
    if (!client.AccountLoaded)
    {
      return "Обновляем данные аккаунта…";
    }
    var subscription = F(client.Account, "subscription");
    if (!HasPremium)
    {
      return "Базовый доступ · одно устройство";
    }
    if (B(subscription, "lifetime"))
    {
      return "Бессрочная подписка";
    }
    // A parsable expires_at is shown in local time as day.month.year; a missing or unparsable
    // value falls back to a plain "active" text.
    return DateTimeOffset.TryParse(S(subscription, "expires_at"), out var expires)
      ? "Действует до " + expires.ToLocalTime().ToString("dd.MM.yyyy")
      : "Подписка активна";
  }

  private Border SubscriptionCard()
  {
    var subscription = new StackPanel { Spacing = 10 };
    subscription.Children.Add(Eyebrow("ВАШ ТАРИФ"));
    // Three states: loading, Premium or FREE, chosen in that order.
    subscription.Children.Add(Text(client.AccountLoaded ? HasPremium ? "Premium" : "FREE" : "Загрузка…", 25, true));
    subscription.Children.Add(MutedText(SubscriptionDetail(), 14));
    // Only free accounts get the primary style; both cases lead to the Premium page.
    var open = ActionButton(HasPremium ? "Управлять Premium" : "Получить Premium", () => Go("premium"), !HasPremium);
    AutomationProperties.SetAutomationId(open, "home_premium");
    // Keeps the button disabled until the account has loaded; UpdateState checks this again on
    // each run.
    SetAvailability(open, () => client.AccountLoaded);
    subscription.Children.Add(open);
    return Card(subscription);
  }

  private void Account()
  {
    Add(Eyebrow("АККАУНТ")); Add(Text("Ваш профиль", 28, true));
    var profile = new StackPanel { Spacing = 14 };
    profile.Children.Add(Brand());
    profile.Children.Add(MutedText("Электронная почта", 13));
    profile.Children.Add(SingleLine(client.Session?.Email ?? "", 20, true));
    profile.Children.Add(MutedText("Один аккаунт для Android и Windows.", 14));
    // Sign-out runs inside RunAsync, so busy stays set while the confirmation dialog is open.
    profile.Children.Add(DangerButton("Выйти из аккаунта", () => RunAsync(async () =>
    {
      var confirmation = new ContentDialog
      {
        Title = "Выйти из аккаунта?",
        Content = "VPN будет отключён. Ключи этого устройства сохранятся для следующего входа.",
        PrimaryButtonText = "Выйти",
        CloseButtonText = "Отмена",
        DefaultButton = ContentDialogButton.Close,
        XamlRoot = root.XamlRoot,
      };
      // Any result other than the primary button, including closing the dialog, leaves the session
      // and stored credentials untouched.
      if (await confirmation.ShowAsync() != ContentDialogResult.Primary)
      {
        return;
      }
      // The stored credential is deleted before logout, so it is gone even if LogoutAsync then
      // throws.
      SavedCredential.Delete();
      await client.LogoutAsync();
    })));
    var subscription = new StackPanel { Spacing = 16 };
    subscription.Children.Add(SubscriptionCard());
    // N gives 0 for missing counts, so an account without device data reads "0 of 0".
    var devices = F(client.Account, "devices");
    subscription.Children.Add(Card(new StackPanel
    {
      Spacing = 10,
      Children =
      {
        Text("Ваши устройства", 20, true),
        MutedText("Активно " + N(devices, "active") + " из " + N(devices, "limit"), 14),
        MutedText("Посмотрите активные устройства или отключите доступ на тех, которыми больше не пользуетесь.", 14),
        ActionButton("Управлять устройствами", () => Go("devices"), false),
      },
    }));
    var profileCard = Card(profile);
    profileCard.VerticalAlignment = VerticalAlignment.Top;
    // Two columns of at least 340 each when the width allows; otherwise the profile and
    // subscription stack vertically.
    var layout = new ResponsivePanel(340);
    layout.MaxWidth = 1240;
    layout.Children.Add(profileCard);
    layout.Children.Add(subscription);
    Add(layout);
    Add(ActionButton("Обновить профиль", () => RunAsync(async () => { await client.RefreshAsync(); Render(); }), false));
  }

  private void Devices()
  {
    Add(Eyebrow("АККАУНТ / УСТРОЙСТВА")); Add(Text("Ваши устройства", 28, true));
    // The counts come from the account record and the cards from client.Devices; missing counts
    // read as 0.
    var data = F(client.Account, "devices");
    Add(MutedText("Активно " + N(data, "active") + " из " + N(data, "limit") + ". Удаление отключает VPN-доступ на выбранном устройстве.", 14));
    var cards = new ResponsivePanel(300, 3);
    cards.MaxWidth = 1240;
    foreach (var row in Rows(client.Devices))
    {
      var id = S(row, "id");
      var current = B(row, "current");
      // A blank or missing name falls back to a generic device label.
      var name = string.IsNullOrWhiteSpace(S(row, "name")) ? "Устройство" : S(row, "name");
      var panel = new StackPanel { Spacing = 10 };
      var top = new Grid { ColumnSpacing = 12 };
      top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      top.ColumnDefinitions.Add(new ColumnDefinition());
      // Only the exact string "windows" gets the desktop glyph; any other platform, including
      // other casings, gets the second glyph.
      top.Children.Add(new FontIcon { Glyph = S(row, "platform") == "windows" ? "\uE7F4" : "\uE8EA", FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = 24, Foreground = MutedInk });
      var title = new StackPanel { Spacing = 4 };
      title.Children.Add(SingleLine(name, 18, true));
      title.Children.Add(MutedText(PlatformName(S(row, "platform")), 13));
      Grid.SetColumn(title, 1); top.Children.Add(title);
      panel.Children.Add(top);
      // The device flagged current gets a distinct label, and the connected-state ink below.
      var badge = MutedText(current ? "Это устройство · текущий вход" : "Активное устройство", 13);
      if (current) { badge.Foreground = StateInk(TunnelState.Connected); }
      panel.Children.Add(badge);
      // Timestamps that fail to parse are left out rather than shown as a dash.
      if (DateTimeOffset.TryParse(S(row, "last_activity_at"), out var lastActivity))
      {
        panel.Children.Add(MutedText("Последняя активность: " + lastActivity.ToLocalTime().ToString("dd.MM.yyyy HH:mm"), 13));
      }
      if (DateTimeOffset.TryParse(S(row, "created_at"), out var created))
      {
        panel.Children.Add(MutedText("Добавлено " + created.ToLocalTime().ToString("dd.MM.yyyy"), 13));
      }
      // DangerButton has no busy check of its own; RunAsync drops the click while another action
      // is running.
      var remove = DangerButton(current ? "Удалить и выйти" : "Удалить", async () => await RunAsync(async () =>
      {
        var confirmation = new ContentDialog
        {
          Title = current ? "Удалить это устройство?" : "Удалить устройство?",
          Content = current
            ? "VPN будет отключён, а вход на этом компьютере завершён. Для следующего подключения потребуется снова войти."
            : "VPN-доступ на «" + name + "» будет отключён. Вы сможете добавить устройство снова при входе.",
          PrimaryButtonText = current ? "Удалить и выйти" : "Удалить",
          CloseButtonText = "Отмена",
          DefaultButton = ContentDialogButton.Close,
          XamlRoot = root.XamlRoot,
        };
        if (await confirmation.ShowAsync() != ContentDialogResult.Primary)
        {
          return;
        }
        try
        {
          // Only 404 and 409 become UserError messages here; any other failure reaches RunAsync's
          // general mapping.
          await client.RemoveDeviceAsync(id);
        }
        catch (VpnApiException error) when (error.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Conflict)
        {
          // 404 means the device is already gone; 409 gets a "try later" message.
          throw new UserError(error.StatusCode == HttpStatusCode.NotFound
            ? "Устройство уже удалено. Обновите список."
            : "Не удалось отключить устройство. Попробуйте позже.");
        }
        finally
        {
          // Redraws on success and on failure, so the cards always reflect what the client now
          // holds.
          Render();
        }
        // Removing the current device can end the session, as the dialog warns; the success notice
        // appears only while a session remains.
        if (client.Session is not null) { Alert("Устройство удалено.", false); }
      }));
      // The id is appended so each remove button has its own automation id.
      AutomationProperties.SetAutomationId(remove, "device_remove_" + id);
      panel.Children.Add(remove);
      var card = Card(panel);
      if (current)
      {
        card.BorderBrush = Dark ? Brush("5A806A") : Brush("9EB8A5");
        card.Background = StateSurface(TunnelState.Connected);
      }
      cards.Children.Add(card);
    }
    Add(cards);
    // An empty array gets an "empty list" text, and a value that is not an array gets a
    // load-failure text.
    if (!Rows(client.Devices).Any())
    {
      Add(MutedText(client.Devices.ValueKind == JsonValueKind.Array ? "В списке пока нет устройств." : "Не удалось загрузить устройства. Обновите список.", 14));
    }
    Add(ActionButton("Обновить список", () => RunAsync(async () => { await client.RefreshAsync(); Render(); }), false));
  }

  private void Premium()
  {
    Add(Eyebrow("PREMIUM")); Add(Text("VPN-RZ Premium", 28, true));
    // Read once so every text on this page agrees on the plan.
    var hasPremium = HasPremium;
    // Without account data only a loading line is drawn; UpdateState redraws this page when
    // client.AccountRevision changes.
    if (!client.AccountLoaded)
    {
      Add(MutedText("Обновляем данные аккаунта…", 16));
      return;
    }
    Add(MutedText(hasPremium ? "Premium уже подключён к вашему аккаунту." : "Больше устройств и единая подписка для ваших приложений.", 16));
    var plans = F(client.Plans, "plans");
    // The limit comes from the first plan in the list. A missing plan or a missing limit gives 0,
    // and the texts below then fall back to 3.
    var premiumLimit = N(Rows(plans).FirstOrDefault(), "device_limit");
    var perks = new StackPanel { Spacing = 15 };
    perks.Children.Add(Eyebrow(hasPremium ? "ВАШ ТАРИФ" : "ВОЗМОЖНОСТИ")); perks.Children.Add(Text(hasPremium ? "Premium активен" : "Один тариф — все устройства", 25, true));
    if (hasPremium) { perks.Children.Add(MutedText(SubscriptionDetail(), 15)); }
    perks.Children.Add(MutedText("До " + (premiumLimit > 0 ? premiumLimit : 3) + " устройств в одном аккаунте", 15));
    perks.Children.Add(MutedText("Android и Windows · Россия и Нидерланды · единая подписка", 15));
    var actions = new StackPanel { Spacing = 16 };
    var plansPanel = new ResponsivePanel(340);
    plansPanel.Children.Add(Card(perks));
    plansPanel.Children.Add(actions);
    Add(plansPanel);
    var devices = new StackPanel { Spacing = 6 };
    devices.Children.Add(Eyebrow("УСТРОЙСТВА"));
    devices.Children.Add(Text("До " + (premiumLimit > 0 ? premiumLimit : 3), 27, true));
    devices.Children.Add(MutedText("в одной подписке", 13));
    var platforms = new StackPanel { Spacing = 6 };
    platforms.Children.Add(Eyebrow("ПЛАТФОРМЫ")); platforms.Children.Add(Text("Android + Windows", 18, true));
    platforms.Children.Add(MutedText("одна подписка", 13));
    actions.Children.Add(Pair(Card(devices), Card(platforms)));
    // A missing payments_enabled reads as false, so the "purchase unavailable" note appears.
    if (!B(client.Plans, "payments_enabled"))
    {
      actions.Children.Add(MutedText("Покупка в приложении сейчас недоступна. Управление подпиской доступно в личном кабинете.", 14));
    }
    // Opens the account page in the default browser through Web.
    actions.Children.Add(ActionButton("Открыть личный кабинет", () => Web("https://service.example/account.html"), true));
  }

  /// <summary>
  /// Checks for a newer release and offers it in a dialog that downloads and launches the
  /// installer, then shuts the app down. manual controls whether "up to date" and check failures
  /// are reported; the call at startup passes false and stays silent.
  /// </summary>
  private async Task CheckWindowsUpdateAsync(bool manual)
  {
    // An update check never starts during a running action or while another check is in progress.
    if (checkingUpdate || busy) { return; }
    checkingUpdate = true;
    try
    {
      var store = new UserStore(null);
      // The updater is disposed only when this method returns, which happens after the awaited
      // dialog closes, so the click handler can still use it.
      using var updater = new WindowsUpdater(null, Client.Version, store.ReadUpdateSequence, store.SaveUpdateSequence);
      var release = await updater.CheckAsync();
      // When the release is not newer, only a manual check reports that the app is current.
      if (!release.IsNewerThan(Client.Version))
      {
        if (manual) { Alert("Установлена актуальная версия.", false); }
        return;
      }
      // Brings the window back first, since the app may be hidden in the tray.
      Show();
      var message = new TextBlock { Text = "Обновление сохраняет аккаунт и настройки.", TextWrapping = TextWrapping.Wrap };
      var progress = new ProgressBar { Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed };
      var panel = new StackPanel { Spacing = 14 };
      panel.Children.Add(message);
      panel.Children.Add(progress);
      var dialog = new ContentDialog
      {
        XamlRoot = root.XamlRoot,
        Title = "Доступна версия " + release.Version,
        Content = panel,
        PrimaryButtonText = "Обновить",
        CloseButtonText = "Позже",
      };
      // Cancel keeps the dialog open during the download, and the deferral makes the dialog wait
      // for this async handler before acting on Cancel.
      dialog.PrimaryButtonClick += async (_, args) =>
      {
        args.Cancel = true;
        var deferral = args.GetDeferral();
        // busy blocks other actions and further update checks while the install is under way.
        busy = true;
        UpdateState();
        dialog.IsPrimaryButtonEnabled = false;
        dialog.IsSecondaryButtonEnabled = false;
        // An empty close text removes the close button, so the download cannot be dismissed
        // partway through.
        dialog.CloseButtonText = "";
        progress.Visibility = Visibility.Visible;
        string? installerPath = null;
        try
        {
          message.Text = "Скачивание обновления…";
          // Progress<T> captures the UI context when it is created, so each report sets
          // progress.Value on the UI thread.
          var path = await updater.DownloadAsync(release, new Progress<double>(value => progress.Value = value));
          // Remembered so the finally block can delete the download if the install does not go
          // ahead.
          installerPath = path;
          message.Text = "Проверка завершена. Подтвердите установку в Windows.";
          updater.LaunchVerifiedInstaller(release, path);
          dialog.Hide();
          // exiting is set before Close so the Closing handler does not hide the window to the
          // tray. Application.Current.Exit then ends the app.
          exiting = true;
          timer.Stop();
          tray?.Dispose();
          Close();
          Application.Current.Exit();
        }
        catch (System.ComponentModel.Win32Exception error) when (error.NativeErrorCode == 1223)
        {
          message.Text = "Установка отменена. Можно повторить.";
        }
        catch (InvalidDataException)
        {
          message.Text = "Проверка обновления не пройдена. Установка заблокирована.";
        }
        catch
        {
          message.Text = "Не удалось обновить приложение. Попробуйте позже.";
        }
        finally
        {
          // A successful install must never receive a "retry" surface first.
          if (!exiting && installerPath is not null)
          {
            // Deletes the installer's whole folder; any error from the delete is ignored.
            try { Directory.Delete(Path.GetDirectoryName(installerPath)!, true); } catch { }
          }
          // Restores the dialog so that "Update" can be pressed again.
          if (!exiting)
          {
            busy = false;
            UpdateState();
            dialog.IsPrimaryButtonEnabled = true;
            dialog.CloseButtonText = "Позже";
            progress.Visibility = Visibility.Collapsed;
          }
          // Completed on every path, or the dialog would wait for it indefinitely.
          deferral.Complete();
        }
      };
      await dialog.ShowAsync();
    }
    catch
    {
      if (manual) { Alert("Не удалось проверить обновления. Попробуйте позже.", true); }
    }
    finally
    {
      // Cleared on every exit path so that later checks can run.
      checkingUpdate = false;
    }
  }

  private void Settings()
  {
    Add(Eyebrow("НАСТРОЙКИ")); Add(Text("Настройки", 28, true));
    Add(MutedText("Поведение приложения, автозапуск и оформление Windows-клиента.", 15));
    var cards = new ResponsivePanel(320, 3);
    Add(cards);
    var startup = new StackPanel { Spacing = 16 };
    startup.Children.Add(Text("Запуск и подключение", 20, true));
    // Each toggle saves a copy of the preferences with one field changed; Toggle redraws the page
    // if the save throws.
    startup.Children.Add(Toggle("Запускать VPN-RZ с Windows", client.Preferences.StartWithWindows, value => Save(client.Preferences with { StartWithWindows = value })));
    startup.Children.Add(Toggle("Подключать VPN при запуске VPN-RZ", client.Preferences.AutoConnect, value => Save(client.Preferences with { AutoConnect = value })));
    startup.Children.Add(MutedText("Автоподключение использует сохранённый вход. Закрытие окна не отключает активный VPN.", 13));
    cards.Children.Add(Card(startup));
    var application = new StackPanel { Spacing = 16 };
    application.Children.Add(Text("Приложение", 20, true));
    application.Children.Add(Toggle("Уведомления", client.Preferences.Notifications, value => Save(client.Preferences with { Notifications = value })));
    // Theme strings map to indexes 1 and 2; any other value, including "system", shows index 0.
    var theme = new ComboBox
    {
      Header = "Оформление",
      ItemsSource = new[] { "Как в Windows", "Светлое", "Тёмное" },
      SelectedIndex = client.Preferences.Theme switch { "light" => 1, "dark" => 2, _ => 0 },
      Width = 240,
      MaxWidth = 320,
    };
    // SelectedThemeChanged saves the choice and applies it.
    theme.SelectionChanged += SelectedThemeChanged;
    application.Children.Add(theme);
    cards.Children.Add(Card(application));
    var about = new StackPanel { Spacing = 10 };
    about.Children.Add(Brand());
    about.Children.Add(Eyebrow("О ПРИЛОЖЕНИИ"));
    about.Children.Add(Text("VPN-RZ для Windows · " + Client.Version, 20, true));
    about.Children.Add(MutedText("Windows 10 22H2 / Windows 11 · x64", 14));
    // Passing true makes the check report "up to date" and any failure.
    about.Children.Add(ActionButton("Проверить обновления", () => CheckWindowsUpdateAsync(true), false));
    // Diagnostics shows version, service and status details in an informational notice.
    about.Children.Add(ActionButton("Диагностика", Diagnostics, false));
    about.Children.Add(LegalLinks());
    cards.Children.Add(Card(about));
  }
}
