namespace xFunc.Maths
{
    /// <summary>
    /// Defines how a function should be rendered/formatted.
    /// </summary>
    public enum RenderMode
    {
        /// <summary>
        /// Export selects the output used for export rather than on-screen display.
        /// </summary>
        Normal, Export
    }
}
