/*
 * Turns a StatsPeriod into the text that the stats request carries, with one fixed string for each
 * known member.
 */
namespace SmartBrowse.Models.Cloud
{
    /// <summary>Wire value for the stats endpoint's <c>window</c> query parameter.</summary>
    public static class StatsPeriodExtensions
    {
        public static string ToWire(this StatsPeriod period)
        {
            switch (period)
            {
                case StatsPeriod.Days7:
                    return "7d";
                case StatsPeriod.Days30:
                    return "30d";
                case StatsPeriod.Months12:
                    return "12m";
                // Any other value, such as an undefined integer cast to the enum, also yields
                // "30d", the same as Days30.
                default:
                    return "30d";
            }
        }
    }
}
