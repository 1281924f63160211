// Stand-in, compiled only where the WinUI XAML compiler can't run (not on Windows): it takes the
// place of the InitializeComponent that the XAML pass generates from App.xaml on Windows.
namespace WELVITIA.App;

public partial class App
{
  private void InitializeComponent() { }
}
