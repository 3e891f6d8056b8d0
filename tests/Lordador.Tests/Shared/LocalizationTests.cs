using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Lordador.UI.Helpers;

namespace Lordador.Tests.Shared;

[CollectionDefinition("LocalizationState", DisableParallelization = true)]
public sealed class LocalizationStateCollection { }

/// <summary>
/// LocalizationService is process-wide state (and saves the choice in the per-user settings), so
/// these tests run alone and put the language and the saved choice back afterwards.
/// </summary>
[Collection("LocalizationState")]
public sealed class LocalizationTests : IDisposable
{
    // On Linux the per-user settings file follows XDG_CONFIG_HOME: point it at a scratch folder
    // (safe here, the collection runs alone).
    private readonly string _xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _scratch = Directory.CreateTempSubdirectory("lordador-l10n-").FullName;
    private readonly string _savedChoice;
    private readonly string _code;

    public LocalizationTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _scratch);
        _savedChoice = UiSettingsStore.Get("language");
        _code = LocalizationService.GetCurrentCode();
    }

    public void Dispose()
    {
        LocalizationService.Apply(_code);
        UiSettingsStore.Set("language", _savedChoice);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _xdg);
        try { Directory.Delete(_scratch, true); } catch { }
    }

    [Fact]
    public void GetString_reads_the_table_of_the_current_language_and_echoes_unknown_keys()
    {
        LocalizationService.Apply("en");
        Assert.Equal("Yes", LocalizationService.GetString("Dialog_Yes"));
        Assert.Equal("The {0} module could not start and has been disabled.",
            LocalizationService.GetString("Suite_ModuleFailed"));
        Assert.Equal("No_Such_Key", LocalizationService.GetString("No_Such_Key"));

        LocalizationService.Apply("fr");
        Assert.Equal("fr", LocalizationService.GetCurrentCode());
        Assert.Equal("Oui", LocalizationService.GetString("Dialog_Yes"));
        Assert.Equal("Oui", Localizer.Instance["Dialog_Yes"]);
        // No French entry: the English text, not the key.
        Assert.Equal("The {0} module could not start and has been disabled.",
            LocalizationService.GetString("Suite_ModuleFailed"));
    }

    [Fact]
    public void Apply_raises_CultureChanged_and_Localizer_indexer_change_only_on_a_real_change()
    {
        LocalizationService.Apply("en");
        int cultureChanged = 0;
        var changedProps = new List<string>();
        EventHandler onCulture = (_, _) => cultureChanged++;
        PropertyChangedEventHandler onProp = (_, e) => changedProps.Add(e.PropertyName);
        LocalizationService.CultureChanged += onCulture;
        Localizer.Instance.PropertyChanged += onProp;
        try
        {
            LocalizationService.Apply("fr");
            LocalizationService.Apply("fr");      // same language: nothing
            LocalizationService.Apply("xx");      // no table: ignored
        }
        finally
        {
            LocalizationService.CultureChanged -= onCulture;
            Localizer.Instance.PropertyChanged -= onProp;
        }

        Assert.Equal(1, cultureChanged);
        Assert.Equal(new[] { "Item[]" }, changedProps);
        Assert.Equal("fr", LocalizationService.GetCurrentLanguage().Code);
        Assert.Equal("fr", UiSettingsStore.Get("language"));
    }

    [Theory]
    [InlineData("English_USA", "en")]   // Revit's LanguageType name
    [InlineData("fr-FR", "fr")]         // a culture code
    public void Initialize_maps_Revit_language_names_when_the_user_saved_no_choice(string revitLanguage, string expected)
    {
        LocalizationService.Apply(expected == "en" ? "fr" : "en");
        UiSettingsStore.Set("language", "");
        LocalizationService.Initialize(revitLanguage);
        Assert.Equal(expected, LocalizationService.GetCurrentCode());

        // A later call without a language (a module starting) keeps it.
        LocalizationService.Initialize();
        Assert.Equal(expected, LocalizationService.GetCurrentCode());
    }

    [Fact]
    public void Initialize_prefers_the_saved_choice_over_Revit_language()
    {
        UiSettingsStore.Set("language", "fr");
        LocalizationService.Initialize("English_USA");
        Assert.Equal("fr", LocalizationService.GetCurrentCode());
    }
}
