/*
 * Home list sort order: Activity (the default) or Name.
 */
namespace SynthesisCockpit.ViewModels;

public enum HomeSort
{
    Activity,
    Name
}
