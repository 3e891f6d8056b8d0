using System;

namespace SmartBrowse.UI.Logic.Showcase
{
    /// <summary>
    /// The Organisation showcase's pacing and wrap logic, kept free of WPF: a screen holds for a
    /// fixed duration, then the carousel advances to the next screen and wraps back to the first.
    /// </summary>
    public sealed class ShowcaseCarousel
    {
        private readonly int _count;
        private readonly TimeSpan _duration;
        private TimeSpan _elapsed;

        /// <param name="count">How many screens the carousel wraps around.</param>
        /// <param name="chapterDuration">How long one screen holds before advancing.</param>
        public ShowcaseCarousel(int count, TimeSpan chapterDuration)
        {
            // At least one screen is needed; a count of zero would divide by zero when wrapping.
            if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
            // A positive duration keeps Progress from dividing by zero.
            if (chapterDuration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(chapterDuration));
            _count = count;
            _duration = chapterDuration;
            // Auto-advance starts on; Current starts at screen 0 until Start or GoTo moves it.
            AutoAdvance = true;
        }

        /// <summary>The screen currently shown (0-based).</summary>
        public int Current { get; private set; }

        /// <summary>How far through the current screen's hold we are, 0..1 — drives the thin progress bar.</summary>
        public double Progress => Math.Min(1d, _elapsed.TotalMilliseconds / _duration.TotalMilliseconds);

        /// <summary>Off when the reader turned auto-advance off; the current screen then holds until tapped.</summary>
        public bool AutoAdvance { get; set; }

        /// <summary>Paused while the window cannot be read — no countdown meanwhile.</summary>
        public bool Paused { get; set; }

        /// <summary>Starts at an arbitrary screen.</summary>
        public void Start(int index) => GoTo(index);

        /// <summary>Jumps to <paramref name="index"/> (clamped into range), restarting the hold — a tap-through.</summary>
        public void GoTo(int index)
        {
            // Out-of-range indices clamp and do not wrap: with 4 screens, GoTo(7) shows screen 3
            // and GoTo(-2) screen 0.
            Current = Math.Max(0, Math.Min(_count - 1, index));
            _elapsed = TimeSpan.Zero;
        }

        /// <summary>Counts down the current screen's hold; advances (and wraps) once it elapses. No-op when paused or off.</summary>
        /// <returns>True when this call advanced to the next screen.</returns>
        public bool Advance(TimeSpan elapsed)
        {
            // Zero or negative ticks are ignored, so a clock that runs backwards never rewinds the
            // hold.
            if (!AutoAdvance || Paused || elapsed <= TimeSpan.Zero) return false;
            _elapsed += elapsed;
            // Leftover time is dropped when advancing: with a 5 s hold, ticks totalling 5.8 s
            // advance and the next screen starts at 0.
            if (_elapsed < _duration) return false;
            // Wraps from the last screen to the first, e.g. with 3 screens, 2 goes to 0; only one
            // step per call, whatever the tick size.
            Current = (Current + 1) % _count;
            _elapsed = TimeSpan.Zero;
            return true;
        }
    }
}
