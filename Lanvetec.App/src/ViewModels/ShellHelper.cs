/*
 * Opens a file or folder through the Windows shell, returning silently for empty or missing paths
 * and showing a message box if the launch throws.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

using Lanvetec.App.Services;

namespace Lanvetec.App.ViewModels;

public static class ShellHelper
{
    public static void OpenFile(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("无法打开文件：" + ex.Message, AppConfig.AppName);
        }
    }

    public static void OpenFolder(string? path, bool selectFile = false)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            if (selectFile && File.Exists(path))
            {
                // With an existing file, explorer's /select opens its folder with the file
                // highlighted; the quotes keep paths with spaces as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            }
            else
            {
                // Opens a directory directly, or the parent folder of a file path; does nothing if
                // neither exists.
                var dir = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
                if (dir != null && Directory.Exists(dir))
                    Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("无法打开文件夹：" + ex.Message, AppConfig.AppName);
        }
    }
}
