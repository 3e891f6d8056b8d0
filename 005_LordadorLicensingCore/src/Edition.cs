/*
 * Product editions Free, Solo and Team; MapEdition turns any unrecognised edition name into Free.
 */
namespace Lordador.Licensing.Core
{
    public enum Edition
    {
        Free = 0,
        Solo = 1,
        Team = 2,
    }
}
