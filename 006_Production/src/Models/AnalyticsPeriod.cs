/*
 * Time windows that analytics data can cover, from phase start to unbounded.
 */
namespace Production.Models;

public enum AnalyticsPeriod
{
    SincePhaseStart,
    Last30Days,
    Last7Days,
    All,
}
