/*
 * Link indicator colours from None through Red, plus Grey.
 */
namespace SynthesisCockpit.Services.Cloud.Logic.LotModels;

public enum LinkLight
{
    None,
    Green,
    Yellow,
    Orange,
    Red,
    Grey
}
