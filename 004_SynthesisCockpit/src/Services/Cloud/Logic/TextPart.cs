namespace SynthesisCockpit.Services.Cloud.Logic
{
    /// <summary>
    /// A localization key + its format args, resolved on the UI thread
    /// (pure core never translates).
    /// </summary>
    public sealed class TextPart
    {
        public TextPart(string key, params object[] args)
        {
            Key = key;
            // A null args array becomes empty, so Args is never null.
            Args = args ?? new object[0];
        }
        public string Key { get; }
        public object[] Args { get; }
    }
}
