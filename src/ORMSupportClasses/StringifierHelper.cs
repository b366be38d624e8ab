namespace QuaraDor.Practices.ORMSupportClasses
{
    using System;
    using System.Linq;
    using System.Reflection;
    using QuaraDor.Practices.LayerSupportClasses.Attributes;

    public static class StringifierHelper
    {
        /// <summary>
        /// The text of a data object: its type name and the values of its data properties.
        /// </summary>
        public static string Stringify(IDataObject dataObject, IServiceProvider serviceProvider)
        {
            // Takes public instance properties marked DataProperty, skipping indexers; a null
            // value prints as "null". Example: "Customer {Name=ada, Age=null}".
            var values = dataObject.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetCustomAttribute<DataPropertyAttribute>() != null && p.GetIndexParameters().Length == 0)
                .Select(p => p.Name + "=" + (p.GetValue(dataObject) ?? "null"));

            return dataObject.GetType().Name + " {" + string.Join(", ", values) + "}";
        }
    }
}
