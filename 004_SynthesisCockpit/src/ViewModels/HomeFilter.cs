/*
 * Home list filter: All (the default), Recent or Archived.
 */
namespace SynthesisCockpit.ViewModels;

public enum HomeFilter
{
    All,
    Recent,
    Archived
}
