/*
 * Local copy state: Absent (the default), Known or Unknown.
 */
namespace SynthesisCockpit.Services.Cloud.Logic.LotModels;

public enum LocalCopyState
{
    Absent,
    Known,
    Unknown
}
