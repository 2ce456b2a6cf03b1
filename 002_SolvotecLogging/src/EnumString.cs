/*
 * Maps an enum member to the text in its EnumValue attribute. LogConfigManager uses it to turn log
 * levels and log types into config-file strings.
 */
using System;

namespace Solvotec.Logging
{
    public class EnumValue : Attribute
    {
        string value;

        public EnumValue(string value) {
            this.value = value;
        }

        public string Value
        {
            get { return value; }
        }
    }

    public static class EnumString
    {
        public static string GetStringValue(Enum value)
        {
            string output = null;
            Type type = value.GetType();

            var fi = type.GetField(value.ToString());
            var attrs = fi.GetCustomAttributes(typeof(EnumValue), false) as EnumValue[];
            // A member without an EnumValue attribute leaves output null, and that null is
            // returned.
            if (attrs.Length > 0)
            {
                output = attrs[0].Value;
            }

            return output;
        }
    }
}
