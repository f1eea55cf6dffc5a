/*
 * Empty common base for the view models; it only inherits the property-change support of
 * CommunityToolkit.Mvvm's ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CyroLin.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
