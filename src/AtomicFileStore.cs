/*
 * Reads and writes whole UTF-8 text files, creating the folder when needed.
 */
using System.IO;
using System.Text;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    public sealed class AtomicFileStore : IAtomicFileStore
    {
        public bool Exists(string path) { return File.Exists(path); }

        public string Read(string path) { return File.ReadAllText(path, Encoding.UTF8); }

        /// <summary>
        /// Writes to path.tmp and flushes it to disk. The temporary file then replaces the target,
        /// or is moved into place if no target exists, so the target path never holds half-written
        /// text.
        /// </summary>
        public void Write(string path, string text)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            string temporary = path + ".tmp";
            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
            using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
    }
}
