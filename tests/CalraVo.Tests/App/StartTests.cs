using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using CalraVo.Client.App;
using CalraVo.Client.Session;
using CalraVo.Client.Shell.ViewModels;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(CalraVo.Tests.App.HeadlessApp))]

namespace CalraVo.Tests.App;

/// <summary>
/// The program's application (its resources and styles) on Avalonia's headless platform. The
/// terminal's web view (WebKitGTK) still wants an X display, so without one an Xvfb is started
/// for the run and stopped when it ends.
/// </summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp -screen 0 1280x800x24")
            {
                RedirectStandardOutput = true,
            })!;
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                xvfb.Kill();
                xvfb.WaitForExit();
            };
            // GTK reads the native environment, which Environment.SetEnvironmentVariable leaves alone.
            SetEnvironment("DISPLAY", ":" + xvfb.StandardOutput.ReadLine(), 1);
        }

        return AppBuilder.Configure<CalraVoApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnvironment(string name, string value, int overwrite);
}

public sealed class StartTests
{
    [AvaloniaFact]
    public async Task OnANewMachineTheWindowComesUpWithTheSetupCard()
    {
        var folder = Directory.CreateTempSubdirectory("app-").FullName;
        using var desktop = new ClassicDesktopStyleApplicationLifetime();

        CalraVoApp.Compose(desktop, new ClientPaths(folder));
        var window = Assert.IsType<Client.App.Views.MainWindow>(desktop.MainWindow);
        window.Show();
        var shell = Assert.IsType<MainWindowViewModel>(window.DataContext);
        for (var waited = 0; shell.IsStarting && waited < 100; waited++)
        {
            await Task.Delay(100, TestContext.Current.CancellationToken);
        }

        Assert.True(shell.IsSetup, shell.StatusMessage);
        Assert.True(window.FindControl<TextBox>("ServerUrlBox")!.IsEffectivelyVisible);
        Assert.False(window.FindControl<NativeWebView>("Terminal")!.IsEffectivelyVisible);
        window.Close();
        await shell.DisposeAsync();
    }
}
