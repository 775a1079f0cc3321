namespace HamlogEx.Core.Qsl
{
    /// <summary>Design editor element (R-Det/R-Txt/R-Zub report, Unit Label Txt/Line/Barc/Rect equivalents). Positions and sizes are in mm.</summary>
    public sealed class PrintElement
    {
        public PrintElementType Type { get; set; } = PrintElementType.Text;
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        /// <summary>Line end point.</summary>
        public double X2 { get; set; }

        public double Y2 { get; set; }
        public string? Text { get; set; }
        public double FontSize { get; set; } = 10;
        public bool Bold { get; set; }
        public string? Font { get; set; }

        /// <summary>ARGB text color (#AARRGGBB).</summary>
        public string Color { get; set; } = "#FF000000";

        /// <summary>Fill color (#AARRGGBB or "transparent"/empty).</summary>
        public string? Fill { get; set; }

        /// <summary>Border or line thickness (mm).</summary>
        public double Thickness { get; set; } = 0.3;
        public string Align { get; set; } = "Left"; // Left/Center/Right
        public string? Path { get; set; } // For Image: relative to the definition file

        /// <summary>Condition expression (shown only when true): e.g. "Rmks1" (not empty) or "Mode=FT8"</summary>
        public string? Condition { get; set; }

        public List<PrintColumn> Columns { get; set; } = [];

        /// <summary>1 line's height (mm).</summary>
        public double RowHeight { get; set; } = 6;
        public bool ShowHeader { get; set; } = true;

        /// <summary>Header font size.</summary>
        public double HeaderFontSize { get; set; } = 7;
        public int QuietZone { get; set; } = 2;

        public bool ShouldSerializeColumns() => Columns.Count > 0;

        public PrintElement Clone()
        {
            var copy = (PrintElement)MemberwiseClone();
            copy.Columns = [.. Columns.Select(c => c.Clone())];
            return copy;
        }
    }

    public sealed class PrintColumn
    {
        public string Header { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;

        /// <summary>Relative weight of column width (the table width is distributed in proportion).</summary>
        public double Width { get; set; } = 1;
        public string Align { get; set; } = "Center";

        public PrintColumn Clone() => (PrintColumn)MemberwiseClone();
    }
}
