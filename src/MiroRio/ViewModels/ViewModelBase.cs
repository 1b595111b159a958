using CommunityToolkit.Mvvm.ComponentModel;

namespace MiroRio.ViewModels;

/// <summary>Base of every view model: CommunityToolkit's ObservableObject does the change notification.</summary>
public abstract class ViewModelBase : ObservableObject
{
}
