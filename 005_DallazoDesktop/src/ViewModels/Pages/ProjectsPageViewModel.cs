using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Projects;
using Dallazo.Core.Sessions;
using Dallazo.Desktop.Localization;
using Dallazo.Desktop.Services;
using Dallazo.Desktop.ViewModels.Pages.Cards;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Desktop.ViewModels.Pages;

/// <summary>
/// VM for the "Projects" page. Loads the project list from
/// <see cref="ProjectManager"/> when constructed and re-filters live as the
/// user types into the search box or picks a language.
/// </summary>
/// <remarks>
/// Mutations (save / delete) raise <see cref="ProjectManager.ProjectSaved"/>
/// / <see cref="ProjectManager.ProjectDeleted"/>; we marshal those through
/// <see cref="UiThreadDispatcher.Post"/> so the collection update lands on
/// the UI thread.
/// </remarks>
public sealed partial class ProjectsPageViewModel : ViewModelBase
{
    private readonly ProjectManager          _projects;
    private readonly SessionManager          _sessions;
    private readonly IProjectInspector       _inspector;
    private readonly INavigationService      _navigation;
    private readonly IServiceProviderAccessor _services;
    private readonly UiThreadDispatcher      _ui;

    public ObservableCollection<Cards.ProjectCardViewModel> Items { get; } = new();

    /// <summary>
    /// Every project card from the last reload. The <see cref="Items"/>
    /// collection is a filtered view that gets rebuilt when the filter
    /// changes; keeping the unfiltered source means a filter switch
    /// is an O(n) repopulate from memory.
    /// </summary>
    private readonly List<Cards.ProjectCardViewModel> _allCards = new();

    [ObservableProperty] private bool _hasItems;

    /// <summary>
    /// Menu of language filter options built from the
    /// <see cref="ProjectStackDetection.Primary"/> names resolved for the
    /// listed projects. Always starts with
    /// <see cref="LanguageFilterOption.All"/>; the rest are sorted
    /// alphabetically. Rebuilt at the end of every <see cref="ReloadAsync"/>
    /// so the option set grows as new projects get added.
    /// </summary>
    public ObservableCollection<LanguageFilterOption> AvailableLanguages { get; } = new()
    {
        LanguageFilterOption.All,
    };

    /// <summary>
    /// Per-project cache of resolved language display names we've already
    /// inspected. Keyed by <c>Project.Id</c>.
    /// </summary>
    private readonly Dictionary<System.Guid, string?> _languageDisplayCache = new();

    [ObservableProperty] private string _filter = string.Empty;

    [ObservableProperty] private LanguageFilterOption _selectedLanguage = LanguageFilterOption.All;

    public ProjectsPageViewModel(
        ProjectManager        projects,
        SessionManager        sessions,
        IProjectInspector     inspector,
        INavigationService    navigation,
        IServiceProviderAccessor services,
        UiThreadDispatcher    ui)
    {
        _projects   = projects;
        _sessions   = sessions;
        _inspector  = inspector;
        _navigation = navigation;
        _services   = services;
        _ui         = ui;

        // Reloads are posted to the UI thread because they rebuild Items and AvailableLanguages.
        _projects.ProjectSaved   += (_, _) => _ui.Post(async () => await ReloadAsync());
        _projects.ProjectDeleted += (_, _) => _ui.Post(async () => await ReloadAsync());

        // Refresh every card's running state the moment a session
        // flips on/off, not only on the next save/delete.
        _sessions.SessionStarted += OnSessionLifecycle;
        _sessions.SessionExited  += OnSessionLifecycle;

        // Bump every card's localized sub-labels when the user picks a
        // different language. Cards don't subscribe to the manager
        // directly — the page owns this lifecycle because it holds the
        // card list (which gets rebuilt by ReloadAsync).
        LocalizationManager.LanguageChanged += (_, _) =>
        {
            // This walks _allCards rather than Items, so cards hidden by the filter are up to date
            // when they reappear.
            foreach (var card in _allCards)
                card.RefreshLocalization();
        };

        // The first load is not awaited, so the constructor returns while Items is still empty.
        _ = ReloadAsync();
    }

