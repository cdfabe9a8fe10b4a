namespace EPiServer.ConnectForSharePoint.Mappers
{
    using System.Collections.Generic;

    /// <summary>
    /// A mapper interface for mapping objects.
    /// </summary>
    /// <typeparam name="TSource">
    /// The source type.
    /// </typeparam>
    /// <typeparam name="TTarget">
    /// The target type.
    /// </typeparam>
    public interface IMapper<TSource, TTarget>
    {
        /// <summary>
        /// The map.
        /// </summary>
        /// <param name="source">
        /// The source.
        /// </param>
        /// <returns>
        /// The <see cref="TTarget"/>.
        /// </returns>
        TTarget Map(TSource source);

        /// <summary>
        /// The map list.
        /// </summary>
        /// <param name="source">
        /// The source.
        /// </param>
        /// <returns>
        /// The <see cref="IEnumerable"/>.
        /// </returns>
        IEnumerable<TTarget> MapList(TSource[] source);
    }
}
