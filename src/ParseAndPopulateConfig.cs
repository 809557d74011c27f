/*
 * Parses JSON, then walks Config's public static fields by reflection and copies into each field
 * the value stored under the key of the same name. It returns the parsed tree.
 */
using System.Reflection;

namespace SimpleJSON
{
    public abstract partial class JSONNode
    {
        /// <summary>Parses the backend's user data and takes into Config each value of it that the user data names.</summary>
        public static JSONNode ParseAndPopulateConfig(string json)
        {
            JSONNode userData = Parse(json);
            foreach (FieldInfo field in typeof(Config).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                JSONNode value = userData[field.Name];
                // Const and readonly fields are skipped, since writing them through SetValue
                // fails.
                if (value == null || field.IsLiteral || field.IsInitOnly)
                {
                    continue;
                }
                // Only string and bool fields are written. A field of any other type keeps its
                // value even when its key is present.
                if (field.FieldType == typeof(string))
                {
                    field.SetValue(null, value.Value);
                }
                else if (field.FieldType == typeof(bool))
                {
                    field.SetValue(null, value.AsBool);
                }
            }
            return userData;
        }
    }
}
