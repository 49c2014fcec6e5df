/*
 * Shows the interactive window over a view model built with a null settings store, initializing it
 * when the window loads and disposing it when the window closes.
 */
using System.Windows;

namespace EvdeTix.Desktop.Assistant;

public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel = new(null);
    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e) => await _viewModel.InitializeAsync();

    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        => await _viewModel.DisposeAsync();
}
