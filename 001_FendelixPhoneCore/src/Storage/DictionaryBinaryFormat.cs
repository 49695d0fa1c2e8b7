/*
 * Converts a string-to-long dictionary to and from numbered fields of a BinaryFormatWriter and
 * BinaryFormatReader. The stored form is a count, two type tags and a list of pairs, and each pair
 * is written as its own Key and Value fields. Reading checks that the stored tags are String and
 * Long before rebuilding the dictionary from the pair list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fendelix.Phone.Core.Storage
{
    public class DictionaryBinaryFormat
    {
        public static void WriteTo(Dictionary<string, long> dictionary, BinaryFormatWriter writer)
        {
            // The type tags let ReadFrom reject data written for other key or value types.
            writer.WriteField((int)Format.Count, dictionary.Count);
            writer.WriteField((int)Format.KeyType, (int)Type.String);
            writer.WriteField((int)Format.ValueType, (int)Type.Long);
            writer.WriteFieldList<KeyValuePair<string, long>>((int)Format.KeyValuePairs, dictionary, WriteDictionaryKeyValuePair);
        }

        private static void WriteDictionaryKeyValuePair(KeyValuePair<string, long> kvp, BinaryFormatWriter writer)
        {
            writer.WriteField((int)KeyValuePairFormat.Key, kvp.Key);
            writer.WriteField((int)KeyValuePairFormat.Value, kvp.Value);
        }

        public static Dictionary<string, long> ReadFrom(BinaryFormatReader reader)
        {
            int count = reader.GetFieldInt((int)Format.Count);
            Type keyType = (Type)reader.GetFieldInt((int)Format.KeyType);
            Type valueType = (Type)reader.GetFieldInt((int)Format.ValueType);

            // Only String keys (1) and Long values (3) are accepted; any other combination raises
            // FormatException.
            if ((keyType != Type.String) || (valueType != Type.Long))
            {
                throw new FormatException("Reading from dictionary of unexpected type");
            }

            List<KeyValuePair<string, long>> kvpPairs = reader.GetFieldList<KeyValuePair<string, long>>((int)Format.KeyValuePairs, ReadDictionaryKeyValuePair);
            Dictionary<string, long> ret = new Dictionary<string, long>();
            foreach (KeyValuePair<string, long> kvp in kvpPairs)
            {
                // Dictionary.Add throws on a repeated key, so a duplicate key in the stored list
                // fails the whole read.
                ret.Add(kvp.Key, kvp.Value);
            }
            return ret;
        }

        private static KeyValuePair<string, long> ReadDictionaryKeyValuePair(BinaryFormatReader reader)
        {
            string key = reader.GetFieldString((int)KeyValuePairFormat.Key);
            long value = reader.GetFieldLong((int)KeyValuePairFormat.Value);
            return new KeyValuePair<string, long>(key, value);
        }

        #region Enums

        /// <summary>
        /// These field numbers are stored with the data, so existing members must not be
        /// renumbered.
        /// </summary>
        enum Format
        {
            Count = 1,
            KeyType,
            ValueType,
            KeyValuePairs
        }

        enum KeyValuePairFormat
        {
            Key = 1,
            Value
        }

        /// <summary>
        /// Type tags as stored: String is 1, Int is 2 and Long is 3.
        /// </summary>
        enum Type
        {
            Unknown = 0,
            String,
            Int,
            Long,
        }

        #endregion

    }
}
