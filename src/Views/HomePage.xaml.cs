/*
 * Loads the home page's markup; MainWindow sets its data context.
 */
using System.Windows.Controls;

namespace BrabeVio.Views;

public partial class HomePage : UserControl
{
    public HomePage() => InitializeComponent();
}
