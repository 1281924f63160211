using System.Text.Json;
using Windows.UI;
using Windows.UI.Text;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WELVITIA.Core;
using WELVITIA.Tunnel;

namespace WELVITIA.App;

public sealed partial class MainWindow
{
  private ToggleSwitch Toggle(string text, bool value, Action<bool> set)
  {
    var toggle = new ToggleSwitch
    {
      Header = Text(text, 14),
      IsOn = value,
      OnContent = "Включено",
      OffContent = "Выключено",
      HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    toggle.Toggled += (_, _) =>
    {
      // After a failed save the page is drawn again from client.Preferences, so the switch goes
      // back to the setting still in force.
      try { set(toggle.IsOn); }
      catch { Alert("Не удалось сохранить настройку."); Render(); }
    };
    return toggle;
  }

  private void Save(Preferences preferences)
  {
    // Written to disk before being put in memory, so a failed write leaves the in-memory
    // preferences unchanged.
    preferences.Save();
    client.Preferences = preferences;
  }
}
