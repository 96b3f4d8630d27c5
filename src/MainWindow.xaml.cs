/*
 * Hosts the floating NorleRex widget and coordinates the windows attached to it. Events from the
 * current clinical API service (state, login and errors) and from JoyApiService decide when the
 * widget is shown or hidden, when Joy authentication runs and when saved services load. The plus
 * button then toggles a service-preferences window or a details window anchored above the widget.
 * Authentication tokens are kept per user, organisation and clinical system in files protected
 * with the current user's data-protection scope, and the AuthToken setter passes each new token to
 * disk, JoyApiService and any open details view. Widget size, colour and appearance settings
 * reshape the widget and drive forward and reverse storyboards as attached windows open and close,
 * while a tray icon offers restart, settings, support chat and quit.
 */
using System.IO;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using VelraTix.Data.Models;
using VelraTix.Data.Settings;
using VelraTix.SessionManager.Interface;
using VelraTix.SharedLibrary.Interface;
using VelraTix.SharedPlatformLibrary;
using VelraTix.SharedPlatformLibrary.Chat.Windows;
using VelraTix.SharedPlatformLibrary.Controls;
using VelraTix.SharedPlatformLibrary.UIHelpers;
using VelraTix.SharedPlatformLibrary.Views;
using NorleRex.Helpers;
using NorleRex.Models;
using NorleRex.Models.JoyAPI;
using NorleRex.Services;
using NorleRex.ViewModels;
using NorleRex.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Newtonsoft.Json;
using Rollbar;
using Serilog;
using VelraTix.SharedPlatformLibrary.Transcription.ViewModels;
using VelraTix.Core;
using VelraTix.Core.Models;
using VelraTix.Core.Models.JoyAPI;
using VelraTix.Core.Providers;

namespace NorleRex;

