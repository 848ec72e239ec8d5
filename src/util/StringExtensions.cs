namespace com.sap.nw.nwbc.util
{
    public static class StringExtensions
    {
        public static bool IsSet(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// True when other is not set; otherwise true only when both are equal.
        /// </summary>
        public static bool IsEqualOnlyIfSet(this string value, string other)
        {
            return !other.IsSet() || value == other;
        }
    }
}
