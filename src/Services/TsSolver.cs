/*
 * Fills in missing loudspeaker driver parameters from whichever ones the user entered. Solve
 * converts the positive inputs to SI units into one shared dictionary. It then runs five relation
 * groups over that dictionary, pass after pass, until a pass adds nothing or 25 passes are done.
 * Each group stores a new value through TrySet, which also marks it as derived, and adds a
 * mismatch note when all its members were already known. Known values are converted back to entry
 * units, and the variables that stay unknown are listed in a final note.
 */
using SpeakerBoxDesigner.Models;

namespace SpeakerBoxDesigner.Services;

/// <summary>
/// Enter any combination of Thiele–Small parameters and the tool fills in
/// the rest using the standard relationships between them.
/// </summary>
public class TsSolver
{
    /// <summary>
    /// Enum order sets the order in which results are collected and missing names are listed.
    /// </summary>
    public enum Var { Fs, Qts, Qes, Qms, Vas, Re, Sd, Mms, Cms, Rms, Bl }

    /// <summary>
    /// Both constants appear only in the compliance relation Vas = rho * c^2 * Sd^2 * Cms.
    /// </summary>
    private const double AirDensity = 1.204; // kg/m^3
    private const double SpeedOfSound = 343.0; // m/s

    /// <summary>
    /// Values holds every known parameter in entry units. Derived holds the subset that was
    /// computed rather than entered. Notes holds mismatch, failure and missing-parameter messages.
    /// </summary>
    public class Result
    {
        public Dictionary<Var, double> Values { get; } = new();
        public HashSet<Var> Derived { get; } = new();
        public List<Msg> Notes { get; } = new();
    }

    /// <summary>
    /// Null, zero and negative inputs count as not entered, so they can be derived like any missing
    /// value.
    /// </summary>
    public Result Solve(Dictionary<Var, double?> input)
    {
        var k = new Dictionary<Var, double>();
        foreach (var kv in input)
        {
            // From here on every value is in SI units; for example Mms 20 g is stored as 0.02 kg.
            if (kv.Value is > 0) k[kv.Key] = ToSi(kv.Key, kv.Value.Value);
        }

        var derived = new HashSet<Var>();
        var notes = new List<Msg>();

        bool changed = true;
        int guard = 0;
        // A value found late in one pass, such as Fs from the resonance group, is used by earlier
        // groups in the next pass. The guard caps the loop at 25 passes.
        while (changed && guard++ < 25)
        {
            changed = false;

            if (SolveQtsTriangle(k, derived, notes)) changed = true;
            if (SolveResonance(k, derived, notes)) changed = true;
            if (SolveVas(k, derived, notes)) changed = true;
            if (SolveMechanicalQ(k, derived, notes)) changed = true;
            if (SolveElectricalQ(k, derived, notes)) changed = true;
        }

        var result = new Result();
        // Only variables present in k get an entry, and they are converted back to the units they
        // were entered in.
        foreach (var v in Enum.GetValues<Var>())
        {
            if (k.TryGetValue(v, out double val))
            {
                result.Values[v] = FromSi(v, val);
                if (derived.Contains(v)) result.Derived.Add(v);
            }
        }
        result.Notes.AddRange(notes);

        // Names come from the enum, so they are listed as Fs, Qts and so on.
        var stillMissing = Enum.GetValues<Var>().Where(v => !k.ContainsKey(v)).ToList();
        if (stillMissing.Count > 0)
        {
            var names = string.Join(", ", stillMissing);
            result.Notes.Add(stillMissing.Count == 1
                ? new Msg("solver_note_still_missing_one", names)
                : new Msg("solver_note_still_missing_many", names));
        }

        return result;
    }

