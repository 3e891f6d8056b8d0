using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Helpers;
using Production.Services.Data.Access;
using Production.Services.Data.Showcase;
using Serilog;

namespace Production.UI.ViewModels.Showcase;

/// <summary>
/// One demo chapter: its banner number, localized copy, and how full its 6-second
/// progress bar is. The view renders nothing but binding paths over this.
/// </summary>
public sealed class ShowcaseChapterViewModel : ObservableObject
{
    /// <summary>0-based position, 0..3.</summary>
    public int Index { get; }

    /// <summary>The chapter's two-digit banner number ("01".."04").</summary>
    public string Number => (Index + 1).ToString("00");

    private string _title;
    /// <summary>The localized chapter title.</summary>
    public string Title { get => _title; set => SetProperty(ref _title, value); }
    private string _body;
    /// <summary>The localized chapter body copy.</summary>
    public string Body { get => _body; set => SetProperty(ref _body, value); }

    private bool _isCurrent;
    /// <summary>True for the chapter whose shot is on screen (styles the banner active).</summary>
    public bool IsCurrent { get => _isCurrent; set => SetProperty(ref _isCurrent, value); }

    private double _progress;
    /// <summary>This chapter's progress bar fraction: 0 for chapters not on screen, live for the current one.</summary>
    public double Progress { get => _progress; set => SetProperty(ref _progress, value); }

    public ShowcaseChapterViewModel(int index, string title, string body)
    {
        Index = index;
        _title = title;
        _body = body;
    }
}

/// <summary>
/// Everything the non-entitled demo surface shows, as one observable: four copy
/// chapters, four theme-switched demo shots, the quieter prompt underneath, the
/// per-access-state wording, and the two CTAs.
///
/// <para>
/// Timing is not this class's job: <see cref="Production.Services.Data.Showcase.ShowcaseCarousel"/>
/// carries the 4 × 6 s loop, and the host feeds <see cref="Tick"/> and
/// <see cref="RefreshTheme"/>.
/// </para>
/// </summary>
public sealed class ShowcaseViewModel : ObservableObject
{
    /// <summary>How many chapters the demo has — four feature areas.</summary>
    public const int ChapterCount = 4;

    /// <summary>Each chapter's time on screen before the carousel moves on.</summary>
    private static readonly TimeSpan ChapterDuration = TimeSpan.FromSeconds(6);

    /// <summary>Capture order, which is also the carousel order: BCF → Check In → projects → dashboard.</summary>
    private static readonly string[] ShotNames = { "bcf", "checkin", "projects", "dashboard" };

    private readonly ShowcaseCarousel _carousel = new(ChapterCount, ChapterDuration);
    private ProductionAccessKind _kind;

    /// <summary>
    /// Builds the demo for one entry point and access state, starting the carousel
    /// at the index <see cref="ShowcaseCarousel.StartIndexFor"/> gives for a Check In
    /// request or any other one.
    /// </summary>
    public ShowcaseViewModel(ProductionEntryPoint origin, ProductionAccessKind kind)
    {
        // Chapters start with empty copy; RefreshTexts fills them right after, so the array is
        // never null for binding.
        Chapters = new ShowcaseChapterViewModel[ChapterCount];
        for (int i = 0; i < ChapterCount; i++)
            Chapters[i] = new ShowcaseChapterViewModel(i, string.Empty, string.Empty);

        PrimaryCommand = new RelayCommand(OpenPrimary);
        DiscoverCommand = new RelayCommand(() => Open(SiteLinks.For("/products/production")));
        SignInCommand = new RelayCommand(() => SignInRequested?.Invoke(this, EventArgs.Empty));
        GoToChapterCommand = new RelayCommand<int>(GoTo);

        // The kind must be set before RefreshTexts, since the CTA, sign-in and prompt wording all
        // branch on it.
        _kind = kind;
        // A Check In entry point starts on a different chapter than every other origin;
        // StartIndexFor decides which.
        _carousel.Start(ShowcaseCarousel.StartIndexFor(origin == ProductionEntryPoint.CheckIn));
        RefreshTexts();
        // Syncing after Start makes exactly one chapter current, with the others at zero progress.
        SyncChapters();
    }

    /// <summary>Raised when the viewer asks to sign in from the demo.</summary>
    public event EventHandler? SignInRequested;

    /// <summary>The four chapters, in story order; the view binds banners and bodies per index.</summary>
    public ShowcaseChapterViewModel[] Chapters { get; }

