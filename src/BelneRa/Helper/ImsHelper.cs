/*
 * Offers static helpers: a repeating-key XOR transform whose output is hex-encoded from UTF-16
 * bytes, so Encrypt and Decrypt share one routine and differ only in the hex step; reflection that
 * flattens an object's public members into an ExpandoObject, which ClassToUpdateString filters
 * into "Name= @Name" pairs; and JSON serialization with alphabetical, first-letter-lowercased
 * names, using a contract resolver for class types and a converter for expandos.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BelneRa.Helper
{
    public static class ImsHelper
    {
        private const int Keysize = 256;

        private const int DerivationIterations = 1000;

        //Function that calls an internal algorithm to encrypt string
        public static string Encrypt(string txtValue, string Key = "ENCRYPTION_KEY_PLACEHOLDER")
        {
            // XOR runs first, then hex encoding, so the result holds only 0-9 and A-F, with four
            // digits per input character.
            return ToHexString(Encrypt_default(txtValue, Key));

        }

        //Function that calls an internal algorithm to decrypt string
        public static string Decrypt(string txtValue, string Key = "ENCRYPTION_KEY_PLACEHOLDER")
        {
            // Decrypt runs the steps in reverse: hex back to text, then the same XOR, which undoes
            // itself because (a ^ k) ^ k == a.
            string s = FromHexString(txtValue);
            return Encrypt_default(s, Key);

        }

        //Default Encryption with XOR Algorithm
        private static string Encrypt_default(string txtValue, string Key = "ENCRYPTION_KEY_PLACEHOLDER")
        {
            try
            {
                int i;
                string sthischr, sKeychr;
                string result = "";
                int Keypos = 1;

                for (i = 1; i <= Convert.ToInt32(txtValue.Length); i++)
                {
                    sthischr = txtValue.Substring(i - 1, 1);
                    // With i starting at 1, text "abc" and key "xyz" use 'y', 'z', then 'x'; an
                    // empty key makes the modulo throw, which the catch turns into the error text.
                    Keypos = i % Key.Length;
                    sKeychr = Key.Substring(Keypos);

                    int ibyte = sthischr[0];
                    int iKeybyte = sKeychr[0];

                    Int32 encbyte = ibyte ^ iKeybyte;
                    result += Convert.ToChar(encbyte).ToString();
                }
                return result;
            }
            catch (Exception)
            {
                // Any exception, such as a null text or an empty key, yields this fixed string
                // instead of propagating.
                return "error in encryption";
            }
        }

        //Convert string to Hex Values of its UTF-16 bytes
        public static string ToHexString(string str)
        {
            var sb = new StringBuilder();

            // Encoding.Unicode is UTF-16 little-endian, so "A" becomes bytes 41 00 and hex "4100".
            var bytes = Encoding.Unicode.GetBytes(str);
            foreach (var t in bytes)
            {
                sb.Append(t.ToString("X2"));
            }

            return sb.ToString();
        }

        //Convert Hex Values of UTF-16 bytes back to string
        public static string FromHexString(string hexString)
        {
            // Integer division ignores a trailing odd digit; a non-hex pair makes Convert.ToByte
            // throw.
            var bytes = new byte[hexString.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }

            return Encoding.Unicode.GetString(bytes);
        }

        //Convert Class Object to Dictionary
        public static object ClassToKeyValue(object T)
        {
            ExpandoObject result = new ExpandoObject();
            ICollection<KeyValuePair<string, object>> eoColl = result;

            var t = T.GetType();

            // Both static and instance public properties are read, each through GetValue on the
            // given object.
            foreach (var propertyInfo in t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.SetField))
            {
                eoColl.Add(new KeyValuePair<string, object>(propertyInfo.Name, propertyInfo.GetValue(T)));
            }

            // Only public static fields follow, read with a null target; public instance fields
            // are left out.
            foreach (var property in t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                eoColl.Add(new KeyValuePair<string, object>(property.Name, property.GetValue(null)));
            }

            return eoColl;
        }

        // function to convert model into its non-empty string properties as assignments
        // Example: Model Test(int a=12, string S="Hello") --> Output = S= @S
        public static string ClassToUpdateString<T>(T model) where T : class
        {
            dynamic d = ClassToKeyValue(model);
            IDictionary<string, object> ds = d as dynamic;
            // Only non-empty values whose runtime type is string survive, so nulls, numbers and ""
            // are dropped; survivors are joined with commas in reflection order, e.g. A="x", B="y"
            // gives "A= @A,B= @B".
            var enumerable = ds.Where(x => { if (x.Value != null && x.Value.GetType().Equals(typeof(string))) if (x.Value.ToString() != "") return true; return false; })
                .Select(y => { string s = y.Key + "= @" + y.Key; return s; });
            var s2 = string.Join(",", enumerable);
            return s2;
        }
        private class OrderedPropertiesContractResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var properties = base.CreateProperties(type, memberSerialization);

                // Sorting uses the original names, then the first letter is lowercased, so "Name"
                // is written as "name".
                var alphabeticalPropertyList = properties.OrderBy(p => p.PropertyName).ToList();
                alphabeticalPropertyList.ForEach(x =>
                {
                    x.PropertyName = char.ToLowerInvariant(x.PropertyName[0]) + x.PropertyName.Substring(1);
                });
                return alphabeticalPropertyList;
            }
        }

        // should be used with OrderedPropertiesContractResolver
        private class OrderedExpandoPropertiesConverter : ExpandoObjectConverter
        {
            public override bool CanWrite => true;

            // converter changes case of Key, to maintain the lowerCase we have this handler.
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var expando = (IDictionary<string, object>)value;
                // Copying into a dictionary ordered by key writes expando members alphabetically,
                // as class properties are.
                var sortedExpando = expando.OrderBy(x => x.Key).ToDictionary(t => t.Key, t => t.Value);
                serializer.Serialize(writer, sortedExpando);
            }
        }

        // Sort before generating the hash
        // The Object again should be returned to the client with same sort sequence
        public static string SerializeSorted<T>(T obj)
        {
            var jsonSerializerSettings = new JsonSerializerSettings();
            // The resolver orders and renames class properties and the converter orders expando
            // keys, so the member order in the output is fixed.
            jsonSerializerSettings.ContractResolver = new OrderedPropertiesContractResolver();
            jsonSerializerSettings.Converters.Add(new OrderedExpandoPropertiesConverter());

            var stringEventData = JsonConvert.SerializeObject(obj, jsonSerializerSettings);
            return stringEventData;
        }
    }
}
