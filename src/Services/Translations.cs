/*
 * Turns a language code and a message key into a user-facing message string. Templates live in a
 * nested table keyed by language and then by message key. The lookup method reads that table,
 * falling back to English and then to the key itself, and fills in arguments with composite
 * formatting.
 */
using System.Collections.Generic;

namespace SpeakerBoxDesigner.Services
{
    /// <summary>Server-side translations for error messages and status messages.</summary>
    public static partial class Translations
    {
        /// <summary>
        /// The outer key is a language code and the inner key is a message key. Both lookups use
        /// the default case-sensitive string comparer, so "EN" does not match "en". The three
        /// languages carry the same eleven keys. The "en" entry must stay, because Get indexes it
        /// directly and would throw KeyNotFoundException without it.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, string>> All = new()
        {
            ["en"] = new()
            {
                ["desktop_fallback"] = "Desktop mode (Photino not available)",
                ["border_limit"] = "Border excess must be ≤ half the longest side. Max: {0} cm",
                ["tunnel_limit"] = "Tunnel total diameter must be ≤ chamber width. Max: {0} cm",
                ["pipe_fit"] = "Pipes of {0} cm diameter cannot fit. Select a larger chamber or smaller pipe.",
                ["chamber_optimized"] = "Chamber optimized: {0}×{1} cm (front surface: {2:F0} cm²)",
                ["pipes_adjusted"] = "Pipes adjusted.",
                ["dimensions_reduced"] = "Dimensions reduced: {0}.",
                ["plate_optimized"] = "Plate width optimized: {0} cm",
                ["speaker_cable"] = "Speaker cable hole diameter must be between 5 and 30 mm.",
                ["export_terlaine"] = "Terlaine data exported to:\n{0}",
                ["error_generic"] = "Error: {0}",
            },
            ["fr"] = new()
            {
                ["desktop_fallback"] = "Mode bureau (Photino non disponible)",
                ["border_limit"] = "Retournement trop large. Max : {0} cm",
                ["tunnel_limit"] = "Le diamètre total des conduits doit être ≤ largeur du coffret. Max : {0} cm",
                ["pipe_fit"] = "Conduits de {0} cm impossibles. Choisissez un coffret plus grand ou un conduit plus petit.",
                ["chamber_optimized"] = "Optimisé : {0}×{1} cm (surface : {2:F0} cm²)",
                ["pipes_adjusted"] = "Conduits ajustés.",
                ["dimensions_reduced"] = "Dimensions réduites : {0}.",
                ["plate_optimized"] = "Plateau optimisé : {0} cm",
                ["speaker_cable"] = "Le diamètre du conduit pour fil enceinte doit être entre 5 et 30 mm.",
                ["export_terlaine"] = "Données Terlaine exportées vers :\n{0}",
                ["error_generic"] = "Erreur : {0}",
            },
            ["it"] = new()
            {
                ["desktop_fallback"] = "Modalità desktop (Photino non disponibile)",
                ["border_limit"] = "Il risvolto deve essere ≤ dimensione minore / 2. Max: {0} cm",
                ["tunnel_limit"] = "Il diametro totale dei condotti deve essere ≤ larghezza della cassa. Max: {0} cm",
                ["pipe_fit"] = "Condotti da {0} cm non possibili. Scegli una cassa più grande o un condotto più piccolo.",
                ["chamber_optimized"] = "Ottimizzato: {0}×{1} cm (superficie: {2:F0} cm²)",
                ["pipes_adjusted"] = "Condotti regolati.",
                ["dimensions_reduced"] = "Dimensioni ridotte: {0}.",
                ["plate_optimized"] = "Larghezza piano ottimizzata: {0} cm",
                ["speaker_cable"] = "Il diametro del condotto per cavo speaker deve essere tra 5 e 30 mm.",
                ["export_terlaine"] = "Dati Terlaine esportati in:\n{0}",
                ["error_generic"] = "Errore: {0}",
            },
        };

        public static string Get(string lang, string key, params object[] args)
        {
            // An unknown language and a known language missing the key both fall through to the
            // English table. For example, Get("de", "pipes_adjusted") returns "Pipes adjusted.",
            // and an unknown key returns the key text unchanged and unformatted.
            if (!All.TryGetValue(lang, out var dict) || !dict.TryGetValue(key, out var val))
            {
                // Fallback to English
                if (!All["en"].TryGetValue(key, out val)) return key;
            }
            // With no arguments the template is returned as is, so placeholders such as {0} stay
            // literal. With arguments, string.Format uses the current culture for {2:F0}. It
            // throws FormatException if fewer arguments are given than the highest placeholder
            // index needs. For example, Get("fr", "plate_optimized", 42) gives "Plateau optimisé :
            // 42 cm".
            return args.Length > 0 ? string.Format(val, args) : val;
        }
    }
}
