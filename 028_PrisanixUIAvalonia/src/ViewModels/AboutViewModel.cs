namespace Prisanix.UI.Avalonia.ViewModels;

using Prisanix.Core;
using Prisanix.UI;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Services;
using System;
using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// View-model диалога "О программе": версия платформы, открытая конфигурация,
/// пользователь, подключение. Действия (открыть сайт/лицензию, закрытие)
/// выставляются запросами наружу - связку с окном/браузером делает codebehind.
/// </summary>
public partial class AboutViewModel : ViewModelBase
{
    public AboutViewModel()
    {
        WindowTitle = L.Get("#About/Title");
        ProductName = L.Get("#About/ProductName");
        // If the assembly carries no version, PlatformVersion is empty and only the localized
        // label is shown.
        VersionText = L.Get("#About/Version") + PlatformVersion;
        CompanyName = "ИП Петров П.П.";
        IconsCredit = "Icons courtesy of Axialis Software";
        Description = BuildDescription();
    }

    public string WindowTitle { get; }

    public string ProductName { get; }

    public string VersionText { get; }

    public string CompanyName { get; }

    public string IconsCredit { get; }

    public string Description { get; }

    /// <summary>Версия платформы как она записана в сборке.</summary>
    public string PlatformVersion => typeof(KApp).Assembly.GetName().Version?.ToString() ?? string.Empty;

    /// <summary>
    /// Образ окна: текущий пользователь, решение и его версия, подключение.
    /// </summary>
    private static string BuildDescription()
    {
        var sb = new System.Text.StringBuilder();

        // A missing context, user or user name shows a dash instead of an empty value.
        sb.AppendLine(L.Get("#About/CurrentUser") + (KApp.Context?.Users?.CurrentUser?.Name ?? "—"));
        string? solution = KApp.Context?.Metadata?.AppDescription?.Name;
        // The solution and its version get no line at all when empty, unlike the user and
        // connection lines.
        if (!string.IsNullOrEmpty(solution))
            sb.AppendLine(L.Get("#About/Solution") + solution);
        string? solutionVersion = KApp.Context?.Metadata?.AppDescription?.Version;
        if (!string.IsNullOrEmpty(solutionVersion))
            sb.AppendLine(L.Get("#About/Version") + solutionVersion);
        sb.AppendLine(L.Get("#About/Connection") + (KApp.Context?.ConnectionInfo ?? "—"));

        // TrimEnd drops the line break the last AppendLine leaves behind.
        return sb.ToString().TrimEnd();
    }

    [RelayCommand]
    private void OpenPrisanixSite()
    {
        OpenUrl("https://vendor.example");
    }

    [RelayCommand]
    private void OpenLicense() => LicenseRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler? LicenseRequested;

    [RelayCommand]
    private void OpenAxialisSite() => OpenUrl("http://www.axialis.com");

    [RelayCommand]
    private void Close() => RequestClose(null);

    /// <summary>
    /// Запускает URL штатным обработчиком ОС (Start(url) с UseShellExecute).
    /// Сбой запуска браузера не обрушает окно - пользователь просто повторит попытку.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute = true makes the OS open the URL with its default handler; without
            // it the string would be started as an executable path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
