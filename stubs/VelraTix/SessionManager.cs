// Stand-in for the maker's VelraTix.SessionManager: the session's service filters.
using VelraTix.Core.EventArguments;
using VelraTix.Data.Models;

namespace VelraTix.SessionManager.Interface
{
    public interface ISessionManager
    {
        event EventHandler<SessionChangeEventArgs> FiltersChanged;
        bool HasFilters { get; }
        FiltersData Filters { get; }
    }

    public class SessionManager : ISessionManager
    {
        private FiltersData _filters;

        public event EventHandler<SessionChangeEventArgs> FiltersChanged;

        public bool HasFilters => _filters != null;

        public FiltersData Filters
        {
            get => _filters;
            set
            {
                _filters = value;
                FiltersChanged?.Invoke(this, new SessionChangeEventArgs());
            }
        }
    }
}
