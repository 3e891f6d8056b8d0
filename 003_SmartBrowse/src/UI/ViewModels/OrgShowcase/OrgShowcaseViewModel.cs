/*
 * Runs a three-chapter carousel for the Organisation plan. The ShowcaseCarousel owns the current
 * index and the progress clock, and each chapter card mirrors that state. Tick feeds elapsed time
 * into the carousel and pushes the result onto the cards. GoTo and Update move the carousel
 * directly and then resync the cards the same way. Every caption comes from Localizer through
 * RefreshTexts, and which texts appear depends on the current OrgShowcaseState. Commands open site
 * pages through the shell or raise SignInRequested for the host window to handle.
 */
using System;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Helpers;
using Serilog;
using SmartBrowse.UI.Logic.Showcase;

namespace SmartBrowse.UI.ViewModels.OrgShowcase;

/// <summary>One chapter card in the showcase left column.</summary>
public sealed class OrgShowcaseChapterViewModel : ObservableObject
{
    /// <summary>
    /// The constructor values are placeholders; OrgShowcaseViewModel.RefreshTexts overwrites both
    /// fields with localized text.
    /// </summary>
    private string _title, _body;
    private bool _isCurrent;
    private double _progress;

    public OrgShowcaseChapterViewModel(int index, string title, string body)
    {
        Index = index;
        _title = title;
        _body = body;
    }

    public int Index { get; }
    /// <summary>
    /// The number is one-based and zero-padded to two digits, so index 0 shows "01" and index 2
    /// shows "03".
    /// </summary>
    public string Number => (Index + 1).ToString("00");

    public string Title { get => _title; set => SetProperty(ref _title, value); }
    public string Body { get => _body; set => SetProperty(ref _body, value); }
    public bool IsCurrent { get => _isCurrent; set => SetProperty(ref _isCurrent, value); }

    /// <summary>0..1 progression of the active chapter; 0 for the others.</summary>
    public double Progress { get => _progress; set => SetProperty(ref _progress, value); }
}

/// <summary>
/// Carousel of the Organisation plan's three selling points, shown in the "sign in first" window.
/// </summary>
public sealed class OrgShowcaseViewModel : ObservableObject
{
    public const int ChapterCount = 3;
    /// <summary>
    /// These names are in chapter order and must keep ChapterCount entries, because BuildShot
    /// indexes this array by the carousel's current chapter.
    /// </summary>
    private static readonly string[] ShotNames =
        { "org-01-share", "org-02-storage", "org-03-governance" };
    private static readonly TimeSpan ChapterDuration = TimeSpan.FromSeconds(6);

    private readonly ShowcaseCarousel _carousel = new(ChapterCount, ChapterDuration);
    private OrgShowcaseState _state;

    /// <summary>Raised when the user asks to sign in or switch account.</summary>
    public event EventHandler? SignInRequested;

    public OrgShowcaseViewModel(OrgShowcaseState state)
    {
        Chapters = new OrgShowcaseChapterViewModel[ChapterCount];
        // Cards start with empty text so the array is fully populated before RefreshTexts fills
        // the titles and bodies.
        for (int index = 0; index < ChapterCount; index++)
            Chapters[index] = new OrgShowcaseChapterViewModel(index, string.Empty, string.Empty);

        PrimaryCommand = new RelayCommand(() => Open(SiteLinks.LibraryPricing));
        DiscoverCommand = new RelayCommand(() => Open(SiteLinks.For("/products/library")));
        SignInCommand = new RelayCommand(() => SignInRequested?.Invoke(this, EventArgs.Empty));
        GoToChapterCommand = new RelayCommand<int>(GoTo);

        // _state must be assigned before RefreshTexts, because SignInLinkText and MessageText are
        // both chosen from it.
        _state = state;
        _carousel.Start(0);
        RefreshTexts();
        SyncChapters();
    }

    public OrgShowcaseChapterViewModel[] Chapters { get; }

    public IRelayCommand PrimaryCommand { get; }
    public IRelayCommand DiscoverCommand { get; }
    public IRelayCommand SignInCommand { get; }
    public IRelayCommand<int> GoToChapterCommand { get; }

    /// <summary>State this window is currently showing (No license / No seat / Not signed in).</summary>
    public OrgShowcaseState State => _state;

    /// <summary>
    /// AutoAdvance and Paused only forward to the carousel and raise no change notice of their own.
    /// </summary>
    public bool AutoAdvance { get => _carousel.AutoAdvance; set => _carousel.AutoAdvance = value; }

    /// <summary>Hover-pause: the active chapter's progress clock is frozen.</summary>
    public bool Paused { get => _carousel.Paused; set => _carousel.Paused = value; }

    public int CurrentIndex => _carousel.Current;

    /// <summary>Image URI of the active chapter's screenshot for the current theme.</summary>
    public string CurrentShot => BuildShot(_carousel.Current);

    /// <summary>Glow disc behind the hero screenshot.</summary>
    public double GlowOpacity => ThemeManager.CurrentTheme == ThemeMode.Light ? 0.18 : 0.26;

