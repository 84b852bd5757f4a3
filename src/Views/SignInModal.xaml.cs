/*
 * Code-behind for the sign-in modal; it only loads its XAML.
 */
using System.Windows.Controls;

namespace BrabeVio.Views;

public partial class SignInModal : UserControl
{
    public SignInModal()
    {
        InitializeComponent();
    }
}
