/*
 * Renders a searchable, filterable, sortable and paged table of preset summaries, and reports the
 * chosen preset's raw name to the parent through OnLoad. The search text and the manufacturer,
 * type and size dropdowns all feed MatchingExcept. That method narrows the rows, and it also
 * builds each dropdown's options with that dropdown's own dimension left out. BuildRenderTree
 * reads FilteredSummaries once, which is sorted by ApplySort, then clamps the page index and
 * slices one page of forty rows. Every handler that changes search, filters or sort order resets
 * ResultsPage to zero, and OnParametersSet swaps the type filter whenever the role changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SpeakerBoxDesigner.Models;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Shared;

/// <summary>
/// The render tree is built by hand, so each builder call's sequence number must stay fixed for its
/// source position; that lets the diff match frames between renders. SortableHeader consumes five
/// consecutive numbers per call.
/// </summary>
public class PresetPickerTable : ComponentBase {
    /// <summary>
    /// SearchKey compares this list by reference. Assigning a new list instance drops the memoized
    /// search keys, while changes inside the same instance reuse the keys already cached for those
    /// summary objects.
    /// </summary>
    [Parameter] [EditorRequired] public IReadOnlyList<PresetSummary> Presets { get; set; } = Array.Empty<PresetSummary>();
    [Parameter] [EditorRequired] public string Lang { get; set; } = "en";
    /// <summary>
    /// Receives the raw Name of the chosen summary, not the display name produced by PresetNaming.
    /// </summary>
    [Parameter] [EditorRequired] public EventCallback<string> OnLoad { get; set; }
    [Parameter] [EditorRequired] public string LoadButtonText { get; set; } = "";
    [Parameter] [EditorRequired] public string SearchLabel { get; set; } = "";
    [Parameter] [EditorRequired] public string SearchPlaceholder { get; set; } = "";
    // When non-empty, this driver type is preselected in the type filter.
    [Parameter] public string RoleTypeFilter { get; set; } = "";
    // Preset to badge as currently loaded (compared to both the raw and the displayed name).
    [Parameter] public string? HighlightedName { get; set; }
    [Parameter] [EditorRequired] public string NoPresetsText { get; set; } = "";
    [Parameter] [EditorRequired] public string NoMatchesText { get; set; } = "";
    // When true, the results table is a tweeter list and shows sensitivity, impedance and power handling.
    [Parameter] public bool TweeterColumns { get; set; }

    // Each role keeps its own driver-type filter; switching roles restores that role's filter.
    private readonly Dictionary<string, string> _typeFilterByRole = new();
    /// <summary>
    /// Role value whose filter TypeFilter currently holds; it is null only before the first
    /// OnParametersSet, so that first call has nothing to save.
    /// </summary>
    private string? _appliedRoleTypeFilter;

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "preset-picker");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "field preset-picker-search");
        builder.OpenElement(6, "label");
        builder.AddContent(7, SearchLabel);
        builder.CloseElement();
        // Uses oninput, so the table refilters on every keystroke. The binder writes Filter, then
        // OnFilterChanged returns to the first page. SetUpdatesAttributeName tells the renderer
        // that the event already changed value, so the typed text is kept.
        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "placeholder", SearchPlaceholder);
        builder.AddAttribute(11, "value", BindConverter.FormatValue(Filter));
        builder.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => { Filter = value; OnFilterChanged(); }, Filter));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "field");
        builder.OpenElement(16, "label");
        builder.AddContent(17, Translations.Get(Lang, "preset_filter_manufacturer"));
        builder.CloseElement();
        // Options come from DistinctManufacturers, which ignores the current manufacturer choice,
        // so other manufacturers stay selectable after one is picked. The leading option is the
        // no-filter entry.
        builder.OpenElement(19, "select");
        builder.AddAttribute(20, "value", BindConverter.FormatValue(ManufacturerFilter));
        builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => { ManufacturerFilter = value; OnFilterChanged(); }, ManufacturerFilter));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(22, "option");
        builder.AddAttribute(23, "value");
        builder.AddContent(24, Translations.Get(Lang, "preset_filter_any"));
        builder.CloseElement();
        foreach (var manufacturer in DistinctManufacturers) {
            builder.OpenElement(25, "option");
            builder.AddAttribute(26, "value", manufacturer);
            builder.AddContent(27, manufacturer);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "field");
        builder.OpenElement(31, "label");
        builder.AddContent(32, Translations.Get(Lang, "preset_filter_type"));
        builder.CloseElement();
        builder.OpenElement(34, "select");
        builder.AddAttribute(35, "value", BindConverter.FormatValue(TypeFilter));
        builder.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => { TypeFilter = value; OnFilterChanged(); }, TypeFilter));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(37, "option");
        builder.AddAttribute(38, "value");
        builder.AddContent(39, Translations.Get(Lang, "preset_filter_any"));
        builder.CloseElement();
        // Option values stay as raw driver-type keys, so they compare directly against each
        // summary's DriverType. The visible text uses the DriverTypeLabels entry when one exists.
        foreach (var type in DistinctTypes) {
            builder.OpenElement(40, "option");
            builder.AddAttribute(41, "value", type);
            builder.AddContent(42, PresetService.DriverTypeLabels.TryGetValue(type, out var typeLabel) ? typeLabel : type);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "field");
        builder.OpenElement(46, "label");
        builder.AddContent(47, Translations.Get(Lang, "preset_filter_size"));
        builder.CloseElement();
        builder.OpenElement(49, "select");
        builder.AddAttribute(50, "value", BindConverter.FormatValue(SizeFilter));
        builder.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => { SizeFilter = value; OnFilterChanged(); }, SizeFilter));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(52, "option");
        builder.AddAttribute(53, "value");
        builder.AddContent(54, Translations.Get(Lang, "preset_filter_any"));
        builder.CloseElement();
        foreach (var size in DistinctSizes) {
            // Invariant G formatting produces the same text that MatchingExcept builds when it
            // compares against SizeFilter, so a selected option matches its summaries in any
            // culture; 6.5 becomes "6.5", never "6,5".
            var sizeText = size.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
            builder.OpenElement(55, "option");
            builder.AddAttribute(56, "value", sizeText);
            builder.AddContent(57, sizeText);
            // The unit is a separate text frame placed directly after the number, so a size of 8
            // reads as 8in.
            builder.AddContent(58, "in");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // The note appears only while the type filter still holds the role's default; picking
        // another type, or clearing the filter, hides it.
        if (!string.IsNullOrEmpty(RoleTypeFilter) && TypeFilter == RoleTypeFilter) {
            builder.OpenElement(59, "p");
            builder.AddAttribute(60, "class", "help");
            builder.AddContent(61, Translations.Get(Lang, "preset_filter_role_note",
                PresetService.DriverTypeLabels.TryGetValue(RoleTypeFilter, out var roleLabel) ? roleLabel : RoleTypeFilter));
            builder.CloseElement();
        }

        // FilteredSummaries reruns filtering and sorting on each access, so it is read once here
        // and reused for the count and the page slice.
        var filtered = FilteredSummaries;
        var matchCount = filtered.Count;
        // There is always at least one page, even with no matches. For example, 85 matches give
        // ceiling(85 / 40) = 3 pages, and 0 matches give 1.
        var pageCount = Math.Max(1, (int)Math.Ceiling(matchCount / (double)PageSize));
        // The stored page is clamped and written back. If a reload shrinks the list to 30 rows
        // while page index 2 is stored, the view falls back to index 0 instead of rendering an
        // empty page.
        var page = Math.Clamp(ResultsPage, 0, pageCount - 1);
        ResultsPage = page;
        var pageItems = filtered.Skip(page * PageSize).Take(PageSize).ToList();
        // Column visibility is decided from the current page only, so the type and manufacturer
        // columns can appear on one page and not on another.
        var anyType = pageItems.Any(s => !string.IsNullOrEmpty(s.DriverType));
        var anySize = pageItems.Any(s => s.SizeIn.HasValue);
        // The manufacturer column only shows when some name doesn't already start with it.
        var showManufacturer = pageItems.Any(s => !string.IsNullOrEmpty(s.Manufacturer)
            && !s.Name.StartsWith(s.Manufacturer, StringComparison.OrdinalIgnoreCase));

        // An empty Presets list is checked before the match count, so the no-presets text wins
        // over the no-matches text when both counts are zero.
        if (Presets.Count == 0) {
            builder.OpenElement(62, "p");
            builder.AddAttribute(63, "class", "help");
            builder.AddContent(64, NoPresetsText);
            builder.CloseElement();
        } else if (matchCount == 0) {
            builder.OpenElement(65, "p");
            builder.AddAttribute(66, "class", "help");
            builder.AddContent(67, NoMatchesText);
            builder.CloseElement();
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "row");
            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "class", "secondary");
            builder.AddAttribute(73, "type", "button");
            // ClearSearchAndFilters empties all four inputs, so every preset matches again.
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearchAndFilters));
            builder.AddContent(75, Translations.Get(Lang, "preset_clear_search"));
            builder.CloseElement();
            builder.CloseElement();
        } else {
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "preset-results-scroll");
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "table-scroll");
            builder.OpenElement(80, "table");
            builder.AddAttribute(81, "class", "compare-table preset-results-table");

            builder.OpenElement(82, "thead");
            builder.OpenElement(83, "tr");
            SortableHeader(builder, 84, "Name", "preset_results_col_name", "sortable-th");
            if (showManufacturer) {
                SortableHeader(builder, 89, "Manufacturer", "preset_results_col_manufacturer", "sortable-th");
            }
            // The combined type and size column shows when any row on the page has either value;
            // TypeAndSize fills the blank cells with a dash.
            if (anyType | anySize) {
                SortableHeader(builder, 94, "Type", "preset_results_col_type", "sortable-th preset-col-wide");
            }
            SortableHeader(builder, 99, "Fs", "preset_results_col_fs", "sortable-th");
            if (TweeterColumns) {
                SortableHeader(builder, 104, "Sensitivity", "preset_results_col_sensitivity", "sortable-th");
                SortableHeader(builder, 110, "Impedance", "preset_results_col_impedance", "sortable-th");
                SortableHeader(builder, 116, "Power", "preset_results_col_power", "sortable-th preset-col-wide");
            } else {
                SortableHeader(builder, 121, "Qts", "preset_results_col_qts", "sortable-th");
                SortableHeader(builder, 127, "Vas", "preset_results_col_vas", "sortable-th");
                SortableHeader(builder, 133, "Xmax", "preset_results_col_xmax", "sortable-th preset-col-wide");
                SortableHeader(builder, 139, "Sd", "preset_results_col_sd", "sortable-th preset-col-wide");
            }
            // The empty header above the load-button column keeps the header's cell count equal to
            // that of the body rows.
            builder.AddMarkupContent(144, "<th class=\"preset-col-wide\"></th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(146, "tbody");
            foreach (var summary in pageItems) {
                // The list returned by MissingFields for this name is joined into the name cell's
                // tooltip.
                var displayName = PresetNaming.DisplayName(summary.Name);
                var missing = PresetNaming.MissingFields(summary.Name);
                builder.OpenElement(147, "tr");
                builder.AddAttribute(148, "class", "preset-row" + (summary.Name == HighlightedName || displayName == HighlightedName ? " preset-row-active" : ""));
                // A click anywhere on the row loads the preset; the summary is captured per loop
                // iteration, so each row loads its own name.
                builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Load(summary.Name)));

                builder.OpenElement(150, "td");
                // A null title makes the renderer omit the attribute, so rows with nothing missing
                // get no tooltip.
                builder.AddAttribute(151, "title", missing.Count > 0 ? Translations.Get(Lang, "preset_results_missing_title", string.Join(", ", missing)) : null);
                builder.AddContent(152, displayName);
                builder.CloseElement();

                if (showManufacturer) {
                    builder.OpenElement(153, "td");
                    builder.AddContent(154, summary.Manufacturer ?? "—");
                    builder.CloseElement();
                }
                if (anyType | anySize) {
                    builder.OpenElement(155, "td");
                    builder.AddAttribute(156, "class", "preset-col-wide");
                    builder.AddContent(157, TypeAndSize(summary));
                    builder.CloseElement();
                }

                builder.OpenElement(158, "td");
                // Missing measurements show an em dash here and in the other numeric cells.
                // Patterns such as 0.# round to one decimal and format with the current culture.
                builder.AddContent(159, summary.Fs.HasValue ? summary.Fs.Value.ToString("0.#") : "—");
                builder.CloseElement();

                if (TweeterColumns) {
                    builder.OpenElement(160, "td");
                    builder.AddContent(161, summary.SensitivityDb.HasValue ? summary.SensitivityDb.Value.ToString("0.#") + " dB" : "—");
                    builder.CloseElement();
                    builder.OpenElement(163, "td");
                    builder.AddContent(164, summary.ImpedanceOhms.HasValue ? summary.ImpedanceOhms.Value.ToString("0.#") + " Ω" : "—");
                    builder.CloseElement();
                    builder.OpenElement(166, "td");
                    builder.AddAttribute(167, "class", "preset-col-wide");
                    builder.AddContent(168, summary.PowerHandlingWatts.HasValue ? summary.PowerHandlingWatts.Value.ToString("0") + " W" : "—");
                    builder.CloseElement();
                } else {
                    builder.OpenElement(169, "td");
                    builder.AddContent(170, summary.Qts.HasValue ? summary.Qts.Value.ToString("0.##") : "—");
                    builder.CloseElement();
                    builder.OpenElement(172, "td");
                    builder.AddContent(173, summary.Vas.HasValue ? summary.Vas.Value.ToString("0.#") : "—");
                    builder.CloseElement();
                    builder.OpenElement(175, "td");
                    builder.AddAttribute(176, "class", "preset-col-wide");
                    builder.AddContent(177, summary.XmaxMm.HasValue ? summary.XmaxMm.Value.ToString("0.#") : "—");
                    builder.CloseElement();
                    builder.OpenElement(179, "td");
                    builder.AddAttribute(180, "class", "preset-col-wide");
                    builder.AddContent(181, summary.SdCm2.HasValue ? summary.SdCm2.Value.ToString("0") : "—");
                    builder.CloseElement();
                }

                builder.OpenElement(182, "td");
                builder.AddAttribute(183, "class", "preset-col-wide");
                builder.OpenElement(184, "button");
                builder.AddAttribute(185, "class", "secondary preset-load-btn");
                builder.AddAttribute(186, "type", "button");
                builder.AddAttribute(187, "title", LoadButtonText);
                builder.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Load(summary.Name)));
                // Stopping propagation keeps the button click from also reaching the row's
                // onclick, so OnLoad fires once per press instead of twice.
                builder.AddEventStopPropagationAttribute(189, "onclick", true);
                builder.AddMarkupContent(190, "<i class=\"ti ti-arrow-bar-to-down\" aria-hidden=\"true\"></i>");
                builder.OpenElement(191, "span");
                builder.AddAttribute(192, "class", "visually-hidden");
                builder.AddContent(193, LoadButtonText);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "row preset-pager");
            builder.OpenElement(197, "button");
            builder.AddAttribute(198, "class", "secondary");
            builder.AddAttribute(199, "type", "button");
            builder.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PagePrev));
            // Blazor drops a disabled attribute whose value is false, so the button is enabled on
            // every page after the first.
            builder.AddAttribute(201, "disabled", page <= 0);
            builder.AddContent(202, Translations.Get(Lang, "preset_page_prev"));
            builder.CloseElement();
            builder.OpenElement(204, "span");
            builder.AddAttribute(205, "class", "help");
            // The page index is zero-based internally; the indicator shows it one-based next to
            // the total, e.g. index 0 of 3 pages reads as 1 and 3.
            builder.AddContent(206, Translations.Get(Lang, "preset_page_indicator", page + 1, pageCount));
            builder.CloseElement();
            builder.OpenElement(208, "button");
            builder.AddAttribute(209, "class", "secondary");
            builder.AddAttribute(210, "type", "button");
            builder.AddAttribute(211, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PageNext));
            builder.AddAttribute(212, "disabled", page >= pageCount - 1);
            builder.AddContent(213, Translations.Get(Lang, "preset_page_next"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(215, "p");
            builder.AddAttribute(216, "class", "help");
            // Reports the match count against the full preset count, not just the current page.
            builder.AddContent(217, Translations.Get(Lang, "preset_results_help", matchCount, Presets.Count));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Emits a clickable th using sequence through sequence + 4; the callers space their sequence
    /// arguments at least five apart, so these ranges never overlap. The arrow from SortIndicator
    /// follows the translated label.
    /// </summary>
    private void SortableHeader(RenderTreeBuilder builder, int sequence, string column, string labelKey, string cssClass) {
        builder.OpenElement(sequence, "th");
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddAttribute(sequence + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy(column)));
        builder.AddContent(sequence + 3, Translations.Get(Lang, labelKey));
        builder.AddContent(sequence + 4, SortIndicator(column));
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every parameter update but acts only when RoleTypeFilter differs from the one last
    /// applied. It saves the outgoing role's TypeFilter, then restores the incoming role's saved
    /// filter, or on the first visit preselects the role's own type. Example: role A starts with
    /// filter A, the user picks X, and the role becomes B (filter B). When the role returns to A,
    /// TypeFilter returns to X.
    /// </summary>
    protected override void OnParametersSet() {
        if (_appliedRoleTypeFilter == RoleTypeFilter) return;
        if (_appliedRoleTypeFilter != null) _typeFilterByRole[_appliedRoleTypeFilter] = TypeFilter;
        TypeFilter = _typeFilterByRole.TryGetValue(RoleTypeFilter, out var saved) ? saved : RoleTypeFilter;
        _appliedRoleTypeFilter = RoleTypeFilter;
        // A different type filter can change the row set, so paging restarts.
        ResultsPage = 0;
    }

    /// <summary>
    /// Called after each search or dropdown change, so the user sees the first page of the new
    /// result set.
    /// </summary>
    private void OnFilterChanged() {
        ResultsPage = 0;
    }

    private void ClearSearchAndFilters() {
        Filter = ManufacturerFilter = TypeFilter = SizeFilter = "";
        ResultsPage = 0;
    }

    /// <summary>
    /// Clicking the active column flips its direction, and clicking another column selects it
    /// ascending; any sort change returns to page zero.
    /// </summary>
    private void SortBy(string column) {
        if (SortColumn == column) SortDescending = !SortDescending;
        else {
            SortColumn = column;
            SortDescending = false;
        }
        ResultsPage = 0;
    }

    /// <summary>
    /// Floors at page zero.
    /// </summary>
    private void PagePrev() {
        ResultsPage = Math.Max(0, ResultsPage - 1);
    }

    /// <summary>
    /// Recomputes the page count from the full filtered list, so the index cannot pass the last
    /// page; with 85 matches, PageNext stops at index 2.
    /// </summary>
    private void PageNext() {
        var pageCount = Math.Max(1, (int)Math.Ceiling(FilteredSummaries.Count / (double)PageSize));
        ResultsPage = Math.Min(pageCount - 1, ResultsPage + 1);
    }

    /// <summary>
    /// Awaits the parent's callback with the raw preset name.
    /// </summary>
    private async Task Load(string name) {
        await OnLoad.InvokeAsync(name);
    }

    /// <summary>
    /// Applies the word search plus the three dropdown filters, skipping the dimension named by
    /// excludeDimension; null skips none. When PresetSearch.Words returns no words, search is
    /// skipped. A blank or whitespace filter passes every preset. Manufacturer and type compare
    /// case-insensitively, while size compares invariant G text, so summaries without a size fail
    /// any size filter. The query is lazy and is re-evaluated by each caller.
    /// </summary>
    private IEnumerable<PresetSummary> MatchingExcept(string? excludeDimension) {
        var words = PresetSearch.Words(Filter);
        return Presets
            .Where(s => words.Length == 0 || PresetSearch.Matches(SearchKey(s), words))
            .Where(s => excludeDimension == "Manufacturer" || string.IsNullOrWhiteSpace(ManufacturerFilter)
                || string.Equals(s.Manufacturer, ManufacturerFilter, StringComparison.OrdinalIgnoreCase))
            .Where(s => excludeDimension == "Type" || string.IsNullOrWhiteSpace(TypeFilter)
                || string.Equals(s.DriverType, TypeFilter, StringComparison.OrdinalIgnoreCase))
            .Where(s => excludeDimension == "Size" || string.IsNullOrWhiteSpace(SizeFilter)
                || (s.SizeIn.HasValue && s.SizeIn.Value.ToString("G", System.Globalization.CultureInfo.InvariantCulture) == SizeFilter));
    }

    // Built lazily and memoized for the lifetime of the current Presets list (rebuilt on preset reload).
    private string SearchKey(PresetSummary summary) {
        // A reference comparison detects a new Presets list; the dictionary is then replaced,
        // dropping the keys built for the previous list's summaries.
        if (!ReferenceEquals(_searchKeysFor, Presets)) {
            // Keyed by object identity, so two summaries with equal values still get separate
            // entries.
            _searchKeys = new Dictionary<PresetSummary, string>(ReferenceEqualityComparer.Instance);
            _searchKeysFor = Presets;
        }
        // Each summary's key is built at most once per list instance, the first time a search
        // needs it.
        if (!_searchKeys.TryGetValue(summary, out var key)) {
            key = PresetSearch.Key(summary);
            _searchKeys[summary] = key;
        }
        return key;
    }

    /// <summary>
    /// Distinct compares exact strings and the ordering ignores case, so manufacturers that differ
    /// only in case appear as separate, adjacent entries.
    /// </summary>
    private List<string> DistinctManufacturers =>
        MatchingExcept("Manufacturer").Where(s => !string.IsNullOrWhiteSpace(s.Manufacturer)).Select(s => s.Manufacturer!)
            .Distinct().OrderBy(m => m, StringComparer.OrdinalIgnoreCase).ToList();

    private List<string> DistinctTypes {
        get {
            // Keep the selected type listed even when other filters have hidden it.
            var types = MatchingExcept("Type").Where(s => !string.IsNullOrWhiteSpace(s.DriverType)).Select(s => s.DriverType!)
                .Append(TypeFilter).Where(t => !string.IsNullOrEmpty(t))
                .Distinct();
            // Sorted by visible label rather than raw key, so the dropdown reads in label order.
            return types.OrderBy(t => PresetService.DriverTypeLabels.TryGetValue(t, out var label) ? label : t).ToList();
        }
    }

    /// <summary>
    /// Numeric ordering puts 6.5 before 10, which text ordering would reverse.
    /// </summary>
    private List<double> DistinctSizes =>
        MatchingExcept("Size").Where(s => s.SizeIn.HasValue).Select(s => s.SizeIn!.Value)
            .Distinct().OrderBy(sz => sz).ToList();

    /// <summary>
    /// Passing null applies every filter; each access returns a freshly sorted list.
    /// </summary>
    private List<PresetSummary> FilteredSummaries => ApplySort(MatchingExcept(null));

    private List<PresetSummary> ApplySort(IEnumerable<PresetSummary> source) {
        // Unknown column names, including the default Name, fall to the name sort. Missing numbers
        // become MaxValue when ascending and MinValue when descending, so they end up last either
        // way. For example, Fs values 40, null and 30 sort ascending as 30, 40, null, and
        // descending as 40, 30, null.
        IOrderedEnumerable<PresetSummary> ordered = SortColumn switch {
            "Manufacturer" => SortDescending ? source.OrderByDescending(s => s.Manufacturer ?? "", StringComparer.OrdinalIgnoreCase) : source.OrderBy(s => s.Manufacturer ?? "", StringComparer.OrdinalIgnoreCase),
            "Type" => SortDescending
                 // Secondary: size. Blank types sort last in both directions.
                 ? source.OrderByDescending(s => TypeLabel(s), StringComparer.OrdinalIgnoreCase).ThenByDescending(s => s.SizeIn ?? double.MinValue)
                 : source.OrderBy(s => TypeLabel(s) is { Length: > 0 } e ? e : "\uFFFF", StringComparer.OrdinalIgnoreCase).ThenBy(s => s.SizeIn ?? double.MaxValue),
            "Fs" => SortDescending ? source.OrderByDescending(s => s.Fs ?? double.MinValue) : source.OrderBy(s => s.Fs ?? double.MaxValue),
            "Xmax" => SortDescending ? source.OrderByDescending(s => s.XmaxMm ?? double.MinValue) : source.OrderBy(s => s.XmaxMm ?? double.MaxValue),
            "Sd" => SortDescending ? source.OrderByDescending(s => s.SdCm2 ?? double.MinValue) : source.OrderBy(s => s.SdCm2 ?? double.MaxValue),
            "Qts" => SortDescending ? source.OrderByDescending(s => s.Qts ?? double.MinValue) : source.OrderBy(s => s.Qts ?? double.MaxValue),
            "Vas" => SortDescending ? source.OrderByDescending(s => s.Vas ?? double.MinValue) : source.OrderBy(s => s.Vas ?? double.MaxValue),
            "Sensitivity" => SortDescending ? source.OrderByDescending(s => s.SensitivityDb ?? double.MinValue) : source.OrderBy(s => s.SensitivityDb ?? double.MaxValue),
            "Impedance" => SortDescending ? source.OrderByDescending(s => s.ImpedanceOhms ?? double.MinValue) : source.OrderBy(s => s.ImpedanceOhms ?? double.MaxValue),
            "Power" => SortDescending ? source.OrderByDescending(s => s.PowerHandlingWatts ?? double.MinValue) : source.OrderBy(s => s.PowerHandlingWatts ?? double.MaxValue),
            _ => SortDescending ? source.OrderByDescending(s => s.Name, StringComparer.OrdinalIgnoreCase) : source.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase),
        };
        // Materialized so callers can count and page without rerunning the filter pipeline.
        return ordered.ToList();
    }

    /// <summary>
    /// Returns an empty string for a missing type; a type key with no label passes through
    /// unchanged.
    /// </summary>
    private static string TypeLabel(PresetSummary s) =>
        PresetService.DriverTypeLabels.TryGetValue(s.DriverType ?? "", out var label) ? label : s.DriverType ?? "";

    /// <summary>
    /// A type labelled L with size 10 gives "L, 10in"; only a size gives "10in"; only a type gives
    /// "L"; neither gives a dash.
    /// </summary>
    private static string TypeAndSize(PresetSummary s) {
        var parts = new[] { TypeLabel(s), s.SizeIn.HasValue ? s.SizeIn.Value.ToString("0.#") + "in" : "" }
            .Where(p => p.Length > 0);
        var text = string.Join(", ", parts);
        return text.Length > 0 ? text : "—";
    }

    /// <summary>
    /// A down arrow marks descending and an up arrow ascending; other columns get no marker.
    /// </summary>
    private string SortIndicator(string column) =>
        SortColumn == column ? (SortDescending ? " ▾" : " ▴") : "";

    // ---- Paging ----
    private const int PageSize = 40;
    /// <summary>
    /// Zero-based page index, kept in range by the clamp during render and by the pager handlers.
    /// </summary>
    private int ResultsPage;

    /// <summary>
    /// Search text as typed; PresetSearch.Words receives it on every filter pass.
    /// </summary>
    private string Filter = "";
    private string ManufacturerFilter = "";
    private string TypeFilter = "";
    private string SizeFilter = "";
    /// <summary>
    /// "Name" has no case of its own in ApplySort and sorts through the default branch.
    /// </summary>
    private string SortColumn = "Name";
    private bool SortDescending;
    // Per-summary memoized search key; cleared whenever Presets is reassigned.
    private Dictionary<PresetSummary, string> _searchKeys = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The list instance that _searchKeys was built for; it is null until the first search key is
    /// requested.
    /// </summary>
    private IReadOnlyList<PresetSummary>? _searchKeysFor;
}
