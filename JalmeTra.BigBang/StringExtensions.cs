/*
 * Extension-method wrappers for string.IsNullOrEmpty and its negation.
 */
namespace JalmeTra.BigBang
{
    public static class StringExtensions
    {
        /// <summary>
        /// A null receiver gives true rather than throwing.
        /// </summary>
        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        public static bool IsNotNullOrEmpty(this string value) => !string.IsNullOrEmpty(value);
    }
}
