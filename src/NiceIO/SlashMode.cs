#pragma warning disable 1591
namespace NiceIO
{
    internal enum SlashMode
    {
        /// <summary>
        /// Native is 0, so an unset SlashMode is Native.
        /// </summary>
        Native,
        Forward,
        Backward
    }
}
