using System.Windows;
using BrabeVio.ViewModels;

namespace BrabeVio.Views;

/// <summary>The modal cards the main window's modal host shows, one per ModalType.</summary>
public partial class ModalTemplates : ResourceDictionary
{
    public ModalTemplates() => InitializeComponent();

    /// <summary>Closes a card that has no command of its own to close it with.</summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (sender is DependencyObject element && Window.GetWindow(element)?.DataContext is MainViewModel vm)
            vm.CloseModal();
    }
}
