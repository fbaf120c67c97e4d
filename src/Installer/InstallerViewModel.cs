/*
 * Holds the state an installer window binds to and runs one installation through the installation
 * service. InstallAsync checks that editing is allowed and normalizes the typed path. It then sets
 * IsInstalling and calls EnsureInstalledAsync without launching. Success or each handled exception
 * type becomes a status title, a message and an error flag. Settable properties raise
 * PropertyChanged through SetProperty only when their value changes. The two lifecycle flags also
 * announce the computed CanEdit, ShowInstallForm and ShowCompletion. Launching is left to the
 * owner, which reads LaunchAfterInstall and InstalledExecutablePath after completion.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using LastHope.Bootstrapper.Installation;

namespace LastHope.Bootstrapper.Installer;

/// <summary>Presentation state for the restrained first-run installation window.</summary>
internal sealed class InstallerViewModel : INotifyPropertyChanged
{
    private readonly BootstrapperInstallationService _installationService;
    private readonly string _sourceExecutablePath;
    /// <summary>
    /// Passed to the service unchanged; the service rejects anything that is not a plain .exe name.
    /// </summary>
    private readonly string _installedExecutableName;

    private string _installationPath;
    private string _statusTitle;
    private string _statusMessage;
    private bool _isInstalling;
    private bool _isCompleted;
    private bool _hasError;
    /// <summary>
    /// Defaults to true; only the owner reads it back, InstallAsync never does.
    /// </summary>
    private bool _launchAfterInstall;

    public InstallerViewModel(
        BootstrapperInstallationService installationService,
        string sourceExecutablePath,
        string installedExecutableName,
        string initialInstallationPath)
    {
        _installationService = installationService;
        _sourceExecutablePath = sourceExecutablePath;
        _installedExecutableName = installedExecutableName;
        _installationPath = initialInstallationPath;
        _statusTitle = "ГОТОВО К УСТАНОВКЕ";
        _statusMessage = "Выберите папку и установите Last Hope Launcher.";
        _launchAfterInstall = true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Public setter so the view and the folder picker can write raw text; it is validated only
    /// when installing.
    /// </summary>
    public string InstallationPath
    {
        get => _installationPath;
        set => SetProperty(ref _installationPath, value);
    }

    public string StatusTitle
    {
        get => _statusTitle;
        private set => SetProperty(ref _statusTitle, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool IsInstalling
    {
        get => _isInstalling;
        private set
        {
            // The computed properties have no backing fields, so their change events are raised
            // here, and only on a real transition.
            if (SetProperty(ref _isInstalling, value))
            {
                NotifyInteractionStateChanged();
            }
        }
    }

    public bool IsCompleted
    {
        get => _isCompleted;
        private set
        {
            if (SetProperty(ref _isCompleted, value))
            {
                NotifyInteractionStateChanged();
            }
        }
    }

    public bool HasError
    {
        get => _hasError;
        private set => SetProperty(ref _hasError, value);
    }

    public bool LaunchAfterInstall
    {
        get => _launchAfterInstall;
        set => SetProperty(ref _launchAfterInstall, value);
    }

    /// <summary>
    /// False while running and after success, which also turns InstallAsync into a no-op for
    /// repeated clicks.
    /// </summary>
    public bool CanEdit => !IsInstalling && !IsCompleted;

    public bool ShowInstallForm => !IsCompleted;

    public bool ShowCompletion => IsCompleted;

    /// <summary>
    /// Set only on success and without a change event; readers query it after completion.
    /// </summary>
    public string? InstalledExecutablePath { get; private set; }

    public async Task InstallAsync(CancellationToken cancellationToken)
    {
        if (!CanEdit)
        {
            return;
        }

        string normalizedPath;
        try
        {
            normalizedPath = NormalizeInstallationPath(InstallationPath);
        }
        catch (ArgumentException)
        {
            // Path errors are reported before IsInstalling is set, so the form stays editable.
            SetError("УКАЖИТЕ ПАПКУ", "Путь установки должен быть абсолютным, например D:\\Last Hope Launcher.");
            return;
        }

        // Writes the normalized form back, e.g. %LOCALAPPDATA%\Apps\ becomes the expanded absolute
        // path without its trailing separator, so the owner later reads the folder actually used.
        InstallationPath = normalizedPath;
        HasError = false;
        StatusTitle = "УСТАНОВКА";
        StatusMessage = "Копируем защищённый модуль запуска и создаём ярлыки…";
        // Raising this also notifies CanEdit, disabling the form for the duration.
        IsInstalling = true;

        try
        {
            // Launching is suppressed here; it can happen only after the window closes, if the
            // user still wants it.
            var result = await _installationService.EnsureInstalledAsync(
                new BootstrapperInstallRequest(
                    _sourceExecutablePath,
                    normalizedPath,
                    _installedExecutableName,
                    LaunchAfterInstallation: false),
                cancellationToken);

            InstalledExecutablePath = result.InstalledExecutablePath;
            IsCompleted = true;
            StatusTitle = "УСТАНОВКА ЗАВЕРШЕНА";
            StatusMessage = "Last Hope Launcher установлен. При первом запуске будет загружена актуальная подписанная сборка.";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter keeps cancellations not caused by this token out of this branch; those
            // propagate to the caller.
            SetError("УСТАНОВКА ОТМЕНЕНА", "Файлы не были активированы. Установку можно повторить.");
        }
        catch (UnauthorizedAccessException)
        {
            // Access denials get their own message asking for another folder.
            SetError("НЕТ ДОСТУПА", "Windows запретила запись в выбранную папку. Выберите другую папку.");
        }
        catch (Exception exception) when (exception is IOException or ArgumentException)
        {
            // ArgumentException here comes from the service's validation, such as a bad executable
            // name; a vanished source raises FileNotFoundException, which is an IOException.
            // Anything else propagates.
            SetError("НЕ УДАЛОСЬ УСТАНОВИТЬ", "Проверьте свободное место и выберите доступную папку.");
        }
        finally
        {
            // Runs on every path, including exceptions that escape, so the form never stays
            // locked.
            IsInstalling = false;
        }
    }

    /// <summary>
    /// Trims spaces, expands %VARIABLES% and then requires an absolute path; an unknown variable
    /// stays literal, so %UNKNOWN%\x is rejected.
    /// </summary>
    private static string NormalizeInstallationPath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var expanded = Environment.ExpandEnvironmentVariables(path.Trim());
        if (!Path.IsPathFullyQualified(expanded))
        {
            throw new ArgumentException("The installation path must be absolute.", nameof(path));
        }

        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(expanded));
    }

    /// <summary>
    /// Leaves IsInstalling alone; the finally block in InstallAsync resets it.
    /// </summary>
    private void SetError(string title, string message)
    {
        HasError = true;
        StatusTitle = title;
        StatusMessage = message;
    }

    private void NotifyInteractionStateChanged()
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(ShowInstallForm));
        OnPropertyChanged(nameof(ShowCompletion));
    }

    /// <summary>
    /// Returns whether the value changed, which the lifecycle flags use to chain extra
    /// notifications; CallerMemberName supplies the calling property's name.
    /// </summary>
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
