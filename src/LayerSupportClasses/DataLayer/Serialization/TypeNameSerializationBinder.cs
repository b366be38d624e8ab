using Newtonsoft.Json.Serialization;
using System;

namespace QuaraDor.Practices.LayerSupportClasses.DataLayer.Serialization
{
    /// <summary>
    /// Writes a type by its short name and reads it back through a format such as
    /// "{Root}.Data.DataObjects.{0}, {Root}.Data.DataObjects".
    /// </summary>
    public class TypeNameSerializationBinder : ISerializationBinder
    {
        private readonly string _typeFormat;

        public TypeNameSerializationBinder(string typeFormat)
        {
            _typeFormat = typeFormat;
        }

        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            assemblyName = null;
            typeName = serializedType.Name;
        }

        public Type BindToType(string assemblyName, string typeName)
        {
            return Type.GetType(string.Format(_typeFormat, typeName), true);
        }
    }
}
