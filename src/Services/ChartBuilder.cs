namespace SpeakerBoxDesigner.Services;

/// <summary>Chart.js JSON config helpers for the line charts.
/// Public API accepts plain .NET types (string, (label, color,
/// freqs, vals) series tuples) and returns an anonymous-object Chart.js
/// config ready to pass to the renderer.</summary>
public static class ChartBuilder
{
    /// <summary>
    /// The y-range passed to the y-bounds plugin for every room-sensitivity chart.
    /// </summary>
    public const double RoomSensitivityMaxRangeDb = 40d;

    /// <summary>Plain line chart: logarithmic frequency axis, legend shown
    /// when there is more than one series.</summary>
    public static object LineConfig(
        string yTitle,
        params (string Label, string Color, IReadOnlyList<double> Freqs, IReadOnlyList<double> Vals)[] series)
        => BuildConfig(yTitle, null, false, null, false, series);

    /// <summary>Line chart with room-mode frequency markers.</summary>
    public static object LineConfig(
        string yTitle,
        IReadOnlyList<(double FrequencyHz, string Axis)>? roomModeFrequenciesHz,
        params (string Label, string Color, IReadOnlyList<double> Freqs, IReadOnlyList<double> Vals)[] series)
        => BuildConfig(yTitle, roomModeFrequenciesHz, false, null, false, series);

    /// <summary>Compact form for small grid cells: hides the axes, the
    /// legend and the hover tooltip.</summary>
    public static object LineConfig(
        string yTitle,
        IReadOnlyList<(double FrequencyHz, string Axis)>? roomModeFrequenciesHz,
        bool compact,
        params (string Label, string Color, IReadOnlyList<double> Freqs, IReadOnlyList<double> Vals)[] series)
        => BuildConfig(yTitle, roomModeFrequenciesHz, compact, null, false, series);

    /// <summary>Floor variant: the y-axis suggests a zero minimum rather than
    /// being scaled tight to the data range.</summary>
    public static object LineConfig(
        string yTitle,
        bool floorAtZero,
        params (string Label, string Color, IReadOnlyList<double> Freqs, IReadOnlyList<double> Vals)[] series)
        => BuildConfig(yTitle, null, false, null, floorAtZero, series);

    /// <summary>Floor variant combined with the compact flag.</summary>
    public static object LineConfig(
        string yTitle,
        IReadOnlyList<(double FrequencyHz, string Axis)>? roomModeFrequenciesHz,
        bool compact,
        bool floorAtZero,
        params (string Label, string Color, IReadOnlyList<double> Freqs, IReadOnlyList<double> Vals)[] series)
        => BuildConfig(yTitle, roomModeFrequenciesHz, compact, null, floorAtZero, series);

    /// <summary>Bound variant: passes <paramref name="maxRangeDb"/> to the
    /// y-bounds plugin.</summary>
    public static object LineConfig(
        string yTitle,
        double maxRangeDb,
        params (string Label, string Color, IReadOnlyList<double> Freqs, IReadOnlyList<double> Vals)[] series)
        => BuildConfig(yTitle, null, false, maxRangeDb, false, series);

    /// <summary>Bound variant combined with the room-mode markers.</summary>
    public static object LineConfig(
        string yTitle,
        IReadOnlyList<(double FrequencyHz, string Axis)>? roomModeFrequenciesHz,
        double maxRangeDb,
        params (string Label, string Color, IReadOnlyList<double> Freqs, IReadOnlyList<double> Vals)[] series)
        => BuildConfig(yTitle, roomModeFrequenciesHz, false, maxRangeDb, false, series);

    /// <summary>Bound variant combined with the room-mode markers and the
    /// compact flag.</summary>
    public static object LineConfig(
        string yTitle,
        IReadOnlyList<(double FrequencyHz, string Axis)>? roomModeFrequenciesHz,
        bool compact,
        double maxRangeDb,
        params (string Label, string Color, IReadOnlyList<double> Freqs, IReadOnlyList<double> Vals)[] series)
        => BuildConfig(yTitle, roomModeFrequenciesHz, compact, maxRangeDb, false, series);

    /// <summary>Room-mode variant starting the series named in
    /// <paramref name="hiddenLabels"/> hidden; they can be toggled from the
    /// legend.</summary>
    public static object LineConfig(
        string yTitle,
        IReadOnlyList<(double FrequencyHz, string Axis)>? roomModeFrequenciesHz,
        IReadOnlyCollection<string>? hiddenLabels,
        params (string Label, string Color, IReadOnlyList<double> Freqs, IReadOnlyList<double> Vals)[] series)
        => BuildConfig(yTitle, roomModeFrequenciesHz, false, null, false, series, hiddenLabels);

    /// <summary>Ceiling variant: passes <paramref name="ceilingDb"/> to the
    /// y-bounds plugin.</summary>
    public static object LineConfigWithCeiling(
        string yTitle,
        double ceilingDb,
        params (string Label, string Color, IReadOnlyList<double> Freqs, IReadOnlyList<double> Vals)[] series)
        => BuildConfig(yTitle, null, false, null, false, series, ceilingDb: ceilingDb);

