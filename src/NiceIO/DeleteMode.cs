#pragma warning disable 1591
namespace NiceIO
{
    internal enum DeleteMode
    {
        /// <summary>
        /// Normal is 0, so an unset DeleteMode is Normal.
        /// </summary>
        Normal,
        Soft
    }
}
