/*
 * Converts objects to and from JSON text with DataContractJsonSerializer, using UTF-8 bytes.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace NinjaTrader.NinjaScript.AddOns.RenviTec
{
    public static class Json
    {
        public static string Write<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T Read<T>(string text)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        public static bool TryRead<T>(string text, out T value)
        {
            // A parse error, including empty text, and a JSON null both give false, so false
            // always means no usable value.
            try { value = Read<T>(text); return value != null; }
            catch (Exception) { value = default(T); return false; }
        }
    }
}
