/*
 * Code-behind for the installer window: it builds the view model, makes it the DataContext and
 * turns button clicks into view-model calls. While IsInstalling is true, the close button does
 * nothing and any other close request is cancelled. After the window closes, the owner reads the
 * completion flag, the launch choice, the installed path and the root to decide what happens next.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using LastHope.Bootstrapper.Installation;
using Microsoft.Win32;

namespace LastHope.Bootstrapper.Installer;

/// <summary>Minimal first-run WPF installer. It performs the trust-critical work through a service.</summary>
internal sealed partial class InstallerWindow : Window
{
    private readonly InstallerViewModel _viewModel;

    public InstallerWindow(
        BootstrapperInstallationService installationService,
        string sourceExecutablePath,
        string installedExecutableName,
        string initialInstallationPath)
    {
        InitializeComponent();

        _viewModel = new InstallerViewModel(
            installationService,
            sourceExecutablePath,
            installedExecutableName,
            initialInstallationPath);

        DataContext = _viewModel;
    }

    /// <summary>
    /// Stays false unless the window is closed through the finish button.
    /// </summary>
    public bool ShouldLaunchAfterClose { get; private set; }

    public bool IsInstallationComplete => _viewModel.IsCompleted;

    public string? InstalledExecutablePath => _viewModel.InstalledExecutablePath;

    public string InstallationRoot => _viewModel.InstallationPath;

    private void TitleBar_MouseLeftButtonDown(object? sender, MouseButtonEventArgs eventArgs)
    {
        if (eventArgs.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs eventArgs)
    {
        if (!_viewModel.IsInstalling)
        {
            Close();
        }
    }

    private void BrowseButton_Click(object? sender, RoutedEventArgs eventArgs)
    {
        // Opens at the current path when it exists, otherwise at the local application data
        // folder; a cancelled dialog leaves the path untouched.
        var dialog = new OpenFolderDialog
        {
            Title = "Выберите папку для Last Hope Launcher",
            InitialDirectory = Directory.Exists(_viewModel.InstallationPath)
                ? _viewModel.InstallationPath
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Multiselect = false,
        };

        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.InstallationPath = dialog.FolderName;
        }
    }

    /// <summary>
    /// An async void handler: anything escaping InstallAsync is shown in a message box with only
    /// the exception type name instead of reaching the dispatcher.
    /// </summary>
    private async void InstallButton_Click(object? sender, RoutedEventArgs eventArgs)
    {
        try
        {
            // This token is never cancelled, so the view model's cancellation branch is not
            // reached from here; ConfigureAwait(true) resumes on the UI thread.
            await _viewModel.InstallAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _ = MessageBox.Show(
                this,
                "Непредвиденная ошибка установщика: " + exception.GetType().Name,
                "Last Hope Launcher",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void FinishButton_Click(object? sender, RoutedEventArgs eventArgs)
    {
        ShouldLaunchAfterClose = _viewModel.LaunchAfterInstall;
        Close();
    }

    protected override void OnClosing(CancelEventArgs eventArgs)
    {
        if (_viewModel.IsInstalling)
        {
            // Covers every close path, not just the close button.
            eventArgs.Cancel = true;
        }

        base.OnClosing(eventArgs);
    }
}
