/*
 * Names the mock and live data modes; the current mode is fixed at live.
 */
namespace Production.Infrastructure.DI;

internal enum DataMode
{
    Mock,
    Live,
}

internal static class ProductionDataMode
{
    public const DataMode Current = DataMode.Live;
}
