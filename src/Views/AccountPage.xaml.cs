/*
 * Code-behind for a two-tab account view: checking either tab shows its panel and collapses the
 * other.
 */
using System.Windows;
using System.Windows.Controls;
namespace BrabeVio.Views;
public partial class AccountPage : UserControl
{
    public AccountPage() => InitializeComponent();
    
    private void AccountTab_Changed(object sender, RoutedEventArgs e)
    {
        // Skips until both panels exist, since the handler can run before they are created.
        if (ProfilePanel == null || SecurityPanel == null) return;
        ProfilePanel.Visibility = TabProfile?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SecurityPanel.Visibility = TabSecurity?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }
}
