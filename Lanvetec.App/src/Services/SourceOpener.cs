/*
 * Opens the source file behind an evidence record. The archive service first resolves the source.
 * A located file is opened with the shell, a cloud-only OneDrive file gets a notice, and any other
 * result gets a dialog to relocate or remove the source. A successful relocation re-enters
 * OpenAsync so the source is resolved again. A removal calls AppServices.NotifyFilesChanged.
 */
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;

namespace Lanvetec.App.Services;

public static class SourceOpener
{
    public static async Task OpenAsync(IArchiveService service, long evidenceId, string fileName)
    {
        if (service == null) return;

        // Each open resolves the source anew, so a file moved or downloaded since the last open is
        // picked up.
        var resolution = service.ResolveSource(evidenceId);

        switch (resolution.State)
        {
            case SourceResolution.SourceState.Located:
                // A Located result is relied on to carry a full path.
                await OpenWithHydrationAsync(resolution.FullPath!, fileName);
                break;

            case SourceResolution.SourceState.OneDriveCloudOnly:
                ShowOneDriveMissing(service, evidenceId, fileName);
                break;

            // Every other resolution state falls through to the relocate-or-remove dialog.
            default:
                ShowMissingDialog(service, evidenceId, fileName);
                break;
        }
    }

    private static async Task OpenWithHydrationAsync(string fullPath, string fileName)
    {
        try
        {
            // Only paths containing "OneDrive" are probed; an IOException when opening a read
            // stream is taken to mean the file is not yet downloaded.
            if (fullPath.Contains("OneDrive", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The wide share flags let the probe succeed even when another process has the
                    // file open.
                    using var _ = new FileStream(fullPath, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                }
                catch (IOException)
                {
                    MessageBox.Show(
                        "这个 OneDrive 文件目前还没有下载到本机。\n" +
                        "请先让 OneDrive 下载后再试（可以右键该文件 → 始终保留在此设备上）。\n\n" +
                        "文件：" + fileName,
                        "无法打开来源",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
            }

            // UseShellExecute opens the file with its associated application.
            Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any other failure, including from the shell launch, is reported with the exception
            // message.
            MessageBox.Show("无法打开文件：" + ex.Message,
                "AppConfig.AppName", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static void ShowOneDriveMissing(IArchiveService service, long evidenceId, string fileName)
    {
        var choice = MessageBox.Show(
            "这个 OneDrive 文件目前还没有下载到本机。\n" +
            "请先让 OneDrive 下载后再试。\n\n" +
            "文件：" + fileName,
            "来源文件",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Information);

        // OK resolves the source again, so a file downloaded while the notice was open is opened;
        // if it is still not Located, nothing more happens.
        if (choice == MessageBoxResult.Cancel) return;

        var resolution = service.ResolveSource(evidenceId);
        if (resolution.State == SourceResolution.SourceState.Located && resolution.FullPath != null)
        {
            try
            {
                Process.Start(new ProcessStartInfo(resolution.FullPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开文件：" + ex.Message, "AppConfig.AppName");
            }
        }
    }

    /// <summary>
    /// The missing-source dialog is built in code and shown modally with ShowDialog.
    /// </summary>
    private static async void ShowMissingDialog(IArchiveService service, long evidenceId, string fileName)
    {
        var dialog = new System.Windows.Window
        {
            Title = "来源文件已不在档案目录中",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize
        };

        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(20) };

        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "原始文件已不在当前档案目录中。\n\n文件：" + fileName,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        });

        var locateBtn = new System.Windows.Controls.Button
        {
            Content = "重新定位…",
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(0, 0, 0, 8)
        };
        locateBtn.Click += async (_, _) =>
        {
            var ofd = new OpenFileDialog
            {
                Title = "重新定位来源文件（" + fileName + "）",
                Filter = "所有文件|*.*"
            };
            // Cancelling the file picker moves on to offering removal of the source.
            if (ofd.ShowDialog() != true)
            {
                AskRemove(service, evidenceId, fileName);
                return;
            }

            // On success the dialog closes and OpenAsync runs again against the new location; on
            // failure the dialog closes after a warning.
            var ok = await service.RelocateSourceAsync(evidenceId, ofd.FileName);
            if (ok)
            {
                MessageBox.Show("已重新定位来源文件。", "来源文件", MessageBoxButton.OK, MessageBoxImage.Information);
                dialog.Close();
                await OpenAsync(service, evidenceId, fileName);
            }
            else
            {
                MessageBox.Show("重新定位失败，请确认选择的文件可以读取。", "来源文件",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                dialog.Close();
            }
        };
        panel.Children.Add(locateBtn);

        var removeBtn = new System.Windows.Controls.Button
        {
            Content = "从这条档案移除失效来源",
            Padding = new Thickness(16, 8, 16, 8)
        };
        removeBtn.Click += async (_, _) =>
        {
            // The source is removed before the dialog closes and before file listeners are
            // notified.
            await service.RemoveSourceAsync(evidenceId);
            dialog.Close();
            AppServices.NotifyFilesChanged();
        };
        panel.Children.Add(removeBtn);

        dialog.Content = panel;
        dialog.ShowDialog();
    }

    private static void AskRemove(IArchiveService service, long evidenceId, string fileName)
    {
        var confirm = MessageBox.Show(
            "要从这条档案记录中移除这个失效来源吗？\n（不会删除任何原始文件）",
            "移除失效来源",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Only Yes removes the source and notifies listeners; No leaves the record unchanged.
        if (confirm == MessageBoxResult.Yes)
        {
            service.RemoveSourceAsync(evidenceId);
            AppServices.NotifyFilesChanged();
        }
    }
}
