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

    /// <summary>
    /// One box of a diagram; boxes without a parent are the top level.
    /// </summary>
    public class Box
    {
        public int Id { get; set; }
        public Box Parent { get; set; }
        public int DisplayOrder { get; set; }
        public BoxTypes Type { get; set; }
        public int LevelNumber { get; set; }
    }
}