    /// <summary>
    /// Uses 1/Qts = 1/Qes + 1/Qms. For example, Qes 0.4 and Qms 4 give Qts = 1.6 / 4.4 ≈ 0.364.
    /// </summary>
    private static bool SolveQtsTriangle(Dictionary<Var, double> k, HashSet<Var> derived, List<Msg> notes)
    {
        // Only Qts, Qes, Qms - need two to compute the third
        bool hasQts = k.ContainsKey(Var.Qts);
        bool hasQes = k.ContainsKey(Var.Qes);
        bool hasQms = k.ContainsKey(Var.Qms);

        if (!hasQts && hasQes && hasQms)
        {
            double den = k[Var.Qes] + k[Var.Qms];
            if (den > 1e-9 && TrySet(k, Var.Qts, k[Var.Qes] * k[Var.Qms] / den, derived, notes))
                return true;
        }
        else if (!hasQes && hasQts && hasQms)
        {
            // Qes and Qms must each be larger than Qts. If the difference is 1e-9 or less, a note
            // is added and nothing is set.
            double den = k[Var.Qms] - k[Var.Qts];
            if (den > 1e-9)
            {
                if (TrySet(k, Var.Qes, k[Var.Qts] * k[Var.Qms] / den, derived, notes))
                    return true;
            }
            else
            {
                notes.Add(new Msg("solver_note_need_qms_gt_qts"));
            }
        }
        else if (!hasQms && hasQts && hasQes)
        {
            double den = k[Var.Qes] - k[Var.Qts];
            if (den > 1e-9)
            {
                if (TrySet(k, Var.Qms, k[Var.Qts] * k[Var.Qes] / den, derived, notes))
                    return true;
            }
            else
            {
                notes.Add(new Msg("solver_note_need_qes_gt_qts"));
            }
        }
        else if (hasQts && hasQes && hasQms)
        {
            // verify Qts
            double computed = k[Var.Qes] * k[Var.Qms] / (k[Var.Qes] + k[Var.Qms]);
            // Allows a 3% gap relative to the computed value, with a floor of 0.01 so that tiny Q
            // values are not flagged for rounding noise.
            if (Math.Abs(computed - k[Var.Qts]) > 0.03 * Math.Max(computed, 0.01))
            {
                notes.Add(new Msg("solver_note_qts_mismatch", computed.ToString("0.###"), k[Var.Qts].ToString("0.###")));
            }
        }
        return false;
    }

    /// <summary>
    /// Uses fs = 1 / (2π√(Mms·Cms)). For example, Mms 0.02 kg and Cms 0.001 m/N give √2e-5 ≈
    /// 0.00447, so fs ≈ 1 / 0.0281 ≈ 35.6 Hz.
    /// </summary>
    private static bool SolveResonance(Dictionary<Var, double> k, HashSet<Var> derived, List<Msg> notes)
    {
        bool hasFs = k.ContainsKey(Var.Fs);
        bool hasMms = k.ContainsKey(Var.Mms);
        bool hasCms = k.ContainsKey(Var.Cms);

        if (!hasFs && hasMms && hasCms)
        {
            return TrySet(k, Var.Fs, 1.0 / (2 * Math.PI * Math.Sqrt(k[Var.Mms] * k[Var.Cms])), derived, notes);
        }
        if (!hasMms && hasFs && hasCms)
        {
            double w = 2 * Math.PI * k[Var.Fs];
            return TrySet(k, Var.Mms, 1.0 / (w * w * k[Var.Cms]), derived, notes);
        }
        if (!hasCms && hasFs && hasMms)
        {
            double w = 2 * Math.PI * k[Var.Fs];
            return TrySet(k, Var.Cms, 1.0 / (w * w * k[Var.Mms]), derived, notes);
        }
        if (hasFs && hasMms && hasCms)
        {
            double fsCalc = 1.0 / (2 * Math.PI * Math.Sqrt(k[Var.Mms] * k[Var.Cms]));
            // Uses a 3% tolerance with a 0.1 Hz floor, and both frequencies are shown to one
            // decimal place.
            if (Math.Abs(fsCalc - k[Var.Fs]) > 0.03 * Math.Max(fsCalc, 0.1))
            {
                notes.Add(new Msg("solver_note_fs_mismatch", fsCalc.ToString("0.#"), k[Var.Fs].ToString("0.#")));
            }
        }
        return false;
    }

