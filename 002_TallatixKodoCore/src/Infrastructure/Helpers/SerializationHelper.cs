/*
 * Converts between objects and JSON streams with Newtonsoft.Json's default serializer settings.
 */
using Newtonsoft.Json;
using System.IO;
using System.Text;

namespace Tallatix.Kodo.Core.Infrastructure.Helpers
{
    public static class SerializationHelper
    {
        /// <summary>
        /// A null stream gives null. Disposing the StreamReader also closes jsonStream, so the
        /// caller cannot read it afterwards.
        /// </summary>
        public static TJsonObject JsonStreamToObject<TJsonObject>(Stream jsonStream) where TJsonObject : class
        {
            TJsonObject retVal = null;
            if (jsonStream != null)
            {
                using (StreamReader sr = new StreamReader(jsonStream))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    using (JsonTextReader reader = new JsonTextReader(sr))
                    {
                        retVal = serializer.Deserialize<TJsonObject>(reader);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// leaveOpen is true so disposing the writer keeps the MemoryStream usable, and the
        /// position is reset to 0 so reading starts at the beginning. The caller owns the returned
        /// stream and must dispose it.
        /// </summary>
        public static MemoryStream ObjectToJsonStream<SerializedObject>(SerializedObject objectToSerialize) where SerializedObject : class
        {
            var stream = new MemoryStream();
            using (StreamWriter sw = new StreamWriter(stream, Encoding.UTF8, 1024, true))
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Serialize(sw, objectToSerialize, typeof(SerializedObject));
                sw.Flush();
                stream.Position = 0;
            }

            return stream;
        }
    }
}
