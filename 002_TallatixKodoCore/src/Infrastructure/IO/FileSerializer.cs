/*
 * Reads and writes one object of type T as a JSON file, using Json.NET default settings.
 */
using System.IO;
using Newtonsoft.Json;

namespace Tallatix.Kodo.Core.Infrastructure.IO
{
    /// <summary>
    /// Keeps one object in a JSON file.
    /// </summary>
    public class FileSerializer<T>
    {
        public T Deserialize(string path)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }

        public void Serialize(T value, string path)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                // Creates any missing folders so that the first write succeeds. A bare file name
                // has no folder and goes to the current directory.
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(path, JsonConvert.SerializeObject(value));
        }
    }
}
