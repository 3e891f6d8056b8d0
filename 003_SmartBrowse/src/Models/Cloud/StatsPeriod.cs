namespace SmartBrowse.Models.Cloud;

/// <summary>Period of the contributor statistics ("7d", "30d", "12m").</summary>
public enum StatsPeriod
{
    Days7,
    Days30,
    Months12
}
