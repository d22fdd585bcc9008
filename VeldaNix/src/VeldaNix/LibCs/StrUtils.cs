namespace VeldaNix.LibCs
{
    public static class StrUtils
    {
        /// <summary>
        /// True for "1", "true", "yes", "on" (any case); false for anything else.
        /// </summary>
        public static bool ReadBoolean(string value)
        {
            if (value == null)
                return false;
            switch (value.Trim().ToLower())
            {
                case "1":
                case "true":
                case "yes":
                case "on":
                    return true;
                default:
                    return false;
            }
        }
    }
}
