/*
 * Turns page, tray and button requests into actions on the shared client. Go switches the page and
 * redraws it. TrayCommand maps tray menu ids to showing, quitting, connecting, disconnecting or
 * choosing a server. RunAsync wraps each async action so that only one runs at a time and every
 * failure becomes a notice. Alert writes those notices into the shared InfoBar, scrolls up to it
 * and brings the window back if it was hidden.
 */
using System.Net;
using System.Net.Http;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using WELVITIA.Core;

namespace WELVITIA.App;

public sealed partial class MainWindow
{
  private Task Go(string target)
  {
    page = target;
    // First throws when no menu item carries this tag, so target must be one of the keys
    // registered in the constructor.
    navigation.SelectedItem = navigation.MenuItems.Cast<NavigationViewItem>().First(item => (string)item.Tag! == target);
    Render();
    return Task.CompletedTask;
  }

  private async void TrayCommand(int id)
  {
    // Ids 1 and 7 bypass RunAsync, so showing or quitting still works while another action holds
    // busy.
    if (id == 1) { Show(); return; }
    if (id == 7)
    {
      // exiting is set before Close so the AppWindow.Closing handler lets the window close instead
      // of hiding it to the tray.
      exiting = true; timer.Stop(); tray?.Dispose(); tray = null; Close(); return;
    }
    await RunAsync(async () =>
    {
      if (id == 2)
      {
        // With no session the window is shown instead, which puts the sign-in page in front of the
        // user.
        if (client.Session is null) { Show(); }
        else { await client.ConnectAsync(); }
      }
      if (id == 3) { await client.DisconnectAsync(); }
      // Id 5 selects the Russian server, 6 the Netherlands server and 4 the automatic best choice.
      if (id is >= 4 and <= 6) { await client.SelectServerAsync(id == 5 ? "VPN-RZ-RU-AUTO" : id == 6 ? "VPN-RZ-NL-1" : "VPN-RZ-BEST"); }
    });
  }

  private async Task RunAsync(Func<Task> operation)
  {
    // A second request while one is running is dropped, not queued.
    if (busy) { return; }
    busy = true;
    notice.IsOpen = false;
    // With busy set, UpdateState disables the power button and the sign-in inputs for the whole
    // operation.
    UpdateState();
    try
    {
      await operation();
    }
    catch (UserError error)
    {
      Alert(error.Message);
    }
    catch (VpnApiException error)
    {
      // The HTTP status picks the message; any status not listed here, such as 400, gets the
      // general "check your input" text.
      Alert(error.StatusCode switch
      {
        HttpStatusCode.Unauthorized =>
          "Проверьте почту и пароль. Если вход сохранён давно, войдите снова.",
        HttpStatusCode.TooManyRequests =>
          "Слишком много попыток. Подождите и попробуйте снова.",
        HttpStatusCode.Conflict =>
          "Не удалось завершить действие. Этот адрес или устройство уже зарегистрированы.",
        HttpStatusCode.ServiceUnavailable =>
          "Сервис временно недоступен. Попробуйте позже.",
        _ => "Проверьте введённые данные и попробуйте ещё раз.",
      });
    }
    catch (HttpRequestException)
    {
      Alert("Нет связи с VPN-RZ. Проверьте интернет и попробуйте снова.");
    }
    catch
    {
      // Every other exception ends here with a generic notice, so no failure escapes this async
      // path.
      Alert("Не удалось выполнить действие. Проверьте службу и попробуйте снова.");
    }
    finally
    {
      // Runs on every outcome, so a failed action never leaves the controls disabled.
      busy = false;
      UpdateState();
    }
  }

  private void Alert(string message, bool error = true)
  {
    notice.Message = message;
    notice.Severity = error ? InfoBarSeverity.Error : InfoBarSeverity.Informational;
    notice.IsOpen = true;
    // New notices appear at the top. Without this, a user scrolled down a
    // long page never sees the reason for the action they just took.
    pageScroll.ChangeView(null, 0, null, true);
    // A notice raised from the tray while the window is hidden would otherwise go unseen.
    if (!AppWindow.IsVisible) { Show(); }
  }
}
