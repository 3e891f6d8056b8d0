namespace SynthesisCockpit.Services.Cloud.Logic.LotModels;

/// <summary>
/// Kind of line in a recap.
/// </summary>
public enum RecapLineKind
{
    Failure,
    Skip,
    Note
}
