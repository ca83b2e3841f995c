namespace Kiosk.Database
{
    /// <summary>
    /// Stored as JSON in Product.HotButton.
    /// </summary>
    public class HotButton
    {
        public int ProductId { get; set; }
        public string ShortName { get; set; }
        public int SortOrder { get; set; }
        public string GlyphiconName { get; set; }
    }
}
