namespace ExcelAddIn_Visio
{
    /// <summary>
    /// Kinds of box that can be drawn.
    /// </summary>
    public enum BoxTypes { Position, Executive, Manager, Consultant, Assistant };

    /// <summary>
    /// Colors available for boxes.
    /// </summary>
    public enum Colors { Black, Blue, DarkBlue, DarkCyan, DarkGray, DarkGreen, DarkRed, DarkYellow, Gray, Green, Magenta, Purple, Red, Transparent, White, Yellow };
}