/// <summary>
///     Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window, IMainWindow
{
    private readonly ISessionManager _sessionManager;
    /// <summary>
    /// Gap in pixels between the widget's top edge and the bottom of each window stacked above it;
    /// at 0 the attached window sits flush on the widget.
    /// </summary>
    private const int VerticalOffset = 0;
    
    #region Widget Sizes Enum 

    enum Widget { Small, Medium, Large}
    #endregion
    
    private readonly ILogger<MainWindow> _logger;

    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Taken from ApiServiceManager.CurrentService once in the constructor; every handler, the
    /// token file name and the clinical-system label sent with tracked events read this instance.
    /// </summary>
    private IApiService _apiService;
    private readonly JoyApiService _joy;
    private readonly ApiServiceManager _apiServiceManager;
    /// <summary>
    /// Read once from the static UserDataSettings when the window is constructed, so later changes
    /// to that setting are not seen through this field.
    /// </summary>
    private string _selectedService = UserDataSettings.SelectedService;

    /// <summary>
    /// Either the session manager's existing filters or a fresh FiltersData, chosen in the
    /// constructor.
    /// </summary>
    private FiltersData _filters;

    /// <summary>
    /// The open details window, or null; its Closed handler resets it to null, and many branches
    /// use that null check to tell whether the details view is showing.
    /// </summary>
    private DetailsWindow dw;
    private SpecificNudge _specificNudge;
    private SystemSettings _systemSettings;
    private SystemSettingsVM _systemSettingsVm;
    private SystemSettingsWindow systemSettingsWindow;
    private Notification _notification;
    /// <summary>
    /// The open service-preferences window, or null once its Closed handler has run.
    /// </summary>
    private ServicePreferencesWindow _sp;

    /// <summary>
    /// Tray icon created in InitializeTrayIcon; UpdateContextMenu gives it its menu.
    /// </summary>
    private System.Windows.Forms.NotifyIcon m_notifyIcon;
    private WindowState m_storedWindowState;

    /// <summary>
    /// Setting a non-empty token saves it to the per-user file, hands it to JoyApiService and to
    /// any open details view model, and, when the current user has no email yet, fills the email
    /// from the token's email claim. A null or empty value only updates the backing field, so
    /// nothing is written or passed on.
    /// </summary>
    private string AuthToken
    {
        get => _authToken;
        set
        {
            if (!string.IsNullOrEmpty(value))
            {
                SaveAuthToken(value);
                _joy.AuthToken = value;
                if (dw is not null)
                    (dw.DataContext as DetailsWindowVM)!.AutoToken = value;
                if (string.IsNullOrEmpty(_apiService.CurrentUser.Email))
                {
                    var token = new JsonWebToken(value);
                    _apiService.CurrentUser.Email = token.GetClaim("email").Value;
                }
            }
            _authToken = value;
        }
    }

    /// <summary>
    /// True while LoadSavedServices awaits JoyApiService; it blocks a second load, clicks on the
    /// plus button and the hover icons.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Set when the service becomes ready and the nudge button is updated; the plus button uses it
    /// to close an open details window and clear the flag instead of tracking a normal close.
    /// </summary>
    private bool _updateAvailable;
    /// <summary>
    /// Compared in WndProc against the message code and wParam to recognise a minimise system
    /// command.
    /// </summary>
    private int SC_MINIMIZE = 61472;
    private int SYSCOMMAND = 274;

    /// <summary>
    /// True only when JoyApiService holds at least one saved service; a null list and an empty list
    /// both count as none.
    /// </summary>
    private bool ServicesAvailable => _joy.CurrentSavedServices != null && _joy.CurrentSavedServices.Count > 0;

    private bool ShowProactiveAlert => false;

    /// <summary>
    /// Both flags of the API service must hold; the widget's visibility and most plus-button
    /// actions depend on this.
    /// </summary>
    private bool IsReady => _apiService.IsActive && _apiService.IsReady;

    private MultipleInstancesDialog _multipleInstancesDialog;
    private LoginDialog _loginDialog;
    private RegisterDialog _registerDialog;
    private Storyboard _forwardStoryboard;
    private Storyboard _reverseStoryboard;

    /// <summary>
    /// When set, the plus button opens the multiple-instances dialog and does nothing else.
    /// </summary>
    private bool _instanceChangeDetected;
    private string _authToken;
    /// <summary>
    /// File name for the saved token, combining the current user's identifier, organisation code
    /// and clinical system, so each combination keeps its own file in the NorleRex folder under
    /// local application data. It reads CurrentUser and CurrentOrganization directly, so both must
    /// be set whenever a token is loaded, saved or deleted.
    /// </summary>
    private string AuthTokenPath => $"{_apiService.CurrentUser.Identifier}_{_apiService.CurrentOrganization.Code}_{_apiService.ClinicalSystem}.dat";
    /// <summary>
    /// Timer started in the constructor that decides, one minute later, whether to show the
    /// first-use notification.
    /// </summary>
    private DispatcherTimer notificationDelayTimer;
    /// <summary>
    /// Set by the first press of the plus button; while false, the delayed notification may still
    /// appear.
    /// </summary>
    private bool hasOpened;
    /// <summary>
    /// The four icon timers give the settings and help icons a 1 s delay before showing on hover
    /// and a 3.5 s delay before hiding after the pointer leaves; each stops itself on its first
    /// tick.
    /// </summary>
    private DispatcherTimer _showHelpIconTimer;
    private DispatcherTimer _hideHelpIconTimer;
    private DispatcherTimer _showSettingIconTimer;
    private DispatcherTimer _hideSettingIconTimer;
    private readonly IWindowService windowService;
    /// <summary>
    /// Drag state for the plus button: _mousePosition holds the screen point where the press began,
    /// and _isDragging marks a press that turned into a window drag, so the click that follows it
    /// is ignored.
    /// </summary>
    private bool _isDragging;
    private Point? _mousePosition;

    /// <summary>
    /// Service and session events are subscribed before Start is called, so state and login events
    /// raised once the service runs reach this window. The storyboards are fetched before
    /// ApplySystemSettings because ManageWidgetColour removes them, and the settings objects are
    /// resolved last.
    /// </summary>
    public MainWindow(ILogger<MainWindow> logger, IServiceProvider serviceProvider, IWindowService windowService, ApiServiceManager apiServiceManager, JoyApiService joy, ISessionManager sessionManager)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;

        _apiServiceManager = apiServiceManager;
        _joy = joy;
        _joy.AuthFailed += JoyApiService_OnAuthFailed;
            
        _sessionManager = sessionManager;
        _sessionManager.FiltersChanged += SessionManagerOnFiltersChanged;
    
        _logger.LogInformation("Loading Main Window");

        _apiService = apiServiceManager.CurrentService;
        _apiService.StateChanged += ApiService_OnStateChanged;
        _apiService.LoginChanged += ApiService_OnDataChanged;
        _apiService.ServiceError += ApiService_OnServiceError;
        _apiService.Start();

        _filters = _sessionManager.HasFilters ? _sessionManager.Filters : new FiltersData();
    
        InitializeComponent();
        InitializeTrayIcon();

        WindowStartupLocation = WindowStartupLocation.Manual;
        // Places the widget 48 pixels in from the right and bottom edges of the work area, which
        // excludes the taskbar. Example: a work area ending at 1920 by 1040 and a 72 by 40 window
        // give Left 1800 and Top 952.
        var area = SystemParameters.WorkArea;
        Left = area.Right - Width - 48;
        Top = area.Bottom - Height - 48;

        _serviceProvider = serviceProvider;
        this.windowService = windowService;

        InitializeNotificationTimer();
        _forwardStoryboard = (Storyboard)FindResource("ForwardAnimation");
        _reverseStoryboard = (Storyboard)FindResource("ReverseAnimation");
        ApplySystemSettings();
        _showSettingIconTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
        _showSettingIconTimer.Tick += ShowSettingIcon_Tick;

        _hideSettingIconTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(3500) };
        _hideSettingIconTimer.Tick += HideSettingIcon_Tick;

        _showHelpIconTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1000)
        };
        _showHelpIconTimer.Tick += ShowHelpIcon_Tick;

        _hideHelpIconTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(3500)
        };
        _hideHelpIconTimer.Tick += HideHelpIcon_Tick;

        // The older settings window and its view model are resolved once here; the view model's
        // change events are subscribed only while an older settings window is open.
        _systemSettings = _serviceProvider.GetRequiredService<SystemSettings>();
        _systemSettingsVm = _serviceProvider.GetRequiredService<SystemSettingsVM>();
    }

    /// <summary>
    /// Persists the session filters on each change reported by the session manager, through
    /// SaveJcuFilters.
    /// </summary>
    private void SessionManagerOnFiltersChanged(object sender, VelraTix.Core.EventArguments.SessionChangeEventArgs e)
    {
        SaveJcuFilters();
    }
    
    /// <summary>
    /// Does nothing when the session manager holds no filters; otherwise the filter data saves
    /// itself.
    /// </summary>
    private async Task SaveJcuFilters()
    {
        if (!_sessionManager.HasFilters) return;
        await _sessionManager.Filters.SaveFilterData();
    }

    /// <summary>
    /// Called from the constructor, so the one-minute delay counts from window creation.
    /// </summary>
    private void InitializeNotificationTimer()
    {
        notificationDelayTimer = new DispatcherTimer();
        notificationDelayTimer.Interval = TimeSpan.FromMinutes(1);
        notificationDelayTimer.Tick += NotificationDelayTimer_Tick;
        notificationDelayTimer.Start();
    }

    /// <summary>
    /// It checks if the user has opened the app, if not, it shows a notification. Proactive alert feature
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void NotificationDelayTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping the timer first makes it fire only once.
        notificationDelayTimer.Stop();
        // The notification appears only if no user is signed in, the plus button has never been
        // pressed and the widget is on screen.
        if (_apiService.CurrentUser == null && !hasOpened && IsVisible)
        {
            ShowNotification();
        }
    }

    /// <summary>
    ///     Disables Minimise button
    /// </summary>
    /// <param name="hwnd"></param>
    /// <param name="msg"></param>
    /// <param name="wParam"></param>
    /// <param name="lParam"></param>
    /// <param name="handled"></param>
    /// <returns></returns>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // A system-command message whose wParam is the minimise code is marked handled, so default
        // processing never minimises the window; every message returns zero.
        switch (msg)
        {
            case var value when value == SYSCOMMAND && SC_MINIMIZE == wParam.ToInt32() :
                handled = true;
                break;
            default:
                break;
        }
        return IntPtr.Zero;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The hook needs the native window handle, which exists only once the source is
        // initialised; the null-conditional skips adding the hook if no HwndSource is found.
        System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle)?.AddHook(WndProc);
    }

    #region Setup tray Icon

    /// <summary>
    /// Initializes the tray icon for the NorleRex service.
    /// </summary>
    private void InitializeTrayIcon()
    {
        m_notifyIcon = new System.Windows.Forms.NotifyIcon();

        // The tooltip shows the major, minor and build parts of the executing assembly's version.
        var version = Assembly.GetExecutingAssembly().GetName().Version;

        m_notifyIcon.Text = $"NorleRex {version.ToString(3)}";
        m_notifyIcon.Visible = true;

        // The icon comes from an embedded resource; if the stream is missing, the tray icon is
        // still shown but has no image.
        using (var manifestResourceStream = Assembly.Load("NorleRex")
            .GetManifestResourceStream("NorleRex.Assets.velratix_icon.ico"))
        {
            if (manifestResourceStream is not null)
            {
                m_notifyIcon.Icon = new System.Drawing.Icon(manifestResourceStream);
            }
        }

        UpdateContextMenu();
    }

    /// <summary>
    /// Refreshes the context menu for the notification icon.
    /// </summary>
    private void UpdateContextMenu()
    {
        // Each menu item maps to one handler below, and each call replaces the whole menu strip.
        var contextMenu = new System.Windows.Forms.ContextMenuStrip();
        contextMenu.Items.Add("Restart", null, Restart);
        contextMenu.Items.Add("Settings", null, LaunchSettings);
        contextMenu.Items.Add("Contact Support", null, LaunchIntercom);
        contextMenu.Items.Add("Quit", null, CloseVelraTix);
        m_notifyIcon.ContextMenuStrip = contextMenu;
    }

    /// <summary>
    /// Launches the settings window for the NorleRex application.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">The event arguments.</param>
    private void LaunchSettings(object sender, EventArgs e)
    {
        // Resolves the older settings window from the container and shows it, without the
        // live-update subscriptions that ButtonSetting_OnClick adds.
        _systemSettings = _serviceProvider.GetRequiredService<SystemSettings>();
        _systemSettings.Show();
    }

    /// <summary>
    /// Launches the Intercom chat window.
    /// </summary>
    /// <param name="sender">The object that triggered the event.</param>
    /// <param name="e">The associated event arguments.</param>
    private void LaunchIntercom(object sender, EventArgs e)
    {
        // Looks for a chat window named IntercomChatWindow that was opened outside the window
        // service.
        var existingWindow = Application.Current.Windows.Cast<Window>().FirstOrDefault(x => x.Name.Equals("IntercomChatWindow"));
        // With the widget visible, chat opens through the window service, placed left of the
        // details window when that is open. With the widget hidden, a standalone chat window opens
        // in the bottom-right corner, or an existing one is raised and flashed.
        if (IsVisible)
        {
            if (dw == null)
            {
                _joy.TrackEvent(new JcuAmplitudeItem("jcu_service_window_opened",
                    _apiService.ClinicalSystem.ToString())).ConfigureAwait(false);
                windowService.ShowWindow<ChatWindow>(true);
            }
            else
            {
                windowService.ShowWindowLeftOfParent<DetailsWindow, ChatWindow>(true, false, 0, 0);
            }
        }
        else
        {
            if (existingWindow == null)
            {
                Window chatWindow = new ChatWindow(_serviceProvider);
                chatWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                // Setting Topmost on and then off brings the window to the front without leaving
                // it pinned above other windows.
                chatWindow.Topmost = true;
                chatWindow.Topmost = false;
                chatWindow.ShowInTaskbar = true;
                var area = SystemParameters.WorkArea;
                // Positions the chat 10 pixels in from the work area's right and bottom edges.
                chatWindow.Left = area.Right - chatWindow.Width - 10;
                chatWindow.Top = area.Bottom - chatWindow.Height - 10;
                chatWindow.Show();
            }
            else
            {
                existingWindow.Topmost = true;
                existingWindow.Topmost = false;
                WindowFlasher.Flash(existingWindow);
            }
        }
    }

    /// <summary>
    /// Restarts the NorleRex application with a popup.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">The event arguments.</param>
    /// <returns></returns>
    private void RestartWithPopup(object sender, EventArgs e)
    {
        ShowMultipleInstancesDialog();
    }

    /// <summary>
    /// Closes the VelraTix application.
    /// </summary>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="e">The event data.</param>
    private void CloseVelraTix(object sender, EventArgs e)
    {
        // Ends the process at once with exit code 1, skipping the normal WPF shutdown sequence.
        Environment.Exit(1);
    }

    /// <summary>
    /// Restarts the application.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">The event arguments.</param>
    private void Restart(object sender, EventArgs e)
    {
        // A new copy of the executable is started before this one shuts down.
        Process.Start(System.Windows.Forms.Application.ExecutablePath);
        Application.Current.Shutdown();
    }

    #endregion

    #region Window Management
    private void HideMainWindow()
    {
        Hide();
        _logger.LogInformation("MainWindow hidden");
    }

    private void ShowMainWindow()
    {
        Show();
        _logger.LogInformation("MainWindow shown");
        // Showing the widget closes any standalone support chat, because LaunchIntercom sends chat
        // through the window service while the widget is visible.
        var existingWindow = Application.Current.Windows.Cast<Window>().FirstOrDefault(x => x.Name.Equals("IntercomChatWindow"));
        existingWindow?.Close();
        _joy.TrackEvent(new JcuAmplitudeItem("jcu_main_window_opened",
            _apiService.ClinicalSystem.ToString())).ConfigureAwait(false);
    }
    #endregion
    #region Events

    /// <summary>
    /// Handles the event when the JoyApiService experiences an authentication failure.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    void JoyApiService_OnAuthFailed(object sender, EventArgs e) => Dispatcher.BeginInvoke(async () =>
    {
        // Runs on the UI thread. Attached windows close, the widget hides, and the token file is
        // deleted while the current user is still known, because the file name depends on it. The
        // session-expired dialog is modal, so the restart waits until the user dismisses it.
        dw?.Close();
        _specificNudge?.Close();
        HideMainWindow();
        DeleteAuthToken();
        ShowSessionExpiredDialog();
        Restart(this, EventArgs.Empty);
    });

    void ApiService_OnStateChanged(object sender, EventArgs e)
    {
        // With the skinny appearance selected and the widget hidden, a state change only shows the
        // widget and skips the rest of this handler.
        if (_systemSettingsVm.SelectedAppearance.Equals(VelraTix.Core.Enums.SystemSettingsAppearance.Skinny) && !this.IsVisible)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => ShowMainWindow()));
            return;
        }
        Dispatcher.BeginInvoke(async () =>
        {
            ManageWidgetAppearance();
            // If the service is inactive, every attached window closes and the widget hides. If it
            // is ready, saved services load only when none are held yet, and the nudge button
            // shows whether any exist.
            if (!_apiService.IsActive)
            {
                dw?.Close();
                _specificNudge?.Close();
                _sp?.Close();
                Hide();
            }
            else if (IsReady)
            {
                if (!ServicesAvailable) await LoadSavedServices();
                nudgeButton.Visibility = ServicesAvailable ? Visibility.Visible : Visibility.Hidden;
                _updateAvailable = true;
            }
        });
    }

    private void ApiService_OnServiceError(object sender, ServiceErrorEventArgs args)
    {
        // Errors from the API service are logged, then shown as a modal message on the UI thread.
        _logger.LogError("Error message shown: {error}", args.message);
        Dispatcher.BeginInvoke(async () =>
        {
            ShowMessageDialogue(args.title, args.message);
        });
    }

    async void ApiService_OnDataChanged(object sender, EventArgs e)
    {
        // A current patient means only the patient changed: an open details view gets the new
        // patient and nothing else runs, so authentication and service loading happen only while
        // no patient is set.
        if (_apiService.CurrentPatient != null)
        {
            if (dw?.DataContext is DetailsWindowVM detailsVm)
            {
                detailsVm.Patient = _apiService.CurrentPatient;
            }
            return;
        }
        _logger.LogDebug("Application Data Changed");
        // Dispatcher.Invoke returns the async lambda's task, and awaiting it keeps this handler
        // pending until authentication and loading finish.
        await Dispatcher.Invoke(async () =>
        {
            ManageWidgetAppearance();
            // send the auth token to the backend once the user has logged in
            if (_apiService.CurrentOrganization is not null && _apiService.CurrentUser is not null)
            {
                await Authenticate();
            }

            if (IsReady)
            {
                // The widget is shown and stray prompts are closed only when no details window is
                // open; an open details view is left as it is.
                if (dw == null)
                {
                    Show();
                    _specificNudge?.Close();
                    _sp?.Close();
                }

                // While the service is ready, services reload on every data change, unlike the
                // state handler, which loads them only when none are held.
                await LoadSavedServices();

                if (dw == null)
                {
                    nudgeButton.Visibility = ServicesAvailable ? Visibility.Visible : Visibility.Hidden;
                    _updateAvailable = true;
                }

                if (ShowProactiveAlert)
                {
                    _specificNudge = new SpecificNudge();
                    _specificNudge.ShowInTaskbar = false;
                    _specificNudge.Owner = this;
                    _specificNudge.FirstName = _apiService.CurrentPatient.FirstName;
                    _specificNudge.Left = Left + Width - _specificNudge.Width;
                    _specificNudge.Show();
                    _specificNudge.Top = Top - _specificNudge.Height - VerticalOffset;
                    _specificNudge.DialogueClosed += _specificNudge_DialogueClosed;
                }
                // A failure while tracking the event is logged at debug level and does not stop
                // the handler.
                try
                {
                    _joy.TrackEvent(new JcuAmplitudeItem("jcu_patient_changed",
                        _apiService.ClinicalSystem.ToString()));
                }
                catch (Exception exception)
                {
                    _logger.LogDebug("Error tracking event, {ex}", exception.Message);
                }

            }
            else
            {
                // When the service is not ready, every attached window closes, the widget hides
                // and the update flag clears.
                _specificNudge?.Close();
                dw?.Close();
                _sp?.Close();
                Hide();
                _updateAvailable = false;
            }
        });
    }
    
    /// <summary>
    /// Positions the notification above the widget with the right edges aligned; Top is set after
    /// Show.
    /// </summary>
    private void ShowNotification()
    {
        _notification = new Notification();
        _notification.ShowInTaskbar = false;
        _notification.Owner = this;
        _notification.Left = Left + Width - _notification.Width;
        _notification.Show();
        _notification.Top = Top - _notification.Height - VerticalOffset;
        _notification.DialogueClosed += _notification_DialogueClosed;
        _notification.MainOpened += _notification_Clicked;
    }

    private void _notification_DialogueClosed(object sender, bool showInsights)
    {
        _notification?.Close();
    }

    /// <summary>
    /// Clicking the notification opens service preferences on first use, while the preference flag
    /// is still set, and opens the details window after that.
    /// </summary>
    private void _notification_Clicked(object sender, bool showInsights)
    {
        if (_sp == null && SystemSettingsData.ShowservicePreference)
        {
            ShowServiceWindow();
        }
        else
        {
            ShowDetailsWindow();
        }

        _notification?.Close();
    }

    /// <summary>
    /// The nudge reports whether the user chose to see insights; that choice opens details on the
    /// insights view, and both outcomes are tracked.
    /// </summary>
    private void _specificNudge_DialogueClosed(object sender, bool showInsights)
    {
        _specificNudge?.Close();
        if (showInsights)
        {
            ShowDetailsWindow(typeof(InsightsVM));
            _joy.TrackEvent(new JcuAmplitudeItem("jcu_proactive_alert_options",
                _apiService.ClinicalSystem.ToString()));
        }
        else
        {
            _joy.TrackEvent(new JcuAmplitudeItem("jcu_proactive_alert_ignore",
                _apiService.ClinicalSystem.ToString()));
        }
    }

    /// <summary>
    /// A left-button press anywhere on the widget starts a window drag.
    /// </summary>
    private void MainWindow_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    /// <summary>
    /// Records where the press began in screen coordinates, so movement is measured against a fixed
    /// point even as the window moves.
    /// </summary>
    private void ButtonPlus_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        _isDragging = false;
        _mousePosition = PointToScreen(e.GetPosition(this));
    }

    private void ButtonPlus_OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging && _mousePosition != null)
        {
            var position = PointToScreen(e.GetPosition(this));
            var diff = position - _mousePosition;

            // A squared distance above 20, about 4.5 pixels, counts as a drag. Example: moving 3
            // right and 4 down gives 9 + 16 = 25, so capture is released and the window drags,
            // while 2 and 3 gives 13 and stays a click.
            if (diff?.LengthSquared > 20)
            {
                _isDragging = true;
                // The button's mouse capture is released so DragMove can take over the mouse.
                ButtonPlus.ReleaseMouseCapture();
                DragMove();
            }
        }
    }

    private void ButtonPlus_OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        _isDragging = false;
        _mousePosition = null;
    }

    private void ButtonPlus_OnClick(object sender, RoutedEventArgs e)
    {
        // Any press, even one that ended a drag, marks the widget as opened and so stops the
        // first-use notification.
        hasOpened = true;
        // A click that ends a drag is swallowed and the drag state is reset.
        if (_isDragging)
        {
            _isDragging = false;
            _mousePosition = null;
            return;
        }

        _joy.TrackEvent(new JcuAmplitudeItem("jcu_widget_plus_button_clicked",
            _apiService.ClinicalSystem.ToString()));
        if (_instanceChangeDetected)
        {
            ShowMultipleInstancesDialog();
            return;
        }
        // Clicks are ignored while the API is not ready or services are still loading.
        if (!IsReady || _isLoading) return;

        nudgeButton.Visibility = Visibility.Hidden;

        // The plus button works as a toggle. With no settings window tracked, it opens service
        // preferences on first use, or else opens details if they are closed and closes them if
        // they are open; with a settings window tracked, it closes that window instead.
        if (systemSettingsWindow == null)
        {
            if (_sp == null && SystemSettingsData.ShowservicePreference)
            {
                ShowServiceWindow();
                _notification?.Close();
                _joy.TrackEvent(new JcuAmplitudeItem("jcu_service_window_opened",
                    _apiService.ClinicalSystem.ToString()));
            }
            else
            {
                if (dw == null)
                {
                    ShowDetailsWindow();
                    // Opening details also closes the support chat.
                    if (windowService.WindowIsOpen<ChatWindow>())
                    {
                        windowService.CloseWindow<ChatWindow>();
                    }
                    _notification?.Close();
                }
                else
                {
                    // When an update was flagged, closing details also clears the flag and keeps
                    // the nudge hidden; otherwise preferences and details both close and the close
                    // is tracked.
                    if (dw != null && _updateAvailable)
                    {
                        dw?.Close();
                        nudgeButton.Visibility = Visibility.Hidden;
                        _updateAvailable = false;
                    }
                    else
                    {
                        _sp?.Close();
                        dw?.Close();

                        _joy.TrackEvent(new JcuAmplitudeItem("jcu_details_window_closed",
                            _apiService.ClinicalSystem.ToString()));
                    }
                }
            }
               
        }
        else
        {
            systemSettingsWindow?.Close();
            _joy.TrackEvent(new JcuAmplitudeItem("jcu_settings_window_closed",
                _apiService.ClinicalSystem.ToString()));
        }


        // Any click that gets this far dismisses the proactive nudge.
        _specificNudge?.Close();
    }

    /// <summary>
    /// Shows the service window with the option to disable the service preference.
    /// </summary>
    private void ShowServiceWindow(Type? viewModelType = null)
    {
        // The preference flag is cleared and saved before the window opens, so preferences are
        // offered automatically only once.
        SystemSettingsData.ShowservicePreference = false;
        SystemSettingsData.SaveSettings();
        // A second call while the window is open does nothing.
        if (_sp == null)
        {
            nudgeButton.Visibility = Visibility.Hidden;
            _updateAvailable = false;
            var servicePrefVM = _serviceProvider.GetRequiredService<ServicePreferencesWindowVM>();
            // When the view model asks to hide, preferences close and details open in their place.
            servicePrefVM.OnServicePreferanceHideRequested = () =>
            {
                _sp.Close();
                ShowDetailsWindow();
            };
            _sp = _serviceProvider.GetRequiredService<ServicePreferencesWindow>();
            _sp.DataContext = servicePrefVM;
            _sp.ShowInTaskbar = false;
            _sp.Owner = this;
            // Clearing _sp on close lets the next click open details, and the reverse animation
            // returns the widget to its closed shape.
            _sp.Closed += (o, args) => { 
                _sp = null;
                CloseTransitionAnimation();
            };
            // Anchored above the widget with the right edges aligned. Example: a widget with Left
            // 1000 and Width 72 and a 400-wide window give Left 672, so both end at 1072.
            _sp.Top = Top - _sp.Height - VerticalOffset;
            _sp.Left = Left + Width - _sp.Width;
            _sp.Show();
            ShowTransitionAnimation();
            
        }
    }

