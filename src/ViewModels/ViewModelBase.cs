using CommunityToolkit.Mvvm.ComponentModel;

namespace DeviceFinder2.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}

/// <summary>Where a device action button puts its icon.</summary>
public enum IconAlign { Left, Center, Right }
