using Avalonia.Controls;

namespace WePlayer;

public partial class MainWindow : Window
{
}
