/*
 * Reads resources embedded in the running assembly by name, as raw bytes or as UTF-8 text, and
 * returns null when no resource has that name.
 */
using System.IO;
using System.Text;

namespace RentaNo
{
    internal static class Res
    {
        /// <summary>Embedded file by resource name, or null.</summary>
        public static byte[] Bytes(string name)
        {
            using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) return null;
                var buf = new byte[s.Length];
                int read = 0;
                // Read can return fewer bytes than asked for, so reading goes on until the buffer
                // is full.
                while (read < buf.Length)
                {
                    read += s.Read(buf, read, buf.Length - read);
                }
                return buf;
            }
        }

        public static string Text(string name)
        {
            byte[] b = Bytes(name);
            return b == null ? null : Encoding.UTF8.GetString(b);
        }
    }
}
