// Stand-in for the maker's VelraTix.SharedPlatformLibrary: the window service, window flashing, and
// plain windows for the support chat, the message box and the newer settings window.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Extensions.DependencyInjection;
using VelraTix.Core.Enums;
using VelraTix.SharedPlatformLibrary.Transcription.ViewModels;

namespace VelraTix.SharedPlatformLibrary
{
    public interface IWindowService
    {
        void ShowWindow<T>(bool activate) where T : Window;
        void ShowWindowLeftOfParent<TParent, TChild>(bool activate, bool matchParentHeight, int offsetX, int offsetY)
            where TParent : Window where TChild : Window;
        bool WindowIsOpen<T>() where T : Window;
        void CloseWindow<T>() where T : Window;
        void AddWindow(Window window);
    }

    /// <summary>
    /// Opens windows resolved from the service provider and keeps track of them until they close.
    /// </summary>
    public class WindowService(IServiceProvider serviceProvider) : IWindowService
    {
        private readonly List<Window> _openWindows = new();

        public void AddWindow(Window window)
        {
            if (_openWindows.Contains(window)) return;
            _openWindows.Add(window);
            window.Closed += (_, _) => _openWindows.Remove(window);
        }

        public bool WindowIsOpen<T>() where T : Window => _openWindows.OfType<T>().Any();

        public void CloseWindow<T>() where T : Window => _openWindows.OfType<T>().FirstOrDefault()?.Close();

        public void ShowWindow<T>(bool activate) where T : Window
        {
            var window = Open<T>();
            if (activate) window.Activate();
        }

        public void ShowWindowLeftOfParent<TParent, TChild>(bool activate, bool matchParentHeight, int offsetX, int offsetY)
            where TParent : Window where TChild : Window
        {
            var child = Open<TChild>();
            var parent = _openWindows.OfType<TParent>().FirstOrDefault();
            if (parent != null)
            {
                if (matchParentHeight) child.Height = parent.Height;
                child.Left = parent.Left - child.Width + offsetX;
                child.Top = parent.Top + offsetY;
            }
            if (activate) child.Activate();
        }

        private T Open<T>() where T : Window
        {
            var window = _openWindows.OfType<T>().FirstOrDefault();
            if (window != null) return window;
            window = serviceProvider.GetRequiredService<T>();
            AddWindow(window);
            window.Show();
            return window;
        }
    }
}

namespace VelraTix.SharedPlatformLibrary.UIHelpers
{
    public static class WindowFlasher
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct FlashInfo
        {
            public uint Size;
            public IntPtr Handle;
            public uint Flags;
            public uint Count;
            public uint Timeout;
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FlashInfo info);

        /// <summary>
        /// Flashes the window's caption and taskbar button until the window comes to the front.
        /// </summary>
        public static void Flash(Window window)
        {
            const uint flashAllUntilForeground = 3 | 12;
            var info = new FlashInfo
            {
                Handle = new WindowInteropHelper(window).Handle,
                Flags = flashAllUntilForeground,
                Count = uint.MaxValue
            };
            info.Size = (uint)Marshal.SizeOf(info);
            FlashWindowEx(ref info);
        }
    }
}

namespace VelraTix.SharedPlatformLibrary.Chat.Windows
{
    /// <summary>
    /// A plain stand-in for the support chat window.
    /// </summary>
    public class ChatWindow : Window
    {
        public ChatWindow(IServiceProvider serviceProvider)
        {
            Name = "IntercomChatWindow";
            Title = "Contact Support";
            Width = 360;
            Height = 520;
            Content = new TextBlock { Text = "Support chat", Margin = new Thickness(16) };
        }
    }
}

namespace VelraTix.SharedPlatformLibrary.Controls
{
    public class MessageBoxDialog : Window
    {
        private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16) };

        public MessageBoxDialog(Window owner, WindowOpenPosition position, double left, double top)
        {
            Owner = owner;
            Width = 360;
            SizeToContent = SizeToContent.Height;
            if (position == WindowOpenPosition.Center)
            {
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left;
                Top = top;
            }
            var ok = new Button { Content = "OK", IsDefault = true, Width = 80, Margin = new Thickness(16) };
            ok.Click += (_, _) => DialogResult = true;
            var panel = new StackPanel();
            panel.Children.Add(_message);
            panel.Children.Add(ok);
            Content = panel;
        }

        public string Message
        {
            get => _message.Text;
            set => _message.Text = value;
        }
    }
}

namespace VelraTix.SharedPlatformLibrary.Views
{
    /// <summary>
    /// A plain stand-in for the newer settings window: its one action asks for the widget settings.
    /// </summary>
    public class SystemSettingsWindow : Window
    {
        public SystemSettingsWindow(SystemSettingsViewModel viewModel)
        {
            DataContext = viewModel;
            Title = "Settings";
            Width = 300;
            SizeToContent = SizeToContent.Height;
            var widgetSettings = new Button { Content = "Widget settings", Margin = new Thickness(16) };
            widgetSettings.Click += (_, _) => viewModel.Execute(SystemSettingsType.Settings);
            Content = widgetSettings;
        }
    }
}

namespace VelraTix.SharedPlatformLibrary.Transcription.ViewModels
{
    public enum SystemSettingsType { Settings }

    public class SystemSettingsViewModel
    {
        public event EventHandler<SystemSettingsType> OnExecuteCommand;

        public void Execute(SystemSettingsType type) => OnExecuteCommand?.Invoke(this, type);
    }
}
