// Stand-in for the maker's VelraTix.Data: the widget's settings and the service filters, each kept
// as JSON in a file under %LocalAppData%\NorleRex.
using System.IO;
using System.Text.Json;
using VelraTix.Core.Enums;

namespace VelraTix.Data
{
    internal static class SettingsFile
    {
        private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorleRex");

        internal static T Load<T>(string name) where T : new()
        {
            var path = Path.Combine(Folder, name);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T() : new T();
        }

        internal static void Save<T>(string name, T value)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, name), JsonSerializer.Serialize(value));
        }
    }
}

namespace VelraTix.Data.Settings
{
    public static class UserDataSettings
    {
        internal class Values
        {
            public string SelectedService { get; set; }
            public bool ShowInsightsInfoBox { get; set; } = true;
        }

        private const string FileName = "UserDataSettings.json";
        private static Values _values = SettingsFile.Load<Values>(FileName);

        public static string SelectedService { get => _values.SelectedService; set => _values.SelectedService = value; }
        public static bool ShowInsightsInfoBox { get => _values.ShowInsightsInfoBox; set => _values.ShowInsightsInfoBox = value; }

        /// <summary>
        /// Reads the saved file again, as a new run starts with it.
        /// </summary>
        public static void Load() => _values = SettingsFile.Load<Values>(FileName);

        public static void SaveSettings(IServiceProvider serviceProvider) => SettingsFile.Save(FileName, _values);
    }

    public static class SystemSettingsData
    {
        internal class Values
        {
            public SystemSettingsSize WidgetSize { get; set; }
            public SystemSettingsColour WidgetColour { get; set; }
            public SystemSettingsAppearance WidgetAppearance { get; set; }
            public bool ShowservicePreference { get; set; } = true;
        }

        private const string FileName = "SystemSettingsData.json";
        private static Values _values = SettingsFile.Load<Values>(FileName);

        public static SystemSettingsSize WidgetSize { get => _values.WidgetSize; set => _values.WidgetSize = value; }
        public static SystemSettingsColour WidgetColour { get => _values.WidgetColour; set => _values.WidgetColour = value; }
        public static SystemSettingsAppearance WidgetAppearance { get => _values.WidgetAppearance; set => _values.WidgetAppearance = value; }
        public static bool ShowservicePreference { get => _values.ShowservicePreference; set => _values.ShowservicePreference = value; }

        /// <summary>
        /// Reads the saved file again, as a new run starts with it.
        /// </summary>
        public static void Load() => _values = SettingsFile.Load<Values>(FileName);

        public static void SaveSettings() => SettingsFile.Save(FileName, _values);
    }
}

namespace VelraTix.Data.Models
{
    public class FiltersData
    {
        public Task SaveFilterData()
        {
            SettingsFile.Save("FiltersData.json", this);
            return Task.CompletedTask;
        }
    }
}
