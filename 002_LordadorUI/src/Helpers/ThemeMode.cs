namespace Lordador.UI.Helpers
{
    /// <summary>The two token packs ThemeManager can apply.</summary>
    public enum ThemeMode
    {
        Light,
        Dark
    }
}
