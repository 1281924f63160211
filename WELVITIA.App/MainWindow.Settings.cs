using System.Text.Json;
using Windows.UI;
using Windows.UI.Text;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WELVITIA.Core;

namespace WELVITIA.App;

public sealed partial class MainWindow
{
  /// <summary>
  /// Any index other than 1 or 2 is saved as "system", which ApplyTheme treats as the Windows
  /// default. After a failed save the page is drawn again from client.Preferences, as Toggle does.
  /// </summary>
  private void SelectedThemeChanged(object sender, SelectionChangedEventArgs args)
  {
    try
    {
      Save(client.Preferences with
      {
        Theme = ((ComboBox)sender).SelectedIndex switch
        {
          1 => "light",
          2 => "dark",
          _ => "system",
        },
      });
    }
    catch { Alert("Не удалось сохранить настройку."); Render(); return; }
    ApplyTheme();
  }

  private Task Diagnostics()
  {
    Alert("Версия " + Client.Version + " · Служба: " + (client.ServiceAvailable ? "доступна" : "недоступна") + " · Статус: " + TrayIcon.StateText(client.Status.State) + " · Код: " + (client.LastDiagnostic ?? "ok"), false);
    return Task.CompletedTask;
  }
}
