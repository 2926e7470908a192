/*
 * Holds a list of Uuid values and converts it to and from Uuid and Guid arrays, with a Clone that
 * returns a separate copy of the list. Each conversion from an array turns a null array into an
 * empty collection, so callers never get null back from it.
 */
namespace NormeTra.UaBase
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    #endregion

    /// <summary>
    /// The collection of unique identifiers.
    /// </summary>
    [CollectionDataContract(Name = "ListOfUuid", Namespace = "http://opcfoundation.org/UA/2008/02/Types.xsd", ItemName = "Uuid")]
    public class UuidCollection : List<Uuid>, ICloneable
    {        
        public UuidCollection()
        {
        }

        public UuidCollection(IEnumerable<Uuid> values)
        :
            base(values)
        {
        }

        public UuidCollection(int capacity)
        :
            base(capacity)
        {
        }

        /// <summary>
        /// The array's elements are copied into the new list, so later changes to the array do not
        /// reach the collection.
        /// </summary>
        public static implicit operator UuidCollection(Uuid[] values)
        {
            if (values != null)
            {
                return new UuidCollection(values);
            }
            
            return new UuidCollection();
        }

        public static explicit operator Uuid[](UuidCollection values)
        {
            if (values != null)
            {
                return values.ToArray();
            }

            return new Uuid[0];
        }

        /// <summary>
        /// Each Guid is wrapped by the implicit Guid-to-Uuid conversion as it is added.
        /// </summary>
        public static implicit operator UuidCollection(Guid[] values)
        {
            UuidCollection uuids = new UuidCollection();
            
            if (values != null)
            {
                foreach (Guid value in values)
                {
                    uuids.Add((Uuid)value);
                }
            }

            return uuids;
        }

        /// <summary>
        /// Unlike the Uuid[] conversion, a null collection gives back null here, not an empty
        /// array.
        /// </summary>
        public static explicit operator Guid[](UuidCollection values)
        {
            Guid[] guids = null;
            
            if (values != null)
            {
                guids = new Guid[values.Count];

                for (int ii = 0; ii < guids.Length; ii++)
                {
                    guids[ii] = (Guid)values[ii];
                }
            }

            return guids;
        }

        #region ICloneable Members
        /// <summary>
        /// Creates a new collection that is a copy of the current instance.
        /// </summary>
        public object Clone()
        {
            // Uuid is a struct, so the new list holds its own copies, and adding, removing or
            // replacing items in either list leaves the other unchanged.
            return new UuidCollection(this);
        }
        #endregion
    }
}