    /// <summary>The primary CTA — Get Production, or "Open squad-manager" while setup is pending.</summary>
    public IRelayCommand PrimaryCommand { get; }

    /// <summary>The discover CTA — Production's product page on the site.</summary>
    public IRelayCommand DiscoverCommand { get; }

    /// <summary>The "already have a license? sign in" link.</summary>
    public IRelayCommand SignInCommand { get; }

    /// <summary>Banner click: jumps the carousel to the clicked chapter.</summary>
    public IRelayCommand<int> GoToChapterCommand { get; }

    /// <summary>Which demo state this instance shows — offers, no-access wording, or pending-setup wording.</summary>
    public ProductionAccessKind Kind => _kind;

    /// <summary>Whether the carousel advances the demo on its own.</summary>
    public bool AutoAdvance
    {
        get => _carousel.AutoAdvance;
        set => _carousel.AutoAdvance = value;
    }

    /// <summary>True while the viewer holds the pointer over the demo; the carousel holds.</summary>
    public bool Paused
    {
        get => _carousel.Paused;
        set => _carousel.Paused = value;
    }

    /// <summary>The chapter on screen right now (0..3) — what auto-advance has reached.</summary>
    public int CurrentIndex => _carousel.Current;

    /// <summary>Pack URI of the current chapter's demo shot in today's theme variant.</summary>
    public string CurrentShot => BuildShot(_carousel.Current);

    /// <summary>True while the second chapter's shot is on screen.</summary>
    public bool ShotIsUniform => _carousel.Current == 1;

    /// <summary>
    /// A weaker glow over the light theme. Re-read on theme switch through
    /// <see cref="RefreshTheme"/>.
    /// </summary>
    public double GlowOpacity =>
        ThemeManager.CurrentTheme == ThemeMode.Light ? 0.18 : 0.3;

    /// <summary>The quieter prompt over the demo; null in the standard not-signed-in state.</summary>
    public string MessageText { get; private set; }

    /// <summary>True whenever <see cref="MessageText"/> is set, for the view.</summary>
    public bool HasMessage => !string.IsNullOrEmpty(MessageText);

    /// <summary>The sign-in link shows in every demo state — entitled viewers never see this surface.</summary>
    public bool ShowSignInLink => true;

    /// <summary>The "try it with sample data" line under the hero; hidden when a prompt overrides the hero.</summary>
    public bool ShowSubtitle => !HasMessage;

    /// <summary>Localized "Don't have Production yet?" label above the CTAs.</summary>
    public string HaveLicenseText { get; private set; }

    /// <summary>The "Don't have Production yet?" discovery block shows only in the not-signed-in state.</summary>
    public bool ShowHaveLicense => _kind == ProductionAccessKind.NotSignedIn;

    /// <summary>The localized copy of the small sign-in link.</summary>
    public string SignInLinkText { get; private set; }

    /// <summary>The localized copy of the primary CTA (offers, or open-squad-manager setup).</summary>
    public string PrimaryCtaText { get; private set; }

    /// <summary>The localized copy of the Production site-jump CTA.</summary>
    public string DiscoverText { get; private set; }

    /// <summary>The localized badge over the hero.</summary>
    public string BadgeText { get; private set; }

    /// <summary>The localized hero title.</summary>
    public string TitleText { get; private set; }

    /// <summary>The localized hero subtitle.</summary>
    public string SubtitleText { get; private set; }

    private string _demoDataText;
    /// <summary>The shown-not-promised demo-data label under the progress bars.</summary>
    public string DemoDataText => _demoDataText;

    /// <summary>
    /// Re-targets the viewer — called by the shell whenever the outcome changes
    /// while the surface is showing. Restarts the carousel from the origin's chapter.
    /// </summary>
    public void Update(ProductionEntryPoint origin, ProductionAccessKind kind)
    {
        _kind = kind;
        // Restarting resets the loop, so a change of access state always replays from the origin's
        // chapter rather than continuing.
        _carousel.Start(ShowcaseCarousel.StartIndexFor(origin == ProductionEntryPoint.CheckIn));
        RefreshTexts();
        SyncChapters();
        // The constructor skips this because no view is bound yet; here the shot, index and
        // uniform flag must be re-read.
        RaiseShotChanged();
    }