private void ServicePreference_Closed(object sender, EventArgs e)
{
    ShowDetailsWindow();
}

/// <summary>
/// Opens the details window only if none is open; a call while one exists does nothing, so the
/// requested view and listing are then ignored. viewModelType chooses the root view, and a listing
/// is routed only for referrals or signposting; any other type leaves it unused.
/// </summary>
public void ShowDetailsWindow(Type? viewModelType = null, Listing listing = null)
{
    if (dw == null)
    {
        // The hover icons and the nudge hide because they belong to the collapsed widget.
        SettingsIcon.Visibility = Visibility.Collapsed;
        HelpIcon.Visibility = Visibility.Collapsed;
        nudgeButton.Visibility = Visibility.Hidden;
        _updateAvailable = false;
        var detailVM = _serviceProvider.GetRequiredService<DetailsWindowVM>();
        detailVM.Organization = _apiService.CurrentOrganization;
        detailVM.Patient = _apiService.CurrentPatient;
        detailVM.User = _apiService.CurrentUser;

        if (viewModelType != null)
        {
            detailVM.ChangeRootViewModel(viewModelType);
            if (listing != null)
            {
                if (viewModelType == typeof(ReferralsVM))
                {
                    detailVM.NavigateToReferrals(listing);
                }
                else if (viewModelType == typeof(SignpostingVM))
                {
                    detailVM.NavigateToSignposting(listing);
                }
            }
        }

        // The window comes from the container and gets its view model afterwards, and its logout
        // button is bound to the view model's logout command.
        dw = _serviceProvider.GetRequiredService<DetailsWindow>();
        dw.DataContext = detailVM;
        dw.UserDetailPane.LogoutButton.Command = detailVM.NavigateToLogoutCommand;
        dw.ShowInTaskbar = false;
        dw.Owner = this;
        // Closing resets dw so the next click reopens details, and it runs the reverse transition.
        dw.Closed += (o, args) =>
        {
            dw = null;
            CloseTransitionAnimation();
        };
            
        dw.Loaded += (o, args) =>
        {
            _joy.TrackEvent(new JcuAmplitudeItem("jcu_details_window_loaded",
                _apiService.ClinicalSystem.ToString()));
        };
        dw.Top = Top - dw.Height - VerticalOffset;
        dw.Left = Left + Width - dw.Width;

        // Registering with the window service lets ShowWindowLeftOfParent place the chat window
        // beside this one.
        windowService.AddWindow(dw);

        _joy.TrackEvent(new JcuAmplitudeItem("jcu_details_window_opened",
            _apiService.ClinicalSystem.ToString()));
        dw.Show();

        ShowTransitionAnimation();
    }
}

