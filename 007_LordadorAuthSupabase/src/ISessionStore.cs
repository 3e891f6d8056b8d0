namespace Lordador.Auth.Supabase
{
    /// <summary>
    /// Where a session lives between runs.
    /// </summary>
    public interface ISessionStore
    {
        /// <summary>
        /// Implementations may return null when nothing has been saved.
        /// </summary>
        SupabaseSession Load();
        void            Save(SupabaseSession session);
        void            Clear();
    }
}
