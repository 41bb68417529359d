namespace Lanvetec.App.Services;

/// <summary>App 层常量（界面标题等）。档案、计费等常量在 Lanvetec.Core.Configuration.AppConfig。</summary>
public static class AppConfig
{
    /// <summary>产品名，用作对话框标题。</summary>
    public const string AppName = "案同学";
}
