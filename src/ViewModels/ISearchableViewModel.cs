 /*
  * Contract for view models that take search text and send a search-clicked event.
  */
 namespace NorleRex.ViewModels;

public interface ISearchableViewModel
{
    void Search(string searchText);
    void SendSearchClickedEvent();
}
