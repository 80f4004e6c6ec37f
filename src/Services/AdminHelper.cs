using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SolriNia.Services;

/// <summary>
/// Checa se o processo atual está rodando como admin e, se não estiver,
/// re-spawna elevado via ShellExecute "runas" (dispara o UAC).
/// </summary>
public static class AdminHelper
{
    private const int SW_NORMAL = 1;
    private const uint SEE_MASK_NOCLOSEPROCESS = 0x00000040;

    /// <summary>
    /// Field order and types must match the native SHELLEXECUTEINFO layout, and Unicode charset
    /// pairs with the LPWStr strings. Reordering fields corrupts the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHELLEXECUTEINFO
    {
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpVerb;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpFile;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpParameters;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpDirectory;
        public int nShow;
        public IntPtr hInstApp;
        public IntPtr lpIDList;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpClass;
        public IntPtr hkeyClass;
        public uint dwHotKey;
        public IntPtr hIcon;
        public IntPtr hProcess;
    }

    [DllImport("shell32.dll", SetLastError = true)]
    private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

    public static bool IsAdmin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Relança o processo atual com elevação (UAC). Encerra o processo atual.
    /// Usa Environment.ProcessPath (exe real, ex: .../Renralin/SolriNia.exe) em vez de
    /// Environment.GetCommandLineArgs()[0], que pode apontar para "dotnet" em single-file.
    /// </summary>
    public static void RequestElevation()
    {
        // ProcessPath can be null, so the main module file name is tried next, then BaseDirectory
        // plus the file name of argv[0].
        string? exe = Environment.ProcessPath;
        if (exe == null)
            exe = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(exe))
            exe = Path.Combine(AppContext.BaseDirectory, Path.GetFileName(Environment.GetCommandLineArgs()[0]));
        // Without a real file to relaunch, elevation is silently skipped and the caller continues
        // unelevated.
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
        // Apenas argumentos do usuário (args[1..]), sem o .exe — evita duplicar o exe na linha.
        string args = string.Join(" ", Environment.GetCommandLineArgs().Skip(1));
        // Keeps the current directory, so relative paths resolve the same after the relaunch. The
        // exe folder is used only when that is empty.
        string dir = Environment.CurrentDirectory;
        if (string.IsNullOrEmpty(dir)) dir = Path.GetDirectoryName(exe) ?? "";

        var info = new SHELLEXECUTEINFO
        {
            cbSize = Marshal.SizeOf<SHELLEXECUTEINFO>(),
            fMask = SEE_MASK_NOCLOSEPROCESS,
            lpVerb = "runas",
            lpFile = exe,
            lpParameters = args.Length > 0 ? args : null,
            lpDirectory = dir.Length > 0 ? dir : null,
            nShow = SW_NORMAL,
        };
        // On success the elevated copy is already starting, so this process exits. If the user
        // declines UAC or the call fails, it returns and keeps running unelevated.
        if (ShellExecuteEx(ref info))
            Environment.Exit(0);
    }
}
