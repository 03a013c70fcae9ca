/*
 * A shared base that gives view models ObservableObject's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ShowerManager3.ViewModels;

public abstract class ViewModelBase : ObservableObject { }
