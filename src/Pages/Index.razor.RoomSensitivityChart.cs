using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using SpeakerBoxDesigner.Services;
using SpeakerBoxDesigner.Shared;

namespace SpeakerBoxDesigner.Pages;

public partial class Index : ComponentBase, IDriverCardHost, ICardHost, IEnclosureCardHost, ICrossoverCardHost, IRoomCardHost, IResultsCardHost, IDisposable
{
    // The active (unsaved) room-sensitivity sweep for the open design's current room.
    private (List<double> freqs,
        List<double> listenerSplAvg,
        List<(string Key, List<double> Spl)> orientationOffsets)? RoomSensitivityRawResult;

    /// <summary>
    /// Construit la structure <c>{Title, Frequencies, Series[]}</c> consommée par
    /// <c>buildRoomSensitivityConfig</c> côté Chart.js depuis le résultat brut en
    /// cache. Appliqué au rendu (pas au calcul) pour que changer le lissage ou le
    /// mode d'affichage ne nécessite pas de re-simuler.
    ///
    /// Composition des séries :
    ///   - <c>Extremes</c>  : enveloppe min/max ;
    ///   - <c>Average</c>   : moyenne spatiale non-pondérée (Science §13) ;
    ///   - <c>Listener</c>  : courbe pivot.
    ///
    /// En mode <c>Relative</c>, chaque courbe SPL devient un <b>offset
    /// d'orientation</b> (= SPL_orient(f) − SPL_pivot(f)) et la baseline
    /// tracée est la ligne à 0.
    /// </summary>
    private object? BuildRoomSensitivityChartConfig()
    {
        // Returns null when no simulation result is cached.
        if (RoomSensitivityRawResult is not (var freqs, var listenerSplAvg, var orientationOffsets)) return null;
        var n = freqs.Count;

        // Lissage uniforme appliqué à chaque courbe.
        var listenerSmoothed = AcousticsEngine.ApplySplSmoothing(freqs, listenerSplAvg, SplSmoothingFractionOfOctave);
        // Smoothing comes before the envelope, so min, max and avg bound the smoothed curves
        // rather than the raw ones.
        var offsets = orientationOffsets
            .Select(o => (o.Key, Spl: AcousticsEngine.ApplySplSmoothing(freqs, o.Spl, SplSmoothingFractionOfOctave)))
            .ToList();

        // Enveloppe min/max pointwise à partir du set lissé. Le centre est la
        // moyenne spatiale non-pondérée des courbes lissées (Science §13).
        var min = new List<double>(n);
        var max = new List<double>(n);
        var avg = new List<double>(n);
        // Indexing assumes every smoothed curve has at least one value per frequency in freqs.
        for (int i = 0; i < n; i++)
        {
            // Seeding with the listener curve keeps it inside the envelope. With no orientation
            // curves, min, max and avg all equal the listener curve.
            double mn = listenerSmoothed[i], mx = listenerSmoothed[i], sum = listenerSmoothed[i];
            foreach (var (_, spl) in offsets)
            {
                if (spl[i] < mn) mn = spl[i];
                if (spl[i] > mx) mx = spl[i];
                sum += spl[i];
            }
            min.Add(mn);
            max.Add(mx);
            // The divisor counts the listener curve as one of the averaged curves. With listener
            // 90 dB and offsets 88 and 94 dB, avg is 272/3 ≈ 90.67, min 88 and max 94.
            avg.Add(sum / (1 + offsets.Count));
        }

        // En mode Relative on soustrait la courbe pivot à toutes les courbes.
        // Les SPL verticaux deviennent des <b>offsets d'orientation</b> (en dB) ;
        // la baseline tracée est la ligne horizontale à 0.
        if (RoomSensitivityShowRelative)
        {
            // Captured before listenerSmoothed is replaced by zeros below. Subtracting after the
            // envelope gives the same result as subtracting first, because every curve shifts by
            // the same amount at each frequency. In the example above, min becomes −2 and max +4.
            var baseline = listenerSmoothed;
            min = min.Select((v, i) => v - baseline[i]).ToList();
            max = max.Select((v, i) => v - baseline[i]).ToList();
            avg = avg.Select((v, i) => v - baseline[i]).ToList();
            offsets = offsets.Select(o =>
                (o.Key, Spl: o.Spl.Select((v, i) => v - baseline[i]).ToList())).ToList();
            // A zero line with one point per frequency, so the listener series stays aligned with
            // the others.
            listenerSmoothed = baseline.Select(_ => 0.0).ToList();
        }

        var chartTitle = RoomSensitivityShowRelative
            ? T("tools_roomsens_chart_title_relative")
            : T("chart_spl_title_absolute");
        var offsetSeries = offsets
            .Select(o => (Title: T(o.Key), Color: RoomSensitivityOffsetColor(o.Key), Spl: (IReadOnlyList<double>)o.Spl))
            .ToList();

        return ChartBuilder.RoomSensitivityConfig(
            chartTitle, freqs, min, max, avg, listenerSmoothed,
            T("tools_roomsens_chart_legend_extremes"),
            T("tools_roomsens_chart_legend_average"),
            T("tools_roomsens_chart_legend_listener"),
            offsetSeries);
    }
}