    /// <summary>
    /// Non-empty only on the No seat state: the hero then shows this explanation and hides
    /// the price subtitle.
    /// </summary>
    public string? MessageText { get; private set; }
    public bool HasMessage => !string.IsNullOrEmpty(MessageText);
    public bool ShowSubtitle => !HasMessage;
    public bool ShowHaveLicense => _state == OrgShowcaseState.NotSignedIn;

    public string HaveLicenseText { get; private set; } = string.Empty;
    public string SignInLinkText { get; private set; } = string.Empty;
    public string PrimaryCtaText { get; private set; } = string.Empty;
    public string DiscoverText { get; private set; } = string.Empty;
    public string BadgeText { get; private set; } = string.Empty;
    public string WindowTitleText { get; private set; } = string.Empty;
    public string TitleText { get; private set; } = string.Empty;
    public string SubtitleText { get; private set; } = string.Empty;
    public string IllustrationText { get; private set; } = string.Empty;

    public void Update(OrgShowcaseState state)
    {
        _state = state;
        // Any state change restarts at the first chapter. RaiseShotChanged is needed here, unlike
        // in the constructor, because views may already be bound to the old screenshot and index.
        _carousel.Start(0);
        RefreshTexts();
        SyncChapters();
        RaiseShotChanged();
    }

    /// <summary>Drives <see cref="ShowcaseCarousel.Advance"/>'s clock from the window's heart-beat.</summary>
    public void Tick(TimeSpan elapsed)
    {
        // When Advance reports true, the chapter has changed, so every card's flags are resynced
        // and the screenshot is re-raised. Otherwise only the active card's progress bar is
        // updated.
        if (_carousel.Advance(elapsed))
        {
            SyncChapters();
            RaiseShotChanged();
        }
        else
        {
            Chapters[_carousel.Current].Progress = _carousel.Progress;
        }
    }

    /// <summary>Re-raise the theme-dependent props after a theme switch.</summary>
    public void RefreshTheme()
    {
        OnPropertyChanged(nameof(CurrentShot));
        OnPropertyChanged(nameof(GlowOpacity));
    }

    public void RefreshTexts()
    {
        var loc = Localizer.Instance;
        for (int index = 0; index < ChapterCount; index++)
        {
            // The resource keys are built from the one-based chapter number, so index 0 reads
            // "OrgShow_Ch1_Title" and "OrgShow_Ch1_Body".
            Chapters[index].Title = loc["OrgShow_Ch" + (index + 1) + "_Title"];
            Chapters[index].Body  = loc["OrgShow_Ch" + (index + 1) + "_Body"];
        }

        BadgeText       = loc["OrgShow_Badge"];
        WindowTitleText = loc["OrgShow_WindowTitle"];
        TitleText       = loc["OrgShow_Title"];
        SubtitleText    = loc["OrgShow_Subtitle"];
        IllustrationText = loc["OrgShow_Illustration"];
        DiscoverText    = loc["OrgShow_Cta_Discover"];
        HaveLicenseText = loc["Showcase_HaveLicense"];
        PrimaryCtaText  = loc["Showcase_Cta_Offers"];
        // The enum's zero value gets the sign-in wording, and every other state gets the
        // switch-account wording.
        SignInLinkText  = loc[_state == default(OrgShowcaseState) ? "Showcase_SignIn" : "Showcase_SwitchAccount"];
        // A null message makes HasMessage false, which shows the price subtitle again.
        MessageText     = _state == OrgShowcaseState.NoSeat ? loc["OrgShow_NoSeat"] : null;

        // An empty property name tells bindings that all properties changed. That one notice also
        // refreshes the derived flags HasMessage, ShowSubtitle and ShowHaveLicense.
        OnPropertyChanged(string.Empty);
    }

    private void GoTo(int index)
    {
        _carousel.GoTo(index);
        SyncChapters();
        RaiseShotChanged();
    }

    private void RaiseShotChanged()
    {
        OnPropertyChanged(nameof(CurrentShot));
        OnPropertyChanged(nameof(CurrentIndex));
    }

    private void SyncChapters()
    {
        for (int index = 0; index < ChapterCount; index++)
        {
            Chapters[index].IsCurrent = index == _carousel.Current;
            // Inactive chapters are reset to 0, so a card that was just left does not keep a
            // partly filled bar.
            Chapters[index].Progress = index == _carousel.Current ? _carousel.Progress : 0;
        }
    }

    private static string BuildShot(int chapter)
    {
        // The light theme adds "-light" to the file name; for example, chapter 1 becomes
        // "org-02-storage-light.jpg".
        string suffix = ThemeManager.CurrentTheme == ThemeMode.Light ? "-light" : "";
        return $"pack://application:,,,/SmartBrowse;component/Resources/OrgShowcase/{ShotNames[chapter]}{suffix}.jpg";
    }

    private static void Open(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the shell so the default browser opens it. Any
            // failure is logged and swallowed, so a button click never crashes the window.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Opening {Url} from the Organisation showcase failed", url);
        }
    }
}
