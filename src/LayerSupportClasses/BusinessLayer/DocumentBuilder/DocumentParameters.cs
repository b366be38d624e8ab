/*
 * Stores text replacements under keys wrapped in braces: WithParam and the indexer turn "title"
 * into "{title}", while WithParamRaw stores the key exactly as given. Both With methods return
 * this same instance, so calls can be chained.
 */
using System.Collections.Generic;

namespace QuaraDor.Practices.LayerSupportClasses.BusinessLayer.DocumentBuilder
{
    public class DocumentParameters : Dictionary<string, string>
    {
        private const string PREFIX = "{";
        private const string SUFFIX = "}";

        public DocumentParameters WithParam(string key, string value)
        {
            base[BuildKey(key)] = value;
            return this;
        }

        public DocumentParameters WithParamRaw(string key, string value)
        {
            base[key] = value;
            return this;
        }

        /// <summary>
        /// This hides the base indexer rather than overriding it, so code holding the object as a
        /// Dictionary&lt;string, string&gt; reads and writes unwrapped keys, and a missing key
        /// throws KeyNotFoundException.
        /// </summary>
        public new string this[string key]
        {
            get
            {
                return base[BuildKey(key)];
            }
            set
            {
                base[BuildKey(key)] = value;
            }
        }

        private static string BuildKey(string key)
        {
            return PREFIX + key + SUFFIX;
        }
    }
}