public void ShowTransitionAnimation()
{
    // At the skinny size the widget collapses to a 40-pixel round button and narrows to 102
    // pixels, and Left moves by the difference so the right edge stays put. Example: from width
    // 121, Left grows by 19.
    if (SystemSettingsData.WidgetSize == VelraTix.Core.Enums.SystemSettingsSize.Skinny)
    {
        OuterBorder.CornerRadius = new CornerRadius(25, 25, 25, 25);
        ButtonPlus.Margin = new Thickness(0);
        WidgetGrid.Width = WidgetGrid.Height = 40;
        ButtonPlus.HorizontalAlignment = HorizontalAlignment.Center;
        Left += Width - 102;
        Width = 102;
    }
    // The dots hide and the forward storyboard starts for the opened state.
    DotsGrid.Visibility = Visibility.Collapsed;
    _forwardStoryboard.Begin();
}

private void ReverseAnimation_Completed(object? sender, EventArgs e)
{
    // Once the reverse run finishes, removing the forward storyboard releases the values it held.
    _forwardStoryboard.Remove();
}

public void CloseTransitionAnimation()
{
    // Runs the reverse storyboard and, at the skinny size, restores the pill shape 121 pixels wide
    // with the right edge fixed, so from 102 pixels Left moves back by 19.
    _reverseStoryboard.Begin();
    DotsGrid.Visibility = Visibility.Visible;
    if (SystemSettingsData.WidgetSize == VelraTix.Core.Enums.SystemSettingsSize.Skinny)
    {
        ButtonPlus.Margin = new Thickness(4);
        WidgetGrid.Height = 40;
        WidgetGrid.Width = 81;
        ButtonPlus.HorizontalAlignment = HorizontalAlignment.Left;
        OuterBorder.CornerRadius = new CornerRadius(20, 20, 0, 20);
        Left += Width - 121;
        Width = 121;
    }
}

