/*
 * Dialog for editing routing settings that forwards each button click to the shared MainViewModel,
 * which also serves as its binding context.
 */
using System.Windows;
using BelriRel.App.ViewModels;
using Microsoft.Win32;

namespace BelriRel.App;

public partial class RoutingWindow : Window
{
    private readonly MainViewModel _viewModel;

    internal RoutingWindow(MainViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        // XAML bindings resolve against the same instance the handlers call, so list changes show
        // up without extra refresh code.
        DataContext = viewModel;
    }

    private async void RefreshRoutes_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.RefreshSmartRoutesAsync();
    }

    private void AddApplication_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Выберите приложение",
            Filter = "Приложения Windows (*.exe)|*.exe",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool, and only true means a file was picked, so cancelling
        // adds nothing.
        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.AddSplitApplication(dialog.FileName);
        }
    }

    private void RemoveApplication_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.RemoveSelectedSplitApplication();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // The window stays open when saving reports failure, so the user can correct and retry.
        if (await _viewModel.SaveRoutingSettingsAsync())
        {
            DialogResult = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Closing this way leaves DialogResult unset, so a ShowDialog caller receives false.
        Close();
    }
}
