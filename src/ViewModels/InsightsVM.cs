/*
 * Holds the insights shown for the patient currently open in the API service, along with a loading
 * flag, a collapsible panel state and a dismissible info box. Construction starts from whatever
 * insights `_joy` already holds. RefreshInsights runs LoadInsights on a thread-pool task;
 * LoadInsights clears the data, fetches insights for the current patient, then publishes the
 * result. The three Show flags are computed from IsLoading and the backing fields, so their change
 * notifications are raised by hand.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json.Serialization;
using System.Windows.Input;
using NorleRex.Models;
using VelraTix.Core.Models;
using VelraTix.SharedLibrary;
using VelraTix.Core.Enums;
using NorleRex.Services;

namespace NorleRex.ViewModels
{
    class InsightsVM : ObservableObject, IPageViewModel
    {

        /// <summary>
        /// A null value here means there is no result, which ShowErrorLoadingInsightsText displays
        /// as a load error.
        /// </summary>
        private PatientInsights _insightsData;
        public InsightsVM() { }

        public InsightsVM(IServiceProvider serviceProvider, ApiServiceManager apiServiceManager, JoyApiService joy) {
            // serviceProvider is later passed to SaveSettings when the info box is closed.
            this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _apiService = apiServiceManager.CurrentService;
            _joy = joy;

            _insightsData = _joy.CurrentInsights;
            _currentInsights = _joy.CurrentInsights?.Insights;

        }

        private List<Insight> _currentInsights;
        public List<Insight> CurrentInsights { 
            get { return _currentInsights; }
            set { SetProperty(ref _currentInsights, value); } }


        private Patient _currentPatient;


        public PatientInsights InsightsData { 
            get { return _insightsData; }
            // Unlike CurrentInsights, this setter raises no change notification.
            set { _insightsData = value; } }

        public Patient CurrentPatient
        {
            get { return _currentPatient; }
        }


        /// <summary>
        /// The starting value is read from user settings when the instance is created.
        /// </summary>
        private bool _showInsightsBox = VelraTix.Data.Settings.UserDataSettings.ShowInsightsInfoBox;
        public bool ShowInsightsBox
        {
            get { return _showInsightsBox; }
            private set
            {
                SetProperty(ref _showInsightsBox, value);
            }
        }

        private IApiService _apiService;
        private JoyApiService _joy;


        private async Task LoadInsights()
        {

            IsLoading = true;
            // Raised after IsLoading is set, so all three flags read false while the load runs.
            OnPropertyChanged(nameof(ShowErrorLoadingInsightsText));
            OnPropertyChanged(nameof(ShowNoInsightsText));
            OnPropertyChanged(nameof(ShowInsights));
            // The fields are cleared directly, so no notification goes out for them until the end
            // of the method.
            _insightsData = null;
            _currentInsights = null;
            _currentPatient = _apiService.CurrentPatient;
            // With no open patient, no fetch runs and no insights are read back below, so the
            // last patient's insights are not shown.
            if (_currentPatient != null)
            {
                await _joy.GetInsights(_currentPatient);
            }
            IsLoading = false;
            // The result is read back from `_joy.CurrentInsights` after the await, so GetInsights
            // must leave its result there.
            InsightsData = _currentPatient != null ? _joy.CurrentInsights : null;
            CurrentInsights = InsightsData?.Insights;
            OnPropertyChanged(nameof(ShowErrorLoadingInsightsText));
            OnPropertyChanged(nameof(ShowNoInsightsText));
            OnPropertyChanged(nameof(ShowInsights));
        }


        internal void RefreshInsights()
        {

            // The task is not awaited: the caller returns at once, and every property change from
            // LoadInsights is raised on a thread-pool thread.
            Task.Run(() => LoadInsights());
        }

        private ICommand _closeInsightsBoxCommand;
        private IServiceProvider serviceProvider;
        private bool _isLoading;
        private ICommand _toggleCollapsedCommand;

        public bool IsLoading
        {
            get { return _isLoading; }
            private set
            {
                SetProperty(ref _isLoading, value);
            }
        }

        public bool ShowErrorLoadingInsightsText { get => !IsLoading && _insightsData == null; }
        /// <summary>
        /// Data with an empty list gives true. Data with a null list gives false, because
        /// null?.Count == 0 is false, and ShowInsights is then true.
        /// </summary>
        public bool ShowNoInsightsText { get => !IsLoading && _insightsData != null && _currentInsights?.Count == 0; }
        /// <summary>
        /// Example: loaded data with three insights makes both other flags false, so this flag is
        /// true.
        /// </summary>
        public bool ShowInsights { get => !IsLoading && !ShowNoInsightsText && !ShowErrorLoadingInsightsText; }

        private CollapsedState _collapsedState = CollapsedState.Opened;
        public CollapsedState CollapsedState
        {
            get { return _collapsedState; }
            set
            {
                SetProperty(ref _collapsedState, value);
            }
        }
        private void ToggleCollapsed()
        {
            // Any state other than Closed switches to Closed.
            CollapsedState = CollapsedState == CollapsedState.Closed ?
                CollapsedState.Opened : CollapsedState.Closed;
        }

        private string _searchText = string.Empty;
     


        public ICommand ToggleCollapsedCommand => _toggleCollapsedCommand ??= new RelayCommand(ToggleCollapsed);
        public ICommand CloseInsightsBoxCommand => _closeInsightsBoxCommand ??= new RelayCommand(CloseInsightsBox);

        private void CloseInsightsBox()
        {
            // The box is hidden first, then the choice is stored and saved so it persists.
            ShowInsightsBox = false;
            VelraTix.Data.Settings.UserDataSettings.ShowInsightsInfoBox = false;
            VelraTix.Data.Settings.UserDataSettings.SaveSettings(serviceProvider);
        }
    }
}
