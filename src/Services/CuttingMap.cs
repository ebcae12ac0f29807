/*
 * Packs rectangular panels onto stock sheets of a given width and length, separately for each
 * thickness, and reports pieces that fit a sheet in neither allowed orientation. Lay orients each
 * piece, sorts the pieces tallest then widest, and places each one in three steps: append it to an
 * existing strip on any open sheet, else open a new strip below the last one on any sheet, else
 * start a new sheet. SheetBuilder stacks strips along the length with kerf gaps and turns its
 * state into an immutable Sheet record. SheetCounts then tallies the finished sheets per
 * thickness.
 */
namespace SpeakerBoxDesigner.Services;

/// <summary>
/// Cutting diagram: places panel rectangles onto sheets with a simple
/// best-fit shelf algorithm.
///
/// The sheet coordinate system: X runs along the width, Y along the
/// length. A "strip" is a horizontal band (at height h) filled left to
/// right with pieces that don't exceed h. Pieces may be turned by 90°
/// when turning is allowed.
/// </summary>
public static class CuttingMap
{
    public sealed record Piece(string Name, double WidthMm, double HeightMm, double ThicknessMm);
    public sealed record Placed(string Name, double XMm, double YMm, double WidthMm, double HeightMm, bool Turned);

    public sealed record Sheet(
        double ThicknessMm,
        IReadOnlyList<Placed> Pieces,
        IReadOnlyList<double> StripHeightsMm,
        double LeftoverLengthMm,
        double UsedAreaMm2,
        double SheetAreaMm2)
    {
        /// <summary>
        /// Ratio of piece area to sheet area, so kerf gaps count as waste: 1,000,000 mm² of pieces
        /// on a 2440×1220 sheet (2,976,800 mm²) gives about 0.34; a zero sheet area gives 0.
        /// </summary>
        public double Use => SheetAreaMm2 > 0 ? UsedAreaMm2 / SheetAreaMm2 : 0;
    }

    public sealed record Layout(IReadOnlyList<Sheet> Sheets, IReadOnlyList<Piece> TooBig);

    public static Layout Lay(
        IEnumerable<Piece> pieces,
        double sheetWidthMm,
        double sheetLengthMm,
        double kerfMm,
        bool allowTurning)
    {
        var sheets = new List<Sheet>();
        var tooBig = new List<Piece>();

        // A non-positive sheet dimension places nothing and returns every input piece as too big,
        // zero-sized ones included.
        if (sheetWidthMm <= 0 || sheetLengthMm <= 0)
            return new Layout(sheets, [.. pieces]);

        var kerf = Math.Max(kerfMm, 0);

        // Pieces with a zero or negative side are dropped here and appear neither on a sheet nor
        // in TooBig; thicker groups are laid out first, each on its own sheets.
        foreach (var group in pieces
                     .Where(p => p.WidthMm > 0 && p.HeightMm > 0)
                     .GroupBy(p => p.ThicknessMm)
                     .OrderByDescending(g => g.Key))
        {
            // Keep each piece in its own orientation (allow turning when set).
            var oriented = new List<(Piece Src, double W, double H, bool Turned)>();
            foreach (var pc in group)
            {
                double w = pc.WidthMm, h = pc.HeightMm;
                bool direct = w <= sheetWidthMm && h <= sheetLengthMm;
                bool turn   = allowTurning  && h <= sheetWidthMm && w <= sheetLengthMm;
                if (!direct && !turn) { tooBig.Add(pc); continue; }

                // A piece is turned when only the turned orientation fits, or when both fit and it
                // is taller than wide, which puts its longer side along the width and keeps strips
                // low. For example, 300×600 on a 1220-wide sheet becomes 600 wide and 300 high.
                bool turned = turn && (!direct || (h > w && h <= sheetWidthMm));
                oriented.Add(turned ? (pc, h, w, true) : (pc, w, h, false));
            }

            // Tallest first packs strips efficiently.
            var builders = new List<SheetBuilder>();

            // Because pieces come in falling height, a strip's opening piece is its tallest, and
            // later pieces mostly pass the height check of existing strips.
            foreach (var item in oriented.OrderByDescending(o => o.H).ThenByDescending(o => o.W))
            {
                var placed = false;

                // Existing strip first — fewer sheets
                foreach (var b in builders)
                    if (b.TryPlaceInStrip(item.Src.Name, item.W, item.H, item.Turned, kerf)) { placed = true; break; }

                if (!placed)
                    foreach (var b in builders)
                        if (b.TryOpenStrip(item.Src.Name, item.W, item.H, item.Turned, kerf)) { placed = true; break; }

                if (!placed)
                {
                    var b = new SheetBuilder(sheetWidthMm, sheetLengthMm);
                    // The result is not checked because a fresh sheet always fits: orientation
                    // already ensured W ≤ sheet width and H ≤ sheet length.
                    b.TryOpenStrip(item.Src.Name, item.W, item.H, item.Turned, kerf);
                    builders.Add(b);
                }
            }

            sheets.AddRange(builders.Select(b => b.Build(group.Key)));
        }

        return new Layout(sheets, tooBig);
    }