    /// <summary>
    /// Advances the demo clock by the shell timer's elapsed slice.
    /// </summary>
    public void Tick(TimeSpan elapsed)
    {
        // On a chapter change every banner is re-synced, because the previous chapter's bar must
        // drop to zero.
        if (_carousel.Advance(elapsed))
        {
            SyncChapters();
            RaiseShotChanged();
            return;
        }

        // Same chapter: only the current progress bar moves.
        Chapters[_carousel.Current].Progress = _carousel.Progress;
    }

    /// <summary>Re-reads the theme-dependent outputs; the shell calls this on a theme switch while the surface shows.</summary>
    public void RefreshTheme()
    {
        // The shot path embeds the theme variant, so it must be re-raised even though the chapter
        // is unchanged.
        OnPropertyChanged(nameof(CurrentShot));
        OnPropertyChanged(nameof(GlowOpacity));
    }

    /// <summary>
    /// Re-reads every localized string and notifies all properties.
    /// </summary>
    public void RefreshTexts()
    {
        var l = Localizer.Instance;
        for (int i = 0; i < ChapterCount; i++)
        {
            Chapters[i].Title = l["Showcase_Ch" + (i + 1) + "_Title"];
            Chapters[i].Body = l["Showcase_Ch" + (i + 1) + "_Body"];
        }

        BadgeText = l["Showcase_Badge"];
        TitleText = l["Showcase_Title"];
        SubtitleText = l["Showcase_Subtitle"];
        _demoDataText = l["Showcase_DemoData"];

        DiscoverText = l["Showcase_Cta_Discover"];
        HaveLicenseText = l["Showcase_HaveLicense"];
        // Only pending setup gets the setup wording; every other state shows the offers wording,
        // matching OpenPrimary.
        PrimaryCtaText = l[_kind == ProductionAccessKind.PendingSetup
            ? "Showcase_Cta_Setup"
            : "Showcase_Cta_Offers"];
        // Anyone already signed in sees switch-account wording instead of sign-in.
        SignInLinkText = l[_kind == ProductionAccessKind.NotSignedIn
            ? "Showcase_SignIn"
            : "Showcase_SwitchAccount"];

        // NotSignedIn leaves the prompt null, which shows the subtitle and hides the message
        // through HasMessage.
        MessageText = _kind == ProductionAccessKind.NoAccess
            ? l["Showcase_NoAccess"]
            : _kind == ProductionAccessKind.PendingSetup ? l["Showcase_PendingSetup"] : null;
        // An empty property name tells WPF that every property changed, which covers the texts
        // with private setters and the derived flags.
        OnPropertyChanged(string.Empty);
    }

    private void GoTo(int index)
    {
        // Clicking a banner goes through the carousel so its timer and progress restart with the
        // new chapter.
        _carousel.GoTo(index);
        SyncChapters();
        RaiseShotChanged();
    }

    private void RaiseShotChanged()
    {
        OnPropertyChanged(nameof(CurrentShot));
        OnPropertyChanged(nameof(ShotIsUniform));
        OnPropertyChanged(nameof(CurrentIndex));
    }

    private void SyncChapters()
    {
        for (int i = 0; i < ChapterCount; i++)
        {
            Chapters[i].IsCurrent = i == _carousel.Current;
            // Only the current chapter carries live progress; others are forced to 0 so stale bars
            // never linger.
            Chapters[i].Progress = i == _carousel.Current ? _carousel.Progress : 0;
        }
    }

    private static string BuildShot(int chapter)
    {
        string variant = ThemeManager.CurrentTheme == ThemeMode.Light ? "light" : "dark";
        // Files are named variant-NN-name.png; chapter 2 in the light theme gives
        // light-03-projects.png. ShotNames order must match the chapter copy keys.
        return $"pack://application:,,,/Production;component/Resources/Showcase/{variant}-{chapter + 1:00}-{ShotNames[chapter]}.png";
    }

    /// <summary>
    /// The primary CTA: pending setup opens squad-manager, every other state
    /// surfaces the pricing page.
    /// </summary>
    private void OpenPrimary() =>
        Open(_kind == ProductionAccessKind.PendingSetup
            ? SiteLinks.For("/app/squad-manager")
            : SiteLinks.ProductionPricing);

    private static void Open(string url)
    {
        try
        {
            // UseShellExecute is needed to hand the URL to the default browser; without it
            // Process.Start treats the URL as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Failing to launch a browser is logged and swallowed so a CTA click never crashes the
            // host.
            Log.Warning(ex, "Opening {Url} from the Production showcase failed", url);
        }
    }
}
