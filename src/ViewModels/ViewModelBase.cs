/*
 * Common base of the view models, giving them ObservableObject's property-change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalleVik.ViewModels;

public class ViewModelBase : ObservableObject
{
}
