/*
 * One patient's insights, each a title with detail text.
 */
namespace NorleRex.Models;

public class PatientInsights
{
    public List<Insight> Insights { get; set; }
}

public class Insight
{
    public string Title { get; set; }
    public string Detail { get; set; }
}