/// <summary>
/// Keeps each attached window anchored above the widget, right edges aligned, while the widget is
/// dragged.
/// </summary>
private void MainWindow_OnLocationChanged(object sender, EventArgs e)
{
    if (dw is not null)
    {
        dw.Top = Top - dw.Height - VerticalOffset;
        dw.Left = Left + Width - dw.Width;
    }

    if (_sp is not null)
    {
        _sp.Top = Top - _sp.Height - VerticalOffset;
        _sp.Left = Left + Width - _sp.Width;
    }

    if (_specificNudge is not null)
    {
        _specificNudge.Top = Top - _specificNudge.Height - VerticalOffset;
        _specificNudge.Left = Left + Width - _specificNudge.Width;
    }
}

/// <summary>
/// Topmost is set on activation and on deactivation alike, so the window stays above other windows
/// when focus moves away.
/// </summary>
private void Window_Activated(object? sender, EventArgs e)
{
    ((Window)sender).Topmost = true;
}

private void Window_Deactivated(object sender, EventArgs e)
{
    ((Window)sender).Topmost = true;
}

#endregion

/// <summary>
/// Prefills the registration form with the user's first name and any known email. On OK a person is
/// created with the entered password; failure shows a message and success is tracked. A cancelled
/// dialog does nothing.
/// </summary>
private async Task RegisterWithDialog()
{
    var rw = new RegisterDialog();
    if (!string.IsNullOrEmpty(_apiService.CurrentUser.Email))
        rw.Email = _apiService.CurrentUser.Email;
    rw.FirstName = _apiService.CurrentUser.FirstName;
    if (rw.ShowDialog() == true)
    {
        var email = rw.Email;
        var password = rw.Password;

        if (!await CreatePerson(email, password))
        {
            ShowMessageDialogue("Hmm ... something went wrong", "Sorry about that. We're not sure why this happened. Please try again later.");
        }
        else
        {
            _joy.TrackEvent(new JcuAmplitudeItem("jcu_account_created",
                _apiService.ClinicalSystem.ToString()));
        }
    }
}

#region Login management

/// <summary>
/// Steps run in order, and each can end the flow. It skips while a login or register dialog is
/// tracked or no user is known, stops if a saved token loads, and registers the organisation when
/// it has no Joy id, stopping if that fails. Then, guarded by _waitingForAuth so overlapping calls
/// from data changes do not run twice, it creates the person or signs in.
/// </summary>
async Task Authenticate()
{
    if (_loginDialog != null || _registerDialog != null)
        return;

    if (_apiService.CurrentUser == null)
        return;

    //Handle new login token being generated
    if (await LoadAuthToken()) return;

    if (string.IsNullOrEmpty(_apiService.CurrentOrganization?.JoyId))
    {
        if (!await CreateOrganisation())
        {
            return;
        }
    }

    if (_waitingForAuth)
        return;

    _waitingForAuth = true;

    try
    {
        // An unknown person is created from the user's email without a password; if that gives no
        // token, the registration dialog asks for one.
        if (!await CheckPersonExists())
        {
            if (!await CreatePersonWithToken(_apiService.CurrentUser.Email))
            {
                await RegisterWithDialog();
            }
            else
            {
                _joy.TrackEvent(new JcuAmplitudeItem("jcu_account_created",
                    _apiService.ClinicalSystem.ToString()));
            }
        }
        else if (!await SignInWithToken())
        {
            // Clearing the field keeps the loop going until a sign-in sets a token. Each failed
            // password reopens the dialog with the invalid flag set, and cancelling leaves the
            // user unauthenticated.
            _authToken = null;
            var passwordInvalid = false;
            while (AuthToken is null)
            {
                var ld = new LoginDialog();
                ld.FirstName = _apiService.CurrentUser.FirstName;
                ld.PasswordInvalid = passwordInvalid;
                if (ld.ShowDialog() != true) break;
                var password = ld.Password;
                if (!await SignIn(password))
                    passwordInvalid = true;
            }
        }
    }
    finally
    {
        // The guard resets even if a step throws, so later data changes can retry.
        _waitingForAuth = false;
    }
}

/// <summary>
/// Hides the button image, and at non-skinny sizes also the triangle and dots, then starts a
/// spinner. Medium and skinny use the large animation; small and any other size use the small one.
/// </summary>
public async void ShowLoadingAnimation()
{
    if (SystemSettingsData.WidgetSize != VelraTix.Core.Enums.SystemSettingsSize.Skinny)
    {
        TriangleGrid.Visibility = Visibility.Collapsed;
        DotsGrid.Visibility = Visibility.Collapsed;
    }

    ButtonImage.Visibility = Visibility.Collapsed;
    var animationName = "";
    switch (SystemSettingsData.WidgetSize)
    {
        case VelraTix.Core.Enums.SystemSettingsSize.Medium or VelraTix.Core.Enums.SystemSettingsSize.Skinny:
            LoadingAnimationLarge.Visibility = Visibility.Visible;
            animationName = "LoadingAnimationLargeStoryboard";
            break;
        default:
            LoadingAnimationSmall.Visibility = Visibility.Visible;
            animationName = "LoadingAnimationSmallStoryboard";
            break;
    }

    var storyboard = (Storyboard)FindResource(animationName);
    storyboard.Begin();
}

