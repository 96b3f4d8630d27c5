namespace NorleRex.ViewModels;

/// <summary>
/// A page the details window can show.
/// </summary>
public interface IPageViewModel
{
}
