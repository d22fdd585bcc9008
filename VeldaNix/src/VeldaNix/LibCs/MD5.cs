using System.Text;

namespace VeldaNix.LibCs
{
    public static class MD5
    {
        /// <summary>
        /// MD5 of the text in the given encoding (UTF-8 when null), as lower-case hex.
        /// </summary>
        public static string HashToHex(string text, Encoding encoding = null)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash((encoding ?? Encoding.UTF8).GetBytes(text));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
