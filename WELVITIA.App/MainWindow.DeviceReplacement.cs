/*
 * Asks the user which existing device to replace when sign-in hits the device limit, and returns
 * the chosen device id. The list is built from the device rows in the error detail. The confirm
 * button stays disabled until a row is selected.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using WELVITIA.Core;

namespace WELVITIA.App;

public sealed partial class MainWindow
{
  // Nothing is removed until the user sees names and platform details.
  // Returns null for an explicit cancel.
  private async Task<string?> ChooseReplacementAsync(JsonElement devices)
  {
    var list = new ListBox
    {
      SelectionMode = SelectionMode.Single,
      MaxHeight = 300,
      HorizontalContentAlignment = HorizontalAlignment.Stretch,
    };
    foreach (var row in Rows(devices))
    {
      // Each item keeps its device id in Tag, and that id is what the method returns.
      list.Items.Add(new ListBoxItem
      {
        Content = new StackPanel
        {
          Spacing = 4,
          Children =
          {
            SingleLine(S(row, "name"), 16, true),
            MutedText(PlatformName(S(row, "platform")), 13),
          },
        },
        Tag = S(row, "id"),
      });
    }

    var panel = new StackPanel
    {
      Spacing = 16,
      Children =
      {
        Text("Лимит устройств занят. Выберите своё устройство, которое нужно заменить. Его VPN-подключение будет отключено.", 16, false),
        list,
      },
    };
    var dialog = new ContentDialog
    {
      XamlRoot = root.XamlRoot,
      Title = "Выберите устройство для замены",
      Content = panel,
      PrimaryButtonText = "Заменить выбранное",
      CloseButtonText = "Отмена",
      IsPrimaryButtonEnabled = false,
    };
    // Enables confirm only while a row is selected.
    list.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = list.SelectedItem is not null;
    AutomationProperties.SetAutomationId(list, "replacement_devices");
    // A primary result with no ListBoxItem selected also returns null, which AuthSubmitAsync
    // treats the same as a cancel.
    return await dialog.ShowAsync() == ContentDialogResult.Primary && list.SelectedItem is ListBoxItem item
      ? (string)item.Tag!
      : null;
  }
}