    [RelayCommand]
    private async Task NewAsync()
    {
        var created = await _services.Services.GetRequiredService<ProjectCreationFlow>().CreateNewAsync();
        // A null result means nothing was created, so no reload is done.
        if (created is not null) await ReloadAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync() => await ReloadAsync();

    public async Task ReloadAsync()
    {
        var gen = BeginLoad();
        try
        {
            var projects = await _projects.ListAsync();
            await EnsureLanguagesResolvedAsync(projects);
            RebuildAvailableLanguages(projects);

            _allCards.Clear();
            // Projects that never ran sort by their last update, mixed in with run projects by
            // whichever timestamp they have.
            foreach (var p in projects.OrderByDescending(p => p.LastRunAt ?? p.UpdatedAt))
                _allCards.Add(new Cards.ProjectCardViewModel(
                    p, _projects, _sessions, _inspector, _navigation, _services));

            ApplyFilter();
        }
        finally { EndLoad(gen); }
    }

    /// <summary>
    /// Pre-warm the language cache for every project on the page so the
    /// language filter can match without a per-selection inspection.
    /// Projects already in the cache are skipped.
    /// </summary>
    private async Task EnsureLanguagesResolvedAsync(IReadOnlyList<Project> projects)
    {
        foreach (var p in projects)
        {
            // Cache entries are never removed or refreshed here, so each project is inspected at
            // most once for the life of this page.
            if (_languageDisplayCache.ContainsKey(p.Id))
                continue;

            try
            {
                var detection = await _inspector.InspectAsync(p.Directory);
                _languageDisplayCache[p.Id] = detection.Primary?.DisplayName;
            }
            catch
            {
                // A failed inspection is cached as null and is not retried. That project then
                // shows only under All.
                _languageDisplayCache[p.Id] = null;
            }
        }
    }

    private void RebuildAvailableLanguages(IReadOnlyList<Project> projects)
    {
        // Case-insensitive Distinct keeps the first spelling met in list order. Each name appears
        // once in the menu.
        var distinct = projects
            .Select(p => _languageDisplayCache.TryGetValue(p.Id, out var n) ? n : null)
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => n!)
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Read before the options are cleared. The pick is then matched by name,
        // case-insensitively, against the newly built options.
        var picked = SelectedLanguage?.DisplayName;

        AvailableLanguages.Clear();
        AvailableLanguages.Add(LanguageFilterOption.All);
        foreach (var name in distinct)
            AvailableLanguages.Add(new LanguageFilterOption(name));

        // Preserve the user's pick across a reload if it's still in the
        // new option set. Otherwise reset to All so the filter doesn't
        // silently filter everything away.
        var rematch = AvailableLanguages.FirstOrDefault(o =>
            string.Equals(o.DisplayName, picked, System.StringComparison.OrdinalIgnoreCase));
        // Assigning a different option runs OnSelectedLanguageChanged, which filters the old card
        // list. The ApplyFilter call in ReloadAsync then filters the new one. An equal record
        // raises no change.
        SelectedLanguage = rematch ?? LanguageFilterOption.All;
    }

    private void OnSessionLifecycle(object? sender, Dallazo.Core.Models.IProcessSession session)
        => _ui.Post(() =>
        {
            // Also covers filtered-out cards; the post moves the update onto the UI thread.
            foreach (var card in _allCards)
                card.RefreshRunningState();
        });

    private bool MatchesFilter(Project p)
    {
        // Step 1 — language gate. Cards whose inspected Primary doesn't
        // match the language the user picked drop out before the text
        // filter even runs.
        var pickedLanguage = SelectedLanguage;
        // A null selection is treated the same as All.
        if (pickedLanguage is not null && !pickedLanguage.IsAll)
        {
            // A project with no resolved language never matches a specific pick. A null cache
            // entry never equals a non-null DisplayName.
            var cardLanguage = _languageDisplayCache.TryGetValue(p.Id, out var n) ? n : null;
            if (!string.Equals(cardLanguage, pickedLanguage.DisplayName, System.StringComparison.OrdinalIgnoreCase))
                return false;
        }

        // Step 2 — free-text contains match.
        var f = Filter;
        // Whitespace-only text shows everything. Other text, including its spaces, is matched as
        // typed.
        if (string.IsNullOrWhiteSpace(f)) return true;
        return p.Name.Contains(f, System.StringComparison.OrdinalIgnoreCase)
            || p.Directory.Contains(f, System.StringComparison.OrdinalIgnoreCase)
            || p.LaunchCommand.Contains(f, System.StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyFilter()
    {
        Items.Clear();
        foreach (var card in _allCards)
        {
            if (MatchesFilter(card.Project))
                Items.Add(card);
        }
        // This is false both when there are no projects and when the filters hide all of them.
        HasItems = Items.Count > 0;
    }

    // Both filter surfaces (textbox + dropdown) wire through the
    // generated property-changed callbacks so typing or picking
    // updates the visible list immediately.
    partial void OnFilterChanged(string value) => ApplyFilter();
    partial void OnSelectedLanguageChanged(LanguageFilterOption value) => ApplyFilter();
}

/// <summary>
/// One entry in the page's language filter combobox. The
/// <see cref="DisplayName"/> is the same string the inspector reports,
/// so equality matching against the per-project cache is a simple
/// ordinal-ignore-case comparison.
/// </summary>
public sealed record LanguageFilterOption(string? DisplayName)
{
    public static readonly LanguageFilterOption All = new((string?)null);

    public bool IsAll => DisplayName is null;

    /// <summary>
    /// Only All uses a localized label; other options show the inspector's name as is.
    /// </summary>
    public string Label => DisplayName ?? Localization.Loc.Get("Projects_LanguageFilterAll");
}
