using System.Security.Cryptography;
using System.Text;

namespace AlnoLor
{
    /// <summary>
    /// MD5 is not a secure hash: it is used only where the protocol asks for it.
    /// </summary>
    internal static class MD5Helper
    {
        public static string InsecureHash(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text)))
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }
}
