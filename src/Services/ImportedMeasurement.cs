namespace SpeakerBoxDesigner.Services
{
    /// <summary>
    /// One imported measurement curve with its display settings.
    /// <see cref="FrequencyHz"/>/<see cref="LevelDb"/> are the curve the file provides.
    /// </summary>
    public sealed class ImportedMeasurement
    {
        public string Label { get; set; } = "";
        public string Color { get; set; } = "#e0b040";
        public List<double> FrequencyHz { get; set; } = new();
        public List<double> LevelDb { get; set; } = new();
        public bool Visible { get; set; } = true;

        /// <summary>
        /// NaN marks the fraction as unset, which no real fraction can equal.
        /// </summary>
        public double SmoothedFraction { get; set; } = double.NaN;
        /// <summary>
        /// Zero by default, so the curve is shown at its stored level.
        /// </summary>
        public double OffsetDb { get; set; }

        /// <summary>
        /// The file's per-point smoothed column, aligned with <see cref="FrequencyHz"/>.
        /// Null when the file carried no smoothing column.
        /// </summary>
        public List<double>? SmoothedLevelDb { get; set; }

        /// <summary>
        /// Lowest frequency at which <see cref="LevelDb"/> is a real measurement rather than
        /// a flattened placeholder.
        /// </summary>
        public double ValidAboveHz { get; set; }

        /// <summary>
        /// True when the curve is to be used as a free-field reference.
        /// </summary>
        public bool UseAsFreeField { get; set; }
    }
}