public void HideLoadingAnimation()
{
    // Mirrors ShowLoadingAnimation; the dots come back only when no details window is open, since
    // the transition hides them while details are shown.
    if (SystemSettingsData.WidgetSize != VelraTix.Core.Enums.SystemSettingsSize.Skinny)
    {
        TriangleGrid.Visibility = Visibility.Visible;
        if (dw is null)
        {
            DotsGrid.Visibility = Visibility.Visible;
        }
    }

    ButtonImage.Visibility = Visibility.Visible;
    var animationName = "";
    switch (SystemSettingsData.WidgetSize)
    {
        case VelraTix.Core.Enums.SystemSettingsSize.Medium or VelraTix.Core.Enums.SystemSettingsSize.Skinny:
            LoadingAnimationLarge.Visibility = Visibility.Collapsed;
            animationName = "LoadingAnimationLargeStoryboard";
            break;
        default:
            LoadingAnimationSmall.Visibility = Visibility.Collapsed;
            animationName = "LoadingAnimationSmallStoryboard";
            break;
    }

    var storyboard = (Storyboard)FindResource(animationName);
    storyboard.Remove();
}

/// <summary>
/// The _isLoading check stops a second load from running while the first awaits JoyApiService; the
/// spinner shows for the whole load.
/// </summary>
async Task LoadSavedServices()
{
    if (_isLoading)
        return;
    _isLoading = true;

    ShowLoadingAnimation();
    await _joy.LoadSavedServices();
    HideLoadingAnimation();
    _isLoading = false;
}

/// <summary>
/// Looks for the token file for the current user, organisation and clinical system and decrypts it.
/// Assigning through AuthToken rewrites the file and hands the token to JoyApiService. The decoded
/// string is never null, so a file that exists and decrypts gives true, while a missing file gives
/// false and leaves the field cleared.
/// </summary>
async Task<bool> LoadAuthToken()
{
    _authToken = null;
    var fullpath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorleRex"), AuthTokenPath);
    if (File.Exists(fullpath))
    {
        using var stream = new FileStream(fullpath, FileMode.Open);
        var data = DecryptDataFromStream(DataProtectionScope.CurrentUser, stream);
        stream.Close();
        AuthToken = Encoding.UTF8.GetString(data);
        return _authToken != null;
    }
    return false;
}

public void DeleteAuthToken()
{
    // Logs at error level before acting; without a user identifier nothing is deleted, because the
    // file name needs it.
    _logger.LogError("DELETING TOKEN");
    _logger.LogError(_apiService.CurrentUser?.Identifier);
    if (string.IsNullOrEmpty(_apiService.CurrentUser?.Identifier)) return;
    var fullpath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorleRex"), AuthTokenPath);
    if (File.Exists(fullpath)) File.Delete(fullpath);
}

public void ShowSessionExpiredDialog()
{
    new SessionExpiredDialog().ShowDialog();
}

public void ShowMultipleInstancesDialog()
{
    _logger.LogInformation("MultipleInstancesDialog shown");
    // Only one instance dialog is kept; later calls bring the existing one forward.
    if (_multipleInstancesDialog != null)
    {
        _multipleInstancesDialog.Activate();
        return;
    }
    _multipleInstancesDialog = new MultipleInstancesDialog();
    _multipleInstancesDialog.Show();
}

/// <summary>
/// Does nothing for an empty token or an unknown user; otherwise the token's UTF-8 bytes go through
/// EncryptionHelper with current-user scope into the same file LoadAuthToken reads.
/// </summary>
void SaveAuthToken(string token)
{
    if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(_apiService.CurrentUser?.Identifier))
        return;
    var data = Encoding.UTF8.GetBytes(token);
    // OpenOrCreate does not truncate, so a shorter token overwrites only the front of a longer
    // file; DecryptDataFromStream reads only as many bytes as the leading length says. The
    // NorleRex folder under local application data must already exist, since FileStream
    // does not create directories.
    var stream = new FileStream(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorleRex"), AuthTokenPath), FileMode.OpenOrCreate);
    EncryptionHelper.EncryptDataToStream(data, DataProtectionScope.CurrentUser, stream);
    stream.Close();
}

async Task<bool> CreateOrganisation()
{
    // A missing organisation code is logged and reported to Rollbar, but registration still goes
    // ahead.
    if (string.IsNullOrEmpty(_apiService.CurrentOrganization.Code))
    {
        _logger.LogError(
            "No code for organization when registering. organisation data: {org} user data: {user}", _apiService.CurrentOrganization, _apiService.CurrentUser?.Identifier);
        RollbarProvider.Instance.Error($"No code for organization when registering. organisation data: {_apiService.CurrentOrganization} user data: {_apiService.CurrentUser?.Identifier}");
    }
    // The returned Joy id is stored on the current organisation even when null; success means a
    // non-null id.
    var joyId = await _joy.RegisterOrganization(_apiService.CurrentOrganization.Name, _apiService.CurrentOrganization.Code);
    _apiService.CurrentOrganization.JoyId = joyId;
    return joyId != null;
}

async Task<bool> CheckPersonExists()
{
    // A person is looked up by clinical system, the organisation's Joy id and the user identifier;
    // a null id means no match.
    var personId = await _joy.FindPerson(_apiService.ClinicalSystem, _apiService.CurrentOrganization.JoyId,
        _apiService.CurrentUser.Identifier);
    return personId != null;
}

/// <summary>
/// Registers with the password also used as its confirmation, plus the user's names; the returned
/// token goes through AuthToken, so a successful registration is saved and passed on.
/// </summary>
async Task<bool> CreatePerson(string email, string password)
{
    var details = new PersonDetails()
    {
        email = email,
        password = password,
        password_confirmation = password,
        given_name = _apiService.CurrentUser.FirstName,
        family_name = _apiService.CurrentUser.LastName
    };
    AuthToken = await _joy.RegisterPerson(details, _apiService.ClinicalSystem,
        _apiService.CurrentOrganization.JoyId, _apiService.CurrentUser.Identifier);
    return AuthToken != null;
}

/// <summary>
/// Works like CreatePerson but without a password, using the token-based registration call.
/// </summary>
async Task<bool> CreatePersonWithToken(string email)
{
    var details = new PersonDetails()
    {
        email = email,
        given_name = _apiService.CurrentUser.FirstName,
        family_name = _apiService.CurrentUser.LastName
    };
    AuthToken = await _joy.RegisterPersonWithToken(details, _apiService.ClinicalSystem,
        _apiService.CurrentOrganization.JoyId, _apiService.CurrentUser.Identifier);
    return AuthToken != null;
}

/// <summary>
/// Both sign-in methods return whether JoyApiService gave back a token; a non-null token is saved
/// and passed on through AuthToken.
/// </summary>
async Task<bool> SignIn(string password)
{
    AuthToken = await _joy.SignIn(_apiService.ClinicalSystem, _apiService.CurrentOrganization.JoyId,
        _apiService.CurrentUser.Identifier, password);
    return AuthToken != null;
}

async Task<bool> SignInWithToken()
{
    AuthToken = await _joy.SignInWithToken(_apiService.ClinicalSystem, _apiService.CurrentOrganization.JoyId,
        _apiService.CurrentUser.Identifier);
    return AuthToken != null;
}

private void ShowMessageDialogue(string title, string message)
{
    // Shows a modal message centred on screen, with no owner window.
    var dialog = new MessageBoxDialog(null, VelraTix.Core.Enums.WindowOpenPosition.Center, 0, 0)
        { Title = title, Message = message };
    dialog.ShowDialog();
}

