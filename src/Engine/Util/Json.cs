using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace Launcher.Engine.Util
{
    /// <summary>UTF-8 JSON of the [DataContract] types; the keys are the DataMember names.</summary>
    public static class Json
    {
        /// <summary>Malformed input throws InvalidDataException, which the loaders catch.</summary>
        public static T FromBytes<T>(byte[] data)
        {
            try
            {
                using (var stream = new MemoryStream(data))
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
            // Mono reports a value of the wrong type as a TargetInvocationException.
            catch (Exception ex) when (ex is SerializationException || ex is XmlException ||
                                       ex is DecoderFallbackException || ex is TargetInvocationException)
            {
                throw new InvalidDataException(ex.Message, ex);
            }
        }

        public static byte[] ToBytes<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }
    }
}
