/*
 * Deep-copies an object by XML-serializing it to memory and reading it back, so only what
 * XmlSerializer handles survives the copy.
 */
using System.IO;
using System.Xml.Serialization;

namespace ControllerLib.Business.Convert
{
    public static class XMLConvert
    {
        public static T DeepCopy<T>(T obj)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.Serialize(stream, obj);
                stream.Position = 0;
                return (T)serializer.Deserialize(stream);
            }
        }
    }
}
