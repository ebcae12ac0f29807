/*
 * Supplies the state and data behind the manual page: the static table of sections and topics that
 * the renderer walks, the selected language, and the two JavaScript calls. OnInitialized reads an
 * optional ?lang=sv once, and after that only the language buttons change Lang. After each render,
 * OnAfterRenderAsync pushes the language to the browser, but only when it differs from the last
 * one sent. Table-of-contents clicks go to ScrollTo with a section id, and every text lookup goes
 * to Translations.Get with the current Lang.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Services;

namespace SpeakerBoxDesigner.Pages;

/// <summary>
/// The SPEAKER BOX DESIGNER user manual. Renders a short table of contents and one card per
/// section, in the currently selected language. Topic bodies are translation keys;
/// section headings reuse the nav_* keys already defined.
/// </summary>
public partial class Manual
{
    /// <summary>
    /// The selected language. The shown code only ever assigns "en" or "sv", and the renderer
    /// treats anything other than "sv" as English for the topic labels.
    /// </summary>
    private string Lang = "en";
    /// <summary>
    /// The last language handed to the browser. It starts as "en", matching Lang, so an English
    /// first render makes no interop call. With ?lang=sv, OnInitialized sets Lang to "sv" before
    /// the first render, so the first OnAfterRenderAsync sees "en" != "sv" and sends "sv".
    /// </summary>
    private string _documentLang = "en";

    /// <summary>
    /// Bound from the "lang" query string value. Only the exact string "sv" has an effect; null,
    /// "en", "SV" or anything else leaves the page in English.
    /// </summary>
    [SupplyParameterFromQuery(Name = "lang")]
    public string? LangQuery { get; set; }

    /// <summary>
    /// Filled in by the component's dependency injection. The default! initialiser only quiets the
    /// nullable warning until injection sets it.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Key is the suffix used to build the body key "manual_" + Key, and the two labels are the
    /// topic heading in each language.
    /// </summary>
    private record Topic(string Key, string LabelEn, string LabelSv);

    /// <summary>
    /// Id serves both as the card's HTML id and as the scroll target. TitleKey is looked up through
    /// T for both the table-of-contents entry and the card heading, so those two always show the
    /// same text.
    /// </summary>
    private record Section(string Id, string TitleKey, Topic[] Topics);

    /// <summary>
    /// The array order sets the order of both the table of contents and the cards. The array is
    /// static readonly, so every instance of the page shares it. Each section Id here is distinct,
    /// and new ones need to stay distinct, because the same string becomes an element id and a
    /// scroll target.
    /// </summary>
    private static readonly Section[] Sections =
    {
        new Section("driver", "nav_driver", new[]
        {
            new Topic("driver_mode_help", "Mode", "Läge"),
            new Topic("calc_help", "Parameter calculator", "Parameterkalkylator"),
            new Topic("preset_save_metadata_help", "Saving a preset", "Spara en förinställning"),
            new Topic("driver_search_role_help", "Unified driver search", "Enhetlig elementsökning"),
            new Topic("driver_search_tweeter_mid_load_help", "Loading a Tweeter/Midrange preset", "Läsa in en diskant-/mellanregisterförinställning"),
            new Topic("twoway_tweeter_impedance_model_help", "Tweeter impedance model", "Diskant-impedansmodell"),
            new Topic("twoway_tweeter_sd_help", "Tweeter Sd", "Diskant Sd"),
            new Topic("twoway_tweeter_reference_fields_help", "Tweeter reference fields", "Diskant referensfält"),
            new Topic("threeway_mid_impedance_model_help", "Midrange impedance model", "Mellanregister-impedansmodell"),
            new Topic("threeway_mid_sd_help", "Midrange Sd", "Mellanregister Sd"),
            new Topic("threeway_mid_reference_fields_help", "Midrange reference fields", "Mellanregister referensfält"),
        }),
        new Section("enclosure", "nav_enclosure", new[]
        {
            new Topic("enclosure_baffle_help", "Baffle width", "Frontplattans bredd"),
            new Topic("bafflestep_apply_help", "Baffle step in the response", "Baffelsteg i responsen"),
            new Topic("bafflestep_correction_help", "Baffle step correction network", "Korrektionsnät för baffelsteg"),
            new Topic("bafflestep_correction_apply_help", "Applying the correction network", "Att lägga på korrektionsnätet"),
            new Topic("enclosure_bandpass_help", "Bandpass enclosure", "Bandpasslåda"),
            new Topic("enclosure_tl_help", "Transmission line enclosure", "Transmissionslinjelåda"),
            new Topic("enclosure_pr_help", "Passive radiator enclosure", "Låda med passivt element"),
            new Topic("tlcalc_help", "Transmission line", "Transmissionslinje"),
            new Topic("tlcalc_stuffing_help", "TL stuffing density", "TL-dämpningsgrad"),
            new Topic("boxcalc_help", "Sealed box volume calculator", "Sluten lådvolymkalkylator"),
            new Topic("ventcalc_help", "Vented box design suggestions", "Ventilerad lådförslag"),
            new Topic("enclosure_mid_shared_box_help", "Midrange: shared box", "Mellanregister: delad låda"),
            new Topic("enclosure_mid_separate_box_help", "Midrange: separate box", "Mellanregister: separat låda"),
            new Topic("enclosure_mid_box_missing_data_help", "Midrange box (missing data)", "Mellanregisterlåda (saknad data)"),
        }),
        new Section("crossover", "nav_crossover", new[]
        {
            new Topic("crossover_mode_note", "Switching modes", "Byta läge"),
            new Topic("crossover_help", "Subwoofer lowpass", "Subbas-lågpass"),
            new Topic("crossover_active_help", "Subwoofer lowpass: effect", "Subbas-lågpass: effekt"),
            new Topic("twoway_help", "Two-way crossover", "Tvåvägsdelning"),
            new Topic("twoway_offset_help", "Driver offset", "Elementoffset"),
            new Topic("offset_derive_help", "Where the driver offset comes from", "Var elementoffseten kommer från"),
            new Topic("twoway_alignment_help", "Filter alignment", "Filterkaraktär"),
            new Topic("twoway_alignment_help_odd_order", "Odd filter orders", "Udda filterordningar"),
            new Topic("twoway_attenuation_help", "Level attenuation", "Nivådämpning"),
            new Topic("twoway_active_help", "Electronic vs. Passive LC", "Elektroniskt vs. Passivt LC"),
            new Topic("twoway_passive_help", "Passive LC components", "Passiva LC-komponenter"),
            new Topic("twoway_custom_components_toggle_help", "Auto-derived components", "Auto-beräknade komponenter"),
            new Topic("twoway_custom_components_help", "Custom components", "Egna komponenter"),
            new Topic("twoway_lpad_help", "L-pad components", "L-pad-komponenter"),
            new Topic("eq_help", "Notch EQ", "Notch-EQ"),
            new Topic("eq_topology_help", "Notch EQ topology", "Notch-EQ-topologi"),
            new Topic("threeway_help", "Three-way crossover", "Trevägsdelning"),
            new Topic("threeway_frequencies_help", "Crossover frequencies", "Delningsfrekvenser"),
            new Topic("threeway_mid_bandpass_help", "Midrange bandpass components", "Mellanregister-bandpasskomponenter"),
            new Topic("toneshaping_help", "Shelf filters", "Shelffilter"),
            new Topic("toneshaping_passive_hidden_help", "Shelf/Linkwitz availability", "Shelf/Linkwitz-tillgänglighet"),
            new Topic("toneshaping_lt_help", "Linkwitz transform (driver)", "Linkwitz-transform (element)"),
            new Topic("toneshaping_lt_sealed_only_help", "Linkwitz transform: enclosure", "Linkwitz-transform: lådtyp"),
            new Topic("toneshaping_lt_mid_help", "Linkwitz transform (midrange)", "Linkwitz-transform (mellanregister)"),
        }),
        new Section("room", "nav_room", new[]
        {
            new Topic("room_help", "Room placement model", "Rumsplaceringsmodell"),
            new Topic("roomshape_help", "Room shape and the floor plan", "Rumsform och planlösningen"),
            new Topic("roomshape_polygon_help", "Editing the footprint", "Redigera planformen"),
            new Topic("roomshape_edge_length_help", "Typing wall lengths", "Skriva in vägglängder"),
            new Topic("roomshape_edge_reflectivity_help", "Reflectivity per wall", "Reflektivitet per vägg"),
            new Topic("roomshape_editor_help", "Markers in the plan view", "Markörer i planvyn"),
            new Topic("roomshape_panzoom_help", "Panning and zooming the plan", "Panorera och zooma planvyn"),
            new Topic("backwall_image_source_note", "Back wall accuracy", "Bakväggens noggrannhet"),
            new Topic("advplace_reflectivity_help", "Wall reflectivity", "Väggreflektivitet"),
            new Topic("room_material_help", "Absorbent material", "Absorptionsmaterial"),
            new Topic("advplace_freq_absorption_help", "Frequency-dependent absorption", "Frekvensberoende absorption"),
            new Topic("advplace_scattering_help", "Surface scattering", "Ytspridning"),
            new Topic("advplace_driverheight_help", "Per-driver mounting height", "Elementens monteringshöjd"),
            new Topic("advplace_driverheight_fromenclosure_help", "Driver heights from the box", "Elementhöjder från lådan"),
            new Topic("advplace_directivity_help", "Driver directivity in the room model", "Drivarens direktivitet i rumsmodellen"),
            new Topic("advplace_aiming_help", "Speaker radiation pattern", "Högtalarens strålningsmönster"),
            new Topic("roomgain_sealed_help", "Room is sealed", "Rummet är tätat"),
            new Topic("advplace_diagram_help", "Position diagrams", "Positionsdiagram"),
            new Topic("advplace_speaker2_help", "Second speaker position", "Andra högtalarens position"),
            new Topic("room_performance_help", "Room calculation performance", "Rumsberäkningens prestanda"),
            new Topic("roomgain_highres_help", "High-resolution sweep", "Högupplöst svep"),
            new Topic("tools_roomsens_help", "Listening position variation", "Variation mellan lyssningspositioner"),
        }),
        new Section("tools", "nav_tools", new[]
        {
            new Topic("tools_lobing_help", "Lobing calculator", "Lobbkalkylator"),
            new Topic("tools_lobing_tweeter_delay_help", "Tweeter delay", "Diskantfördröjning"),
            new Topic("tools_lobing_polarity_help", "Driver polarity", "Elementpolaritet"),
            new Topic("tools_lobing_symmetry_help", "Lobing chart symmetry", "Lobbdiagrammets symmetri"),
            new Topic("tools_lobing_polar_help", "Lobing polar chart", "Lobbens polärdiagram"),
            new Topic("tools_slotport_help", "Slot port calculator", "Slitsportkalkylator"),
            new Topic("tools_slotport_result_help", "Slot port velocity", "Slitsportens hastighet"),
            new Topic("tools_bsc_help", "Baffle step calculator", "Kalkylator för baffelsteg"),
            new Topic("tools_bsc_result_help", "Baffle step correction network", "Korrigeringsnät för baffelsteg"),
            new Topic("tools_bsc_advanced_help", "Perimeter diffraction model", "Perimeterdiffraktionsmodell"),
            new Topic("tools_bsc_chamfer_help", "Edge chamfer", "Kantavfasning"),
            new Topic("tools_bsc_shape_circular_help", "Circular baffle shape", "Cirkulär baffelform"),
            new Topic("tools_bsc_shape_spherical_help", "Spherical baffle shape", "Sfärisk baffelform"),
            new Topic("tools_bsc_driver_taper_help", "Driver directivity taper", "Elementets riktverkan"),
            new Topic("tools_bsc_manual_freq_help", "Correction network target frequency", "Korrigeringsnätverkets målfrekvens"),
            new Topic("tools_boxbuild_help", "Box building calculator", "Lådbyggkalkylator"),
            new Topic("tools_boxbuild_solve_help", "Solve for a dimension", "Lös ut ett mått"),
            new Topic("tools_boxbuild_port_help", "Cutout and port fields", "Hål- och portfält"),
            new Topic("tools_boxbuild_multiway_help", "Multi-way cutouts", "Flervägshål"),
            new Topic("tools_boxbuild_depth_help", "Driver depth", "Elementdjup"),
            new Topic("tools_boxbuild_placement_help", "Placement check", "Placeringskontroll"),
            new Topic("tools_boxbuild_offset_origin_help", "Offset origin", "Offsetnollpunkt"),
            new Topic("tools_boxbuild_port_wall_help", "Port wall", "Portvägg"),
            new Topic("tools_boxbuild_tuning_help", "Port length from tuning", "Portlängd från tuning"),
            new Topic("tools_boxbuild_diagram_help", "Box diagrams", "Låddiagram"),
            new Topic("tools_boxbuild_cutlist_help", "Cut list assumptions", "Kaplistans antaganden"),
            new Topic("tools_boxbuild_fit_help", "Port fit check", "Portens platskontroll"),
            new Topic("tools_boxbuild_driverdepth_help", "Driver depth check", "Elementdjupskontroll"),
        }),
        new Section("results", "nav_results", new[]
        {
            new Topic("simplified_mode_results_help", "Simplified mode results", "Resultat i förenklat läge"),
            new Topic("results_smoothing_help", "SPL smoothing", "SPL-utjämning"),
            new Topic("results_freq_zero_help", "Frequency range starting at 0 Hz", "Frekvensområde som börjar på 0 Hz"),
            new Topic("measure_import_help", "Overlaying a measurement", "Lägga över en mätning"),
            new Topic("measure_import_offset_help", "Measurement level offset", "Nivåoffset för mätning"),
            new Topic("measure_import_freefield_help", "Predicting the in-room curve from a free-field measurement", "Beräkna rumskurvan från en frifältsmätning"),
            new Topic("results_operating_power_help", "Operating power", "Drivningseffekt"),
            new Topic("chart_spl_roommode_lines_help", "Room mode lines", "Rumsmodslinjer"),
            new Topic("chart_driverport_help", "Driver vs. port chart", "Element vs. port-diagram"),
            new Topic("chart_polar_help", "Polar response chart", "Riktverkansdiagram (polärt)"),
            new Topic("chart_isobaric_help", "Isobaric directivity chart", "Isobariskt riktverkansdiagram"),
            new Topic("spl_ways_help", "The ways on the SPL chart", "Vägarna i SPL-diagrammet"),
            new Topic("twoway_mol_chart_help", "Two-way MOL chart", "Tvåvägs-MOL-diagram"),
            new Topic("twoway_imp_chart_help", "Two-way impedance chart", "Tvåvägs-impedansdiagram"),
            new Topic("threeway_mol_chart_help", "Three-way MOL chart", "Trevägs-MOL-diagram"),
            new Topic("threeway_imp_chart_help", "Three-way impedance chart", "Trevägs-impedansdiagram"),
        }),
    };

    /// <summary>
    /// This runs once per component instance, before the first render. After it, the language
    /// buttons are the only way the shown code changes Lang. The comparison is case-sensitive.
    /// </summary>
    protected override void OnInitialized()
    {
        if (LangQuery == "sv")
            Lang = "sv";
    }

    /// <summary>Shorthand for translation lookup in the currently selected language.</summary>
    private string T(string key) => Translations.Get(Lang, key);

    /// <summary>
    /// Hands the section id to the browser-side scroll function and returns its task to the event
    /// callback, which awaits it. The task only finishes once the JavaScript call does.
    /// </summary>
    private async Task ScrollTo(string id)
    {
        await JS.InvokeVoidAsync("scrollInterop.scrollToId", id);
    }

    /// <summary>
    /// This runs after every render, including the first, so firstRender is not needed. The
    /// comparison alone decides when to act. Example: start on "en" and click SV; the render
    /// finishes, "en" != "sv", and the language is sent. Clicking SV again renders with Lang still
    /// "sv", which matches, so nothing is sent.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_documentLang != Lang)
        {
            // The field is updated before the await. A render that completes while the call is
            // still pending then sees a match and does not send again. A failed call is also not
            // retried until Lang changes once more.
            _documentLang = Lang;
            // A JSException, which is what the runtime throws when the browser-side function
            // fails, is swallowed so the page keeps working without the document language update.
            // Other exception types are not caught here.
            try { await JS.InvokeVoidAsync("a11yInterop.setLanguage", Lang); }
            catch (JSException) { /* best-effort */ }
        }
    }
}
