/*
 * Runs at startup: it makes a per-user local data folder, sends Serilog output to a log file
 * there, then registers the services, view models and windows in a dependency-injection container.
 * Singletons share one instance across the app, so the backend client, MainWindow and both
 * settings view models keep their state between uses. The pages, dialogs and most windows are
 * transient, so each request gives a new instance. Startup ends by resolving MainWindow alone; it
 * and everything it depends on are created at that point.
 */
using System.Configuration;
using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorleRex.Services;
using NorleRex.ViewModels;
using NorleRex.Views;
using Serilog;
using VelraTix.SessionManager.Interface;
using VelraTix.SharedLibrary.Interface;
using VelraTix.SharedPlatformLibrary;
using VelraTix.SharedPlatformLibrary.Chat.Windows;
using VelraTix.SharedPlatformLibrary.Transcription.ViewModels;
using VelraTix.SharedPlatformLibrary.Views;

namespace NorleRex;

/// <summary>
/// The start: logging, the services, windows and view models; MainWindow then shows itself with the
/// clinical system.
/// </summary>
public partial class App : Application
{
    private void App_OnStartup(object sender, StartupEventArgs e)
    {
        // The token and settings files are written here too.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorleRex");
        // This must come before the logger, whose file lives in this folder; a folder that already
        // exists is left as it is.
        Directory.CreateDirectory(folder);
        Log.Logger = new LoggerConfiguration().WriteTo.File(Path.Combine(folder, "NorleRex.log")).CreateLogger();

        var services = new ServiceCollection();
        // With dispose set to true, the logging provider disposes the static Serilog logger when
        // the provider itself is disposed.
        services.AddLogging(builder => builder.AddSerilog(dispose: true));
        services.AddSingleton<S1ApiService>();
        // ApiServiceManager takes S1ApiService in its constructor, so its CurrentService is the
        // same singleton instance.
        services.AddSingleton<ApiServiceManager>();
        // The base address is read from the application config the first time JoyApiService is
        // resolved; if the key is missing, the Uri constructor gets null and throws
        // ArgumentNullException.
        services.AddSingleton(provider => new JoyApiService(provider.GetRequiredService<ILogger<JoyApiService>>(),
            new Uri(ConfigurationManager.AppSettings["JoyApi:BaseAddress"]!)));
        services.AddSingleton<ISessionManager, SessionManager>();
        services.AddSingleton<IWindowService, WindowService>();
        services.AddSingleton<MainWindow>();
        // IMainWindow is forwarded to the MainWindow singleton, so both registrations give one and
        // the same window.
        services.AddSingleton<IMainWindow>(provider => provider.GetRequiredService<MainWindow>());
        services.AddSingleton<SystemSettingsVM>();
        services.AddSingleton<SystemSettingsViewModel>();
        services.AddTransient<DetailsWindowVM>();
        services.AddTransient<InsightsVM>();
        services.AddTransient<ReferralsVM>();
        services.AddTransient<SignpostingVM>();
        services.AddTransient<ServicePreferencesWindowVM>();
        services.AddTransient<DetailsWindow>();
        services.AddTransient<ServicePreferencesWindow>();
        services.AddTransient<SystemSettings>();
        services.AddTransient<ChatWindow>();
        // The settings window that is open, or about to be shown, is the one every caller gets.
        services.AddTransient(provider => Current.Windows.OfType<SystemSettingsWindow>().FirstOrDefault()
                                          ?? new SystemSettingsWindow(provider.GetRequiredService<SystemSettingsViewModel>()));

        // The provider is built and used only here; resolving MainWindow also creates everything
        // its constructor asks for.
        services.BuildServiceProvider().GetRequiredService<MainWindow>();
    }
}