    /// <summary>
    /// Example: Sd 200 cm² = 0.02 m² and Cms 0.001 m/N give Vas = 141,649 × 0.0004 × 0.001 ≈ 0.0567
    /// m³, which is reported as 56.7 L.
    /// </summary>
    private static bool SolveVas(Dictionary<Var, double> k, HashSet<Var> derived, List<Msg> notes)
    {
        bool hasVas = k.ContainsKey(Var.Vas);
        bool hasSd = k.ContainsKey(Var.Sd);
        bool hasCms = k.ContainsKey(Var.Cms);

        if (!hasVas && hasSd && hasCms)
        {
            return TrySet(k, Var.Vas, AirDensity * SpeedOfSound * SpeedOfSound * k[Var.Sd] * k[Var.Sd] * k[Var.Cms], derived, notes);
        }
        if (!hasSd && hasVas && hasCms)
        {
            return TrySet(k, Var.Sd, Math.Sqrt(k[Var.Vas] / (AirDensity * SpeedOfSound * SpeedOfSound * k[Var.Cms])), derived, notes);
        }
        if (!hasCms && hasVas && hasSd)
        {
            return TrySet(k, Var.Cms, k[Var.Vas] / (AirDensity * SpeedOfSound * SpeedOfSound * k[Var.Sd] * k[Var.Sd]), derived, notes);
        }
        if (hasVas && hasSd && hasCms)
        {
            double vasCalc = AirDensity * SpeedOfSound * SpeedOfSound * k[Var.Sd] * k[Var.Sd] * k[Var.Cms];
            if (Math.Abs(vasCalc - k[Var.Vas]) > 0.05 * Math.Max(vasCalc, 1e-06))
            {
                // Values are scaled by 1000 so that the note shows liters, the unit Vas is entered
                // in.
                notes.Add(new Msg("solver_note_vas_mismatch",
                    (vasCalc * 1000).ToString("0.#"),
                    (k[Var.Vas] * 1000).ToString("0.#")));
            }
        }
        return false;
    }

    private static bool SolveMechanicalQ(Dictionary<Var, double> k, HashSet<Var> derived, List<Msg> notes)
    {
        // Qms = w_s * Mms / Rms with w_s = 2*pi*fs
        bool hasQms = k.ContainsKey(Var.Qms);
        bool hasFs = k.ContainsKey(Var.Fs);
        bool hasMms = k.ContainsKey(Var.Mms);
        bool hasRms = k.ContainsKey(Var.Rms);

        // With exactly three of the four known, one is missing and the matching branch below
        // solves for it. With all four known, control falls through to the check.
        int known = (hasQms ? 1 : 0) + (hasFs ? 1 : 0) + (hasMms ? 1 : 0) + (hasRms ? 1 : 0);
        if (known < 3) return false;

        if (!hasQms)
        {
            double w = 2 * Math.PI * k[Var.Fs];
            return TrySet(k, Var.Qms, w * k[Var.Mms] / k[Var.Rms], derived, notes);
        }
        if (!hasRms)
        {
            double w = 2 * Math.PI * k[Var.Fs];
            return TrySet(k, Var.Rms, w * k[Var.Mms] / k[Var.Qms], derived, notes);
        }
        if (!hasFs)
        {
            return TrySet(k, Var.Fs, k[Var.Qms] * k[Var.Rms] / (2 * Math.PI * k[Var.Mms]), derived, notes);
        }
        if (!hasMms)
        {
            return TrySet(k, Var.Mms, k[Var.Qms] * k[Var.Rms] / (2 * Math.PI * k[Var.Fs]), derived, notes);
        }

        // all four known - verify
        double qCalc = 2 * Math.PI * k[Var.Fs] * k[Var.Mms] / k[Var.Rms];
        if (Math.Abs(qCalc - k[Var.Qms]) > 0.05 * Math.Max(qCalc, 0.01))
        {
            notes.Add(new Msg("solver_note_qms_mismatch", qCalc.ToString("0.##"), k[Var.Qms].ToString("0.##")));
        }
        return false;
    }

