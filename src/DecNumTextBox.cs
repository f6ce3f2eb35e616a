namespace WB2FSupportTool
{
    /// <summary>
    /// Decimal number box; the same as NumTextBox, kept as its own type for the grid.
    /// </summary>
    public class DecNumTextBox : NumTextBox
    {
    }
}
