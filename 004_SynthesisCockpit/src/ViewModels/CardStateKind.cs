/*
 * Card state: None (the default), Active, Attention or Neutral.
 */
namespace SynthesisCockpit.ViewModels;

public enum CardStateKind
{
    None,
    Active,
    Attention,
    Neutral
}
