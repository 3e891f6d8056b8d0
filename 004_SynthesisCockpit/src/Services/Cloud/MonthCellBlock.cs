namespace SynthesisCockpit.Services.Cloud;

/// <summary>
/// Reason a month cell cannot be selected; None means it is not blocked.
/// </summary>
public enum MonthCellBlock
{
    None,
    Future,
    OutOfRange
}
