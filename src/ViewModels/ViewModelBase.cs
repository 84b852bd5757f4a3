/*
 * Shared base that gives every view model property change notification through ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrabeVio.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