/// <summary>
/// Reads a 4-byte length, decoded by BitConverter in machine byte order, then that many protected
/// bytes, which ProtectedData unprotects in the given scope. Example: a length prefix of 200 reads
/// 200 bytes and returns their decrypted form. A null stream throws ArgumentNullException and an
/// unreadable one throws IOException.
/// </summary>
public static byte[] DecryptDataFromStream(DataProtectionScope scope, Stream s)
{
    // Make sure we were passed a valid stream.
    if (s == null)
    {
        throw new ArgumentNullException(nameof(s));
    }

    // Determine the number of bytes we will need to read from the front of the stream.
    var length = 0;
    var lengthArray = new byte[4];

    // Read the length of the encrypted data.
    if (s.CanRead)
    {
        s.Read(lengthArray, 0, 4);
        length = BitConverter.ToInt32(lengthArray, 0);
    }
    else
    {
        throw new IOException("Could not read the stream.");
    }

    // Allocate the buffer.
    var inBuffer = new byte[length];

    // Read the encrypted data.
    byte[]? outBuffer;
    if (s.CanRead)
    {
        s.Read(inBuffer, 0, length);

        // Decrypt the data.
        outBuffer = ProtectedData.Unprotect(inBuffer, null, scope);
    }
    else
    {
        throw new IOException("Could not read the stream.");
    }

    // Return the decrypted data.
    return outBuffer;
}

#endregion

#region SettingsWindow

/// <summary>
/// Set while Authenticate is creating or signing in a person, so overlapping calls return early.
/// </summary>
bool _waitingForAuth;

/// <summary>
/// The FeatureFlags:EnableRecording app setting picks the settings screen, and a missing key means
/// false. With the flag, the newer window opens through the window service, with its command
/// handler attached only while it is open. Without it, the older window opens or is activated, and
/// the view model's appearance, size and colour events update the widget live until it closes.
/// </summary>
private void ButtonSetting_OnClick(object sender, RoutedEventArgs e)
{
    var enableRecording = ConfigurationManager.AppSettings["FeatureFlags:EnableRecording"] != null && Convert.ToBoolean(ConfigurationManager.AppSettings["FeatureFlags:EnableRecording"]!);
    try
    {
        if (enableRecording)
        {
            if (windowService.WindowIsOpen<SystemSettingsWindow>())
            {
                windowService.ShowWindow<SystemSettingsWindow>(true);
            }
            else
            {
                var vm = _serviceProvider.GetRequiredService<SystemSettingsViewModel>();
                vm.OnExecuteCommand += HandleSettingsCommand;
                var window = _serviceProvider.GetRequiredService<SystemSettingsWindow>();
                window.Closed += (_, _) =>
                { 
                    CloseTransitionAnimation();
                    vm.OnExecuteCommand -= HandleSettingsCommand;
                };
                windowService.ShowWindow<SystemSettingsWindow>(true);
                ShowTransitionAnimation();
            }
            
        }
        else
        {
            if (_systemSettings is not null && _systemSettings.IsVisible)
            {
                _systemSettings.Activate();
            }
            else
            {
                _systemSettings = _serviceProvider.GetRequiredService<SystemSettings>();
                _systemSettings.Show();
                _systemSettings.Closed += (o, args) =>
                {
                    _systemSettingsVm.SystemSettingsAppearanceChanged -= ManageWidgetAppearance;
                    _systemSettingsVm.SystemSettingsSizeChanged -= ManageWidgetSize;
                    _systemSettingsVm.SystemSettingsColourChanged -= ManageWidgetColour;
                    _systemSettings = null;
                };
                _systemSettingsVm.SystemSettingsAppearanceChanged += ManageWidgetAppearance;
                _systemSettingsVm.SystemSettingsSizeChanged += ManageWidgetSize;
                _systemSettingsVm.SystemSettingsColourChanged += ManageWidgetColour; 
            }
        }
    }
    catch (Exception ex)
    {
        // Failures are reported to Rollbar and logged instead of being thrown.
        RollbarProvider.Instance.Error($"[MainWindow::ButtonSetting_OnClick]->error message: {ex.Message} | {ex.StackTrace}");
        _logger.LogError("[MainWindow::ButtonSetting_OnClick]->error message: {Message} | {StackTrace}", ex.Message, ex.StackTrace);
    }
}

private void HandleSettingsCommand(object sender, SystemSettingsType e)
{
    // Choosing the older settings screen opens it with the same live updates, then closes the
    // newer settings window. One that is still open is brought forward instead.
    if (e== SystemSettingsType.Settings && _systemSettings is not null && _systemSettings.IsVisible)
    {
        _systemSettings.Activate();
    }
    else if (e== SystemSettingsType.Settings)
    {
        _systemSettingsVm.SystemSettingsAppearanceChanged += ManageWidgetAppearance;
        _systemSettingsVm.SystemSettingsSizeChanged += ManageWidgetSize;
        _systemSettingsVm.SystemSettingsColourChanged += ManageWidgetColour;
        _systemSettings = _serviceProvider.GetRequiredService<SystemSettings>();
        _systemSettings.Show();
        _systemSettings.Closed += (_, _) => {
            _systemSettingsVm.SystemSettingsAppearanceChanged -= ManageWidgetAppearance;
            _systemSettingsVm.SystemSettingsSizeChanged -= ManageWidgetSize;
            _systemSettingsVm.SystemSettingsColourChanged -= ManageWidgetColour;
        };
    }
    if (windowService.WindowIsOpen<SystemSettingsWindow>())
    {
        _serviceProvider.GetRequiredService<SystemSettingsWindow>().Close();
    }
}

private void HideHelpIcon_Tick(object? sender, EventArgs e)
{
    HelpIcon.Visibility = Visibility.Collapsed;
    _hideHelpIconTimer.Stop();
}

/// <summary>
/// The help icon appears only while no details window is open.
/// </summary>
private void ShowHelpIcon_Tick(object? sender, EventArgs e)
{
    if (dw is null)
    {
        HelpIcon.Visibility = Visibility.Visible;
    }

    _showHelpIconTimer.Stop();
}

/// <summary>
/// The settings icon likewise appears only while no details window is open.
/// </summary>
private void ShowSettingIcon_Tick(object? sender, EventArgs e)
{
    if (dw is null)
    {
        SettingsIcon.Visibility = Visibility.Visible;
    }

    _showSettingIconTimer.Stop();
}

private void HideSettingIcon_Tick(object? sender, EventArgs e)
{
    SettingsIcon.Visibility = Visibility.Collapsed;
    _hideSettingIconTimer.Stop();
}

/// <summary>
/// Hovering cancels any pending hide and, unless services are loading or an unminimised details
/// window is open, starts the 1 s show delay.
/// </summary>
private void On_MouseEnter(object sender, MouseEventArgs e)
{
    _hideSettingIconTimer.Stop();
    _hideHelpIconTimer.Stop();
    if (!_isLoading)
    {
        if (dw is null || dw.WindowState == WindowState.Minimized)
        {
            _showSettingIconTimer.Start();
             _showHelpIconTimer.Start();
        }
    }
}

/// <summary>
/// Leaving cancels any pending show and starts the 3.5 s hide only for icons that are showing.
/// </summary>
private void On_MouseLeave(object sender, MouseEventArgs e)
{
    _showSettingIconTimer.Stop();
    _showHelpIconTimer.Stop();
    if (SettingsIcon.Visibility == Visibility.Visible)
    {
        _hideSettingIconTimer.Start();
    }

    if (HelpIcon.Visibility == Visibility.Visible)
    {
        _hideHelpIconTimer.Start();
    }
}

#endregion 
#region SettingsLogic

private void ApplySystemSettings()
{
    ManageWidgetColour();
    ManageWidgetSize();
    ManageWidgetAppearance();
}