    /// <summary>
    /// All LineConfig overloads funnel here. maxRangeDb and ceilingDb are null when the caller set
    /// no limit.
    /// </summary>
    private static object BuildConfig(
        string yTitle,
        IReadOnlyList<(double FrequencyHz, string Axis)>? roomModeFrequenciesHz,
        bool compact,
        double? maxRangeDb,
        bool floorAtZero,
        (string Label, string Color, IReadOnlyList<double> Freqs, IReadOnlyList<double> Vals)[] series,
        IReadOnlyCollection<string>? hiddenLabels = null,
        double? ceilingDb = null)
    {
        // Each series is decimated on its own, so different series may end up with different x
        // points.
        var rawPerSeries = series
            .Select(s =>
            {
                var (freqs, vals) = AcousticsEngine.DecimateForDisplay(s.Freqs, s.Vals);
                return (s.Label, s.Color, Freqs: freqs, Vals: vals);
            })
            .ToArray();
        // Frequencies that are not finite are dropped, because the logarithmic axis cannot place
        // them. Non-finite levels become null, so the line shows a gap there instead of a spike.
        var labeled = rawPerSeries.Select(s => new
        {
            label = s.Label,
            borderColor = s.Color,
            backgroundColor = s.Color,
            pointRadius = 0,
            borderWidth = 2,
            tension = 0.15,
            hidden = hiddenLabels is not null && hiddenLabels.Contains(s.Label),
            data = s.Freqs.Zip(s.Vals, (f, v) => (f, v))
                .Where(p => double.IsFinite(p.f))
                .Select(p => new { x = p.f, y = double.IsFinite(p.v) ? p.v : (double?)null })
                .ToArray(),
        }).ToArray();
        // The x-range comes from the undecimated input across all series. It falls back to 10–500
        // Hz when no finite frequency exists.
        var allFreqs = series.SelectMany(s => s.Freqs).Where(double.IsFinite).ToArray();
        var xMin = Math.Round(allFreqs.Length > 0 ? allFreqs.Min() : 10);
        var xMax = Math.Round(allFreqs.Length > 0 ? allFreqs.Max() : 500);

        // Only the floor variants set a suggested minimum. Otherwise the axis is left to the data.
        double? suggestedMin = floorAtZero ? 0 : null;
        object yScale = new { title = new { display = true, text = yTitle }, suggestedMin };
        object compactYScale = new { display = false, suggestedMin };
        // The plugin object is sent only when at least one limit is given. A limit that was not
        // given is sent as 0, the same value RoomSensitivityConfig sends for its ceiling.
        object? bounds = maxRangeDb.HasValue || ceilingDb.HasValue
            ? new { maxRangeDb = maxRangeDb ?? 0, ceilingDb = ceilingDb ?? 0 }
            : null;

        // The compact form leaves out the room-mode annotations and both axis titles. Dataset
        // settings, including hidden flags, are kept.
        if (compact)
        {
            return new {
                type = "line",
                data = new { datasets = labeled },
                options = new {
                    animation = false,
                    responsive = true,
                    maintainAspectRatio = false,
                    layout = new { padding = 3 },
                    interaction = new { mode = "nearest", intersect = false },
                    scales = new {
                        x = new { type = "logarithmic", min = xMin, max = xMax, display = false },
                        y = compactYScale,
                    },
                    plugins = new {
                        legend = new { display = false },
                        tooltip = new { enabled = false },
                        s11YBounds = bounds,
                    },
                },
            };
        }

        // Room-mode markers: one vertical line per frequency, coloured by the
        // room dimension it belongs to.
        return new {
            type = "line",
            data = new { datasets = labeled },
            options = new {
                animation = false,
                responsive = true,
                maintainAspectRatio = false,
                interaction = new { mode = "nearest", intersect = false },
                scales = new {
                    x = new { type = "logarithmic", min = xMin, max = xMax, title = new { display = true, text = "Frequency (Hz)" } },
                    y = yScale,
                },
                plugins = new {
                    legend = new { display = series.Length > 1 },
                    roomModeAnnotations = new {
                        lines = (roomModeFrequenciesHz ?? Array.Empty<(double FrequencyHz, string Axis)>())
                            .Select(m => new { hz = m.FrequencyHz, color = RoomAxisColor(m.Axis) })
                            .ToArray(),
                    },
                    s11YBounds = bounds,
                },
            },
        };
    }

    /// <summary>Per-axis line color used by the room-mode line
    /// annotations.</summary>
    public static string RoomAxisColor(string axis) => axis switch
    {
        "L" => "#4f8cff",
        "W" => "#2ecc71",
        "H" => "#e74c3c",
        _ => "rgba(150,150,150,0.6)",
    };

