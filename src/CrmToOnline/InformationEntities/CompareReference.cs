namespace CrmToOnline.InformationEntities
{
    /// <summary>
    /// Holds an Item and a optional comparison reference
    /// </summary>
    public class CompareReference<T>
    {
        /// <summary>
        /// Single Item
        /// </summary>
        public T Item { get; }

        /// <summary>
        /// Item to compare to
        /// </summary>
        public T Reference { get; }

        /// <summary>
        /// Create a new reference
        /// </summary>
        /// <param name="origin">The single item</param>
        /// <param name="comparison">The item to reference</param>
        public CompareReference(T origin, T comparison)
        {
            Item = origin;
            Reference = comparison;
        }
    }
}
