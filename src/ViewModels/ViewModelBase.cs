using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfApp.ViewModels;

/// <summary>
/// Provides a base class for view models, inheriting from <see cref="ObservableObject"/>.
/// </summary>
public abstract class ViewModelBase : ObservableObject;