    /// <summary>Room-sensitivity variant combining a two-dataset min/max
    /// range band, a solid average line, a dashed measurement-position line
    /// and any number of offset-position lines. Min/max are decimated on
    /// shared indices so all curves keep the same frequency points. The
    /// shaded band is provided by two datasets: the min dataset fills to the
    /// max dataset before it (<c>fill: "-1"</c>). The max dataset and the
    /// offset lines start hidden so the user reveals them from the legend.
    /// The y-bounds plugin gets <see cref="RoomSensitivityMaxRangeDb"/> as
    /// its range.</summary>
    public static object RoomSensitivityConfig(
        string yTitle,
        IReadOnlyList<double> freqsHz,
        IReadOnlyList<double> minDb,
        IReadOnlyList<double> maxDb,
        IReadOnlyList<double> avgDb,
        IReadOnlyList<double> listenerDb,
        string extremesLabel,
        string averageLabel,
        string listenerLabel,
        IReadOnlyList<(string Label, string Color, IReadOnlyList<double> Db)> offsetSeries)
    {
        // Zip stops at the shorter list, so a level list shorter than the frequencies truncates
        // that curve. Non-finite levels become null gaps. Unlike BuildConfig, x values are not
        // filtered here.
        object[] Points(IReadOnlyList<double> xs, IReadOnlyList<double> ys)
            => xs.Zip(ys, (x, y) => (object)new { x, y = double.IsFinite(y) ? y : (double?)null }).ToArray();

        // One index set chosen from min and max together. Decimating each curve separately would
        // give the band's edges different frequency points and misalign the fill.
        var rowIndices = AcousticsEngine.DecimateSharedIndices(freqsHz.Count, minDb, maxDb);
        // Every curve, offsets included, is indexed by the same rows. Each input list must be
        // aligned with freqsHz.
        var xSelectedCommon = AcousticsEngine.ApplyIndices(freqsHz, rowIndices);
        var minSelected = AcousticsEngine.ApplyIndices(minDb, rowIndices);
        var maxSelected = AcousticsEngine.ApplyIndices(maxDb, rowIndices);
        var avgSelected = AcousticsEngine.ApplyIndices(avgDb, rowIndices);
        var listenerSelected = AcousticsEngine.ApplyIndices(listenerDb, rowIndices);

        var datasets = new List<object>
        {
            new {
                // The max dataset must come immediately before min, because min's fill "-1"
                // targets the previous dataset. Reordering these two breaks the shaded band. Both
                // share one label, so the band reads as a single legend name. It stays visible
                // (borderWidth 0 draws no line): Chart.js fills nothing towards a hidden dataset.
                label = extremesLabel,
                data = Points(xSelectedCommon, maxSelected),
                borderWidth = 0,
                pointRadius = 0,
                fill = false,
                backgroundColor = "rgba(52, 152, 219, 0.22)",
            },
            new {
                label = extremesLabel,
                data = Points(xSelectedCommon, minSelected),
                borderWidth = 0,
                pointRadius = 0,
                fill = "-1",
                backgroundColor = "rgba(52, 152, 219, 0.22)",
            },
            new {
                label = averageLabel,
                data = Points(xSelectedCommon, avgSelected),
                borderColor = "#2ecc71",
                backgroundColor = "#2ecc71",
                borderWidth = 2,
                pointRadius = 0,
                tension = 0.15,
                fill = false,
            },
            new {
                label = listenerLabel,
                data = Points(xSelectedCommon, listenerSelected),
                borderColor = "#7f8c8d",
                backgroundColor = "#7f8c8d",
                borderWidth = 2,
                pointRadius = 0,
                tension = 0.15,
                borderDash = new[] { 6, 3 },
                fill = false,
            },
        };

        // Offset curves arrive pre-shifted, each with the colour the caller
        // assigned to it.
        foreach (var offset in offsetSeries)
        datasets.Add(new {
            label = offset.Label,
            data = Points(xSelectedCommon, AcousticsEngine.ApplyIndices(offset.Db, rowIndices)),
            borderColor = offset.Color,
            backgroundColor = offset.Color,
            borderWidth = 2,
            pointRadius = 0,
            tension = 0.15,
            fill = false,
            hidden = true,
        });

        // As in BuildConfig, the x-range comes from the undecimated frequencies, with a 10–500 Hz
        // fallback.
        var valid = freqsHz.Where(double.IsFinite).ToArray();
        var xMin = Math.Round(valid.Length > 0 ? valid.Min() : 10);
        var xMax = Math.Round(valid.Length > 0 ? valid.Max() : 500);
        // The legend is always shown, since this chart always has at least four datasets, and the
        // hidden ones are revealed from it.
        return new {
            type = "line",
            data = new { datasets },
            options = new {
                animation = false,
                responsive = true,
                maintainAspectRatio = false,
                interaction = new { mode = "nearest", intersect = false },
                scales = new {
                    x = new { type = "logarithmic", min = xMin, max = xMax, title = new { display = true, text = "Frequency (Hz)" } },
                    y = new { title = new { display = true, text = yTitle } },
                },
                plugins = new {
                    legend = new { display = true },
                    s11YBounds = new { maxRangeDb = RoomSensitivityMaxRangeDb, ceilingDb = 0d },
                },
            },
        };
    }
}
