namespace DorviRia.Engine.Enums
{
    /// <summary>
    /// Тип карты
    /// </summary>
    public enum CardType
    {
        /// <summary>
        /// Numeric values are part of the public contract; keep them stable.
        /// </summary>
        Magnet = 0,
        Chip = 1
    }
}
