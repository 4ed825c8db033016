/*
 * Holds a greeting string exposed as an observable property for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfApp.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _greeting = "Welcome to Avalonia!";
}
