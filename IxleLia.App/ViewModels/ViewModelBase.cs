/*
 * Common empty base class that gives view models ObservableObject change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace IxleLia.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
