/*
 * Holds a composite key of two, three or four typed values, each with value-based equality, a
 * matching hash and a copy method. The generic classes derive from one empty abstract base, so
 * code can hold any arity through that base or its interface. Only properties marked for JSON are
 * serialized, and they appear under the short names Id1 to Id4. Two instances are equal when they
 * have exactly the same closed generic type and each field compares equal.
 */
using Newtonsoft.Json;

namespace QuaraDor.Practices.ORMSupportClasses
{
    /// <summary>
    /// Opt-in serialization means only members carrying a JsonProperty attribute are written; the
    /// base has none, so it adds nothing to the JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class IdentifyingFieldsCollection : IIdentifyingFieldsCollection
    {

        /// <summary>
        /// The constructor is protected, so only derived classes can create instances.
        /// </summary>
        protected IdentifyingFieldsCollection()
        {
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class IdentifyingFieldsCollection<T1, T2> : IdentifyingFieldsCollection
    {
        #region Public Properties
        /// <summary>
        /// The JSON name is fixed by the attribute, so renaming the property keeps the serialized
        /// form, but changing "Id1" changes what serialized data is written and read.
        /// </summary>
        [JsonProperty("Id1")]
        public T1 IdentifyingField1 { get; set; }

        [JsonProperty("Id2")]
        public T2 IdentifyingField2 { get; set; }
        #endregion // Public Properties
        #region Constructors
        public IdentifyingFieldsCollection()
        {
        }

        public IdentifyingFieldsCollection(T1 identifyingField1, T2 identifyingField2)
        {
            this.IdentifyingField1 = identifyingField1;
            this.IdentifyingField2 = identifyingField2;
        }
        #endregion // Constructors
        #region Business Methods
        /// <summary>
        /// A null argument returns false, and the same reference returns true before any field is
        /// compared.
        /// </summary>
        public override bool Equals(System.Object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The check needs the exact runtime type, so a derived class with equal fields is
            // never equal. Generic arguments must match too: an <int, string> key never equals a
            // <long, string> key holding 1 and "a".
            if (obj.GetType() != typeof(IdentifyingFieldsCollection<T1, T2>)) return false;
            return Equals((IdentifyingFieldsCollection<T1, T2>)obj);
        }

        public bool Equals(IdentifyingFieldsCollection<T1, T2> other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            // Object.Equals treats two null fields as equal and calls the field type's Equals
            // otherwise, so (1, null) equals (1, null).
            return Object.Equals(other.IdentifyingField1, this.IdentifyingField1) && Object.Equals(other.IdentifyingField2, this.IdentifyingField2);
        }

        /// <summary>
        /// The hash must stay consistent with Equals, so any field added to the comparison must
        /// also be passed to RSHash here.
        /// </summary>
        public override int GetHashCode()
        {
            return HashHelper.RSHash(this.IdentifyingField1, this.IdentifyingField2);
        }

        /// <summary>
        /// The copy is shallow: value-type fields are duplicated, while reference-type fields still
        /// point to the same objects as the source.
        /// </summary>
        public IdentifyingFieldsCollection<T1, T2> Clone()
        {
            return new IdentifyingFieldsCollection<T1, T2>(this.IdentifyingField1 , this.IdentifyingField2);
        }
        #endregion // Business Methods
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class IdentifyingFieldsCollection<T1, T2, T3> : IdentifyingFieldsCollection
    {
        #region Public Properties
        [JsonProperty("Id1")]
        public T1 IdentifyingField1 { get; set; }

        [JsonProperty("Id2")]
        public T2 IdentifyingField2 { get; set; }

        [JsonProperty("Id3")]
        public T3 IdentifyingField3 { get; set; }
        #endregion // Public Properties
        #region Constructors
        public IdentifyingFieldsCollection() : base()
        {
        }

        public IdentifyingFieldsCollection(T1 identifyingField1, T2 identifyingField2, T3 identifyingField3) : base()
        {
            this.IdentifyingField1 = identifyingField1;
            this.IdentifyingField2 = identifyingField2;
            this.IdentifyingField3 = identifyingField3;
        }
        #endregion // Constructors
        #region Business Methods
        public override bool Equals(System.Object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The same exact-type rule applies as in the two-field version, so a two-field key is
            // never equal to a three-field one.
            if (obj.GetType() != typeof(IdentifyingFieldsCollection<T1, T2,T3>)) return false;
            return Equals((IdentifyingFieldsCollection<T1, T2, T3>)obj);
        }

        public bool Equals(IdentifyingFieldsCollection<T1, T2, T3> other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            // All three fields must match. The && stops at the first field that differs.
            return Object.Equals(other.IdentifyingField1, this.IdentifyingField1) && Object.Equals(other.IdentifyingField2, this.IdentifyingField2) && Object.Equals(other.IdentifyingField3, this.IdentifyingField3);
        }

        public override int GetHashCode()
        {
            // The same three fields used by Equals are hashed, keeping equal keys in the same hash
            // bucket.
            return HashHelper.RSHash(this.IdentifyingField1, this.IdentifyingField2, this.IdentifyingField3);
        }

        public IdentifyingFieldsCollection<T1, T2, T3> Clone()
        {
            return new IdentifyingFieldsCollection<T1, T2, T3>(this.IdentifyingField1, this.IdentifyingField2, this.IdentifyingField3);
        }
        #endregion // Business Methods
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class IdentifyingFieldsCollection<T1, T2, T3, T4> : IdentifyingFieldsCollection
    {
        #region Public Properties
        [JsonProperty("Id1")]
        public T1 IdentifyingField1 { get; set; }

        [JsonProperty("Id2")]
        public T2 IdentifyingField2 { get; set; }

        [JsonProperty("Id3")]
        public T3 IdentifyingField3 { get; set; }

        [JsonProperty("Id4")]
        public T4 IdentifyingField4 { get; set; }
        #endregion // Public Properties
        #region Constructors
        public IdentifyingFieldsCollection() : base()
        {
        }

        public IdentifyingFieldsCollection(T1 identifyingField1, T2 identifyingField2, T3 identifyingField3, T4 identifyingField4) : base()
        {
            this.IdentifyingField1 = identifyingField1;
            this.IdentifyingField2 = identifyingField2;
            this.IdentifyingField3 = identifyingField3;
            this.IdentifyingField4 = identifyingField4;
        }
        #endregion // Constructors
        #region Business Methods
        public override bool Equals(System.Object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact type matching again excludes subclasses and keys with different generic
            // arguments.
            if (obj.GetType() != typeof(IdentifyingFieldsCollection<T1, T2, T3, T4>)) return false;
            return Equals((IdentifyingFieldsCollection<T1, T2, T3, T4>)obj);
        }

        public bool Equals(IdentifyingFieldsCollection<T1, T2, T3, T4> other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            // All four fields are compared with null-tolerant Object.Equals, and the first
            // mismatch ends the check.
            return Object.Equals(other.IdentifyingField1, this.IdentifyingField1) && Object.Equals(other.IdentifyingField2, this.IdentifyingField2) && Object.Equals(other.IdentifyingField3, this.IdentifyingField3) && Object.Equals(other.IdentifyingField4, this.IdentifyingField4);
        }

        public override int GetHashCode()
        {
            return HashHelper.RSHash(this.IdentifyingField1, this.IdentifyingField2, this.IdentifyingField3, this.IdentifyingField4);
        }

        public IdentifyingFieldsCollection<T1, T2, T3, T4> Clone()
        {
            // The new instance is built through the four-argument constructor, so fields holding
            // references are shared with the source.
            return new IdentifyingFieldsCollection<T1, T2, T3, T4>(this.IdentifyingField1, this.IdentifyingField2, this.IdentifyingField3, this.IdentifyingField4);
        }
        #endregion // Business Methods
    }

}
