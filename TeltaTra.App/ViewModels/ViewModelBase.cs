/*
 * Shared base that gives view models property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TeltaTra.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    protected ViewModelBase()
    {
    }
}