    /// <summary>
    /// How many sheets of the stock to buy, grouped by thickness.
    /// </summary>
    public static IReadOnlyList<(double ThicknessMm, int Count)> SheetCounts(Layout layout)
    {
        // One entry per thickness, thickest first.
        return layout.Sheets
            .GroupBy(s => s.ThicknessMm)
            .OrderByDescending(g => g.Key)
            .Select(g => (g.Key, g.Count()))
            .ToList();
    }

    private sealed class SheetBuilder
    {
        private readonly double _width;
        private readonly double _length;
        private readonly List<Placed> _pieces = [];
        // strip entries: (yOffset, height, placedX)
        private readonly List<(double Y, double Height, double PlacedX)> _strips = [];

        public SheetBuilder(double width, double length)
        {
            _width = width;
            _length = length;
        }

        /// <summary>
        /// A new strip starts one kerf below the previous strip's bottom edge: a strip at 0 with
        /// height 400 and a kerf of 3 puts the next strip at 403.
        /// </summary>
        private double NextStripY(double kerf) =>
            _strips.Count == 0 ? 0 : _strips[^1].Y + _strips[^1].Height + kerf;

        public bool TryPlaceInStrip(string name, double w, double h, bool turned, double kerf)
        {
            for (var i = 0; i < _strips.Count; i++)
            {
                var (y, stripH, placedX) = _strips[i];
                // PlacedX is the right edge of the strip's last piece. With an edge at 600, kerf 3
                // and width 300, the piece starts at 603 and needs a sheet at least 903 wide.
                // Strips are tried top to bottom, and the first fit wins.
                var x = placedX + kerf;
                if (h <= stripH && x + w <= _width)
                {
                    _pieces.Add(new Placed(name, x, y, w, h, turned));
                    _strips[i] = (y, stripH, x + w);
                    return true;
                }
            }
            return false;
        }

        public bool TryOpenStrip(string name, double w, double h, bool turned, double kerf)
        {
            var y = NextStripY(kerf);
            // The opening piece sits at x = 0 with no leading kerf, and its height fixes the
            // strip's height.
            if (y + h > _length || w > _width) return false;
            _strips.Add((y, h, w));
            _pieces.Add(new Placed(name, 0, y, w, h, turned));
            return true;
        }

        public Sheet Build(double thickness)
        {
            // Used length ends at the last strip's bottom edge with no trailing kerf; the leftover
            // is clamped at zero.
            var used = _strips.Count == 0 ? 0 : _strips[^1].Y + _strips[^1].Height;
            return new Sheet(
                thickness,
                _pieces.ToList(),
                _strips.Select(s => s.Height).ToList(),
                Math.Max(_length - used, 0),
                _pieces.Sum(p => p.WidthMm * p.HeightMm),
                _width * _length);
        }
    }
}
