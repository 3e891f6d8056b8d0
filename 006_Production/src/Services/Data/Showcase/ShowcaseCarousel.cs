using System;

namespace Production.Services.Data.Showcase
{
    /// <summary>The current showcase chapter + its glow timeline; auto-advances to the next, loops.</summary>
    public sealed class ShowcaseCarousel
    {
        private readonly int _count;
        private readonly TimeSpan _duration;
        private TimeSpan _elapsed;

        public ShowcaseCarousel(int count, TimeSpan chapterDuration)
        {
            if (count < 1)
                throw new ArgumentOutOfRangeException(nameof(count));
            if (chapterDuration <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(chapterDuration));
            _count = count;
            _duration = chapterDuration;
            AutoAdvance = true;
        }

        public int Current { get; private set; }
        /// <summary>Glow progress of the current chapter, 0–1.</summary>
        public double Progress => Math.Min(1.0, _elapsed.TotalMilliseconds / _duration.TotalMilliseconds);
        public bool AutoAdvance { get; set; }
        /// <summary>Pauses the glow.</summary>
        public bool Paused { get; set; }

        /// <summary>Starts at the given chapter with a fresh glow.</summary>
        public void Start(int index) => GoTo(index);

        public void GoTo(int index)
        {
            // Out-of-range indexes are clamped, not wrapped: with 5 chapters, GoTo(9) selects 4
            // and GoTo(-2) selects 0.
            Current = Math.Max(0, Math.Min(_count - 1, index));
            _elapsed = TimeSpan.Zero;
        }

        /// <summary>Advances the glow; returns true when the chapter rolled over to the next.</summary>
        public bool Advance(TimeSpan elapsed)
        {
            // Zero or negative ticks are ignored, so the elapsed time never decreases.
            if (!AutoAdvance || Paused || elapsed <= TimeSpan.Zero)
                return false;
            _elapsed += elapsed;
            // Leftover time past the duration is dropped at rollover: with a 5 s chapter, ticks of
            // 4 s and then 3 s move to the next chapter, and the next glow starts at 0, not 2 s.
            if (_elapsed < _duration)
                return false;
            // Wraps from the last chapter back to 0. A count of 1 always rolls over onto itself.
            Current = (Current + 1) % _count;
            _elapsed = TimeSpan.Zero;
            return true;
        }

        /// <summary>Start chapter: 1 when coming from check-in, otherwise 0.</summary>
        public static int StartIndexFor(bool fromCheckIn) => fromCheckIn ? 1 : 0;
    }
}