    private static bool SolveElectricalQ(Dictionary<Var, double> k, HashSet<Var> derived, List<Msg> notes)
    {
        bool hasQes = k.ContainsKey(Var.Qes);
        bool hasFs = k.ContainsKey(Var.Fs);
        bool hasMms = k.ContainsKey(Var.Mms);
        bool hasRe = k.ContainsKey(Var.Re);
        bool hasBl = k.ContainsKey(Var.Bl);

        int known = (hasQes ? 1 : 0) + (hasFs ? 1 : 0) + (hasMms ? 1 : 0) + (hasRe ? 1 : 0) + (hasBl ? 1 : 0);
        // Needs four of Qes, Fs, Mms, Re and Bl, since Qes = 2π·fs·Mms·Re / Bl² links all five.
        if (known < 4) return false;

        if (!hasQes)
        {
            double w = 2 * Math.PI * k[Var.Fs];
            return TrySet(k, Var.Qes, w * k[Var.Mms] * k[Var.Re] / (k[Var.Bl] * k[Var.Bl]), derived, notes);
        }
        if (!hasBl)
        {
            // Bl = sqrt(w_s * Mms * Re / Qes)
            double w = 2 * Math.PI * k[Var.Fs] * k[Var.Mms] * k[Var.Re] / k[Var.Qes];
            return w > 0 && TrySet(k, Var.Bl, Math.Sqrt(w), derived, notes);
        }
        if (!hasRe)
        {
            double w = 2 * Math.PI * k[Var.Fs];
            return TrySet(k, Var.Re, k[Var.Qes] * k[Var.Bl] * k[Var.Bl] / (w * k[Var.Mms]), derived, notes);
        }
        if (!hasFs)
        {
            // Qes relates to Re, Bl, Mms, fs
            double denom = (2 * Math.PI) * k[Var.Mms] * k[Var.Re];
            return TrySet(k, Var.Fs, k[Var.Qes] * k[Var.Bl] * k[Var.Bl] / denom, derived, notes);
        }
        if (!hasMms)
        {
            double w = 2 * Math.PI * k[Var.Fs];
            return TrySet(k, Var.Mms, k[Var.Qes] * k[Var.Bl] * k[Var.Bl] / (w * k[Var.Re]), derived, notes);
        }

        // all five known - verify Qes
        double qCalc = 2 * Math.PI * k[Var.Fs] * k[Var.Mms] * k[Var.Re] / (k[Var.Bl] * k[Var.Bl]);
        if (Math.Abs(qCalc - k[Var.Qes]) > 0.05 * Math.Max(qCalc, 0.01))
        {
            notes.Add(new Msg("solver_note_qes_mismatch", qCalc.ToString("0.##"), k[Var.Qes].ToString("0.##")));
        }
        return false;
    }

    /// <summary>
    /// NaN or infinity, for example from a division by zero, is rejected with a note and leaves k
    /// unchanged. Otherwise the value is stored and recorded as derived, and true tells the loop to
    /// run another pass.
    /// </summary>
    private static bool TrySet(Dictionary<Var, double> k, Var v, double value, HashSet<Var> derived, List<Msg> notes)
    {
        if (!double.IsFinite(value))
        {
            notes.Add(new Msg("solver_note_non_finite", v.ToString()));
            return false;
        }
        k[v] = value;
        derived.Add(v);
        return true;
    }

    /// <summary>
    /// Converts the entry units liters, cm², g and mm/N to SI. All other parameters pass through
    /// unchanged.
    /// </summary>
    private static double ToSi(Var v, double val) => v switch
    {
        Var.Vas => val / 1000.0,           // liters -> m^3
        Var.Sd => val / 10000.0,           // cm^2 -> m^2
        Var.Mms => val / 1000.0,           // g -> kg
        Var.Cms => val / 1000.0,           // mm/N -> m/N
        _ => val
    };

    private static double FromSi(Var v, double val) => v switch
    {
        Var.Vas => val * 1000.0,
        Var.Sd => val * 10000.0,
        Var.Mms => val * 1000.0,
        Var.Cms => val * 1000.0,
        _ => val
    };
}
