/*
 * Writes a shortcut to the installed module in the user's desktop folder and in the Start menu
 * Programs folder, in that order. For each folder it creates a shell link COM object, sets the
 * target, a "--root" argument and the working directory, saves it as a .lnk file and releases the
 * object. All the work is synchronous, so the returned task is already complete. Cancellation is
 * checked only before each folder, so a cancel between the two leaves the desktop shortcut written
 * and no Start menu one. Any COM or IO error leaves the loop at once.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace LastHope.Bootstrapper.Installation;

/// <summary>
/// Writes "Last Hope Launcher.lnk" on the desktop and in the Start menu's Programs folder through
/// the Windows shell's COM shortcut object (ShellLink). Windows only.
/// </summary>
public sealed class WindowsShortcutWriter : IBootstrapperShortcutWriter
{
    /// <summary>
    /// A fixed name means every install overwrites the same two shortcuts instead of adding more.
    /// </summary>
    private const string ShortcutFileName = "Last Hope Launcher.lnk";

    public Task WriteAsync(
        string installedExecutablePath,
        string rootDirectory,
        CancellationToken cancellationToken)
    {
        foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
        {
            cancellationToken.ThrowIfCancellationRequested();
            var shortcutPath = Path.Combine(Environment.GetFolderPath(folder), ShortcutFileName);
            var link = (IShellLinkW)new ShellLink();
            try
            {
                link.SetPath(installedExecutablePath);
                // The root is wrapped in quotes so that a folder with spaces stays one argument. A
                // root of C:\Games\My Folder becomes: --root "C:\Games\My Folder".
                link.SetArguments($"--root \"{rootDirectory}\"");
                link.SetWorkingDirectory(rootDirectory);
                // Save replaces any older shortcut of the same name.
                ((IPersistFile)link).Save(shortcutPath, fRemember: true);
            }
            finally
            {
                // This runs in finally so the COM object is released even when Save throws.
                // FinalReleaseComObject drops all the wrapper's references now instead of waiting
                // for garbage collection.
                _ = Marshal.FinalReleaseComObject(link);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Creating this ComImport class with new asks COM for the object with this class id. The
    /// result is only used through the interfaces cast from it.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    /// <summary>The slots before SetPath are declared only to keep the COM vtable order.</summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        /// <summary>
        /// COM calls methods by their slot in the vtable, not by name. Reordering, inserting or
        /// removing any member here would send SetPath and the other calls to a different native
        /// method.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int maxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int maxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCommand);
        void SetShowCmd(int showCommand);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxIconPath, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);
        void Resolve(IntPtr window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
