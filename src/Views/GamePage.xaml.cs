/*
 * Loads the game page's markup; MainWindow sets its data context.
 */
using System.Windows.Controls;

namespace BrabeVio.Views;

public partial class GamePage : UserControl
{
    public GamePage() => InitializeComponent();
}