/// <summary>
/// The four dots are square, so one size sets both sides.
/// </summary>
private void SetDotSize(double size)
{
    Dot1.Height = size;
    Dot2.Height = size;
    Dot3.Height = size;
    Dot4.Height = size;

    Dot1.Width = size;
    Dot2.Width = size;
    Dot3.Width = size;
    Dot4.Width = size;
}

/// <summary>
/// Sets element sizes for each widget size and resizes the window to border width + 30 + 10, moving
/// Left by the change so the right edge stays fixed. Example: small gives 32 + 40 = 72, medium 40 +
/// 40 = 80, and skinny with details closed 81 + 40 = 121.
/// </summary>
private void ManageWidgetSize()
{
    var newWidth = 30;
    var newPlusDimensions = 24;
    var newBorderDimensions = 32;
    var newBorderSecondaryDimensions = 32;
    var newTriangleDimensions = 15;
    var newImageDimensions = 16;

    switch (SystemSettingsData.WidgetSize)
    {
        case VelraTix.Core.Enums.SystemSettingsSize.Small:
            newPlusDimensions = 24;
            newBorderDimensions = 32;
            newBorderSecondaryDimensions = 32;
            newTriangleDimensions = 15;
            TriangleGrid.Visibility = Visibility.Visible;
            newImageDimensions = 16;
            ButtonPlus.Margin = new Thickness(0);
            SetDotSize(1.5);
            DotsGrid.Height = 7;
            DotsGrid.Width = 7;
            OuterBorder.CornerRadius = new CornerRadius(20, 20, 20, 20);
            txtBody.Visibility = Visibility.Collapsed;
            ButtonPlus.HorizontalAlignment = HorizontalAlignment.Center;
            break;
        case VelraTix.Core.Enums.SystemSettingsSize.Medium:
            newImageDimensions = 16;
            newPlusDimensions = 30;
            newBorderDimensions = newBorderSecondaryDimensions = 40;
            newTriangleDimensions = 19;
            TriangleGrid.Visibility = Visibility.Visible;
            ButtonPlus.Margin = new Thickness(0);
            SetDotSize(1.875);
            DotsGrid.Height = 8;
            DotsGrid.Width = 8;
            OuterBorder.CornerRadius = new CornerRadius(20, 20, 20, 20);
            txtBody.Visibility = Visibility.Collapsed;
            ButtonPlus.HorizontalAlignment = HorizontalAlignment.Center;
            break;
        case VelraTix.Core.Enums.SystemSettingsSize.Skinny:
            newImageDimensions = 18;
            newPlusDimensions = 32;
            newBorderSecondaryDimensions = 81;
            newBorderDimensions = 40;
            newTriangleDimensions = 19;
            TriangleGrid.Visibility = Visibility.Collapsed;
            SetDotSize(1.875);
            DotsGrid.Height = 8;
            DotsGrid.Width = 8;
            txtBody.Visibility = Visibility.Visible;
            // Skinny with details closed shows the wide pill with the button on the left; with
            // details open the border stays 40 wide.
            if (dw is null)
            {
                ButtonPlus.HorizontalAlignment = HorizontalAlignment.Left;
                ButtonPlus.Margin = new Thickness(4);
                OuterBorder.CornerRadius = new CornerRadius(20, 20, 0, 20);
            }
            else
            {
                newBorderSecondaryDimensions = 40;
            }
            break;
    }

    TriangleGrid.Height = newTriangleDimensions;
    TriangleGrid.Width = newTriangleDimensions;
    ButtonImage.Height = newImageDimensions;
    ButtonImage.Width = newImageDimensions;
    ButtonPlus.Height = newPlusDimensions;
    ButtonPlus.Width = newPlusDimensions;
    WidgetGrid.Height = newBorderDimensions;
    WidgetGrid.Width = newBorderSecondaryDimensions;
    // With details open, non-skinny sizes resize here while skinny leaves the width to
    // ShowTransitionAnimation, which sets 102; the forward storyboard is then jumped to 0.5 s
    // instead of replaying from the start.
    if (dw is not null)
    {
        if (SystemSettingsData.WidgetSize != VelraTix.Core.Enums.SystemSettingsSize.Skinny)
        {
            Left += Width - (newBorderSecondaryDimensions + newWidth + 10);
            Width = newBorderSecondaryDimensions + newWidth + 10;
        }
        ShowTransitionAnimation();
        _forwardStoryboard.Seek(TimeSpan.FromSeconds(0.5));
    }
    else
    {

        Left += Width - (newBorderSecondaryDimensions + newWidth + 10);
        Width = newBorderSecondaryDimensions + newWidth + 10;
    }
}

/// <summary>
/// Shows the widget, restored to normal state, when the service is ready but the widget is hidden;
/// hides it when it is visible but not ready; otherwise changes nothing.
/// </summary>
private void ManageWidgetAppearance()
{
    if (IsReady && IsVisible is false)
    {
        WindowState = WindowState.Normal;
        ShowMainWindow();
    }
    else if (IsVisible && !IsReady)
    {
        HideMainWindow();
    } 
}

private void ManageWidgetColour()
{
    try
    {
        // Without details open, both storyboards are removed so neither holds animated values
        // while the brushes change.
        if (dw is null)
        {
            _forwardStoryboard.Remove();
            _reverseStoryboard.Remove();
        }
        // SystemSettingsColour.xaml holds one nested dictionary per colour, keyed by the
        // WidgetColour enum name; that entry is merged into this window's resources so both
        // brushes resolve from it.
        var widgetColours =
            (ResourceDictionary)Application.LoadComponent(
                new Uri("/Resources/SystemSettingsColour.xaml", UriKind.Relative));
        widgetColours = (ResourceDictionary)widgetColours[SystemSettingsData.WidgetColour.ToString()];

        Resources.MergedDictionaries.Add(widgetColours);
        TriangleGrid.Background = (Brush)FindResource("TriangleGridBrush");
        OuterBorder.Background = (Brush)FindResource("OuterBorderBrush");

        // With details open, the forward storyboard restarts and jumps to 0.5 s; any exception in
        // this method is caught and ignored, leaving the current brushes as they were.
        if (dw is not null)
        {
            _forwardStoryboard.Begin();
            _forwardStoryboard.Seek(TimeSpan.FromSeconds(0.5));
        }
    }
    catch (Exception)
    {
    }
}

#endregion

#region Interface Implementations

/// <summary>
/// Returns a deep copy made by a JSON round trip, so callers can change it without touching
/// JoyApiService's list; a null list comes back as null.
/// </summary>
public List<Listing> GetCurrentSavedServices()
{
    return JsonConvert.DeserializeObject<List<Listing>>(JsonConvert.SerializeObject(_joy.CurrentSavedServices));
}

/// <summary>
/// Only Listing objects are acted on: type "refer" opens referrals, "signpost" opens signposting,
/// and any other value does nothing.
/// </summary>
public void OpenReferral(object listing, string type, bool open_details_window = true)
{
    if (listing is not Listing)
    {
        return;
    }

    if (type == "refer")
    {
        ShowDetailsWindow(typeof(ReferralsVM), (Listing)listing);
    }
    else if (type == "signpost")
    {
        ShowDetailsWindow(typeof(SignpostingVM), (Listing)listing);
    }
}

public void CloseMicrophoneTransitionAnimation()
{
}

List<SnomedCode> IMainWindow.GetSnomedCodes(string listingId)
{
    // Always returns an empty list.
    return new List<SnomedCode>();
}

public VelraTix.SharedLibrary.ClinicalSystem ClinicalSystem => _apiService.ClinicalSystem;
#endregion

private void OnHelpButtonClicked(object sender, RoutedEventArgs e)
{
    // The help icon opens support chat through the window service.
    windowService.ShowWindow<ChatWindow>(true);
}

private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
{
    
    // Tracks the main-window-opened event once the window has loaded.
    _joy.TrackEvent(new JcuAmplitudeItem("jcu_main_window_opened",
        _apiService.ClinicalSystem.ToString()));
}
}
