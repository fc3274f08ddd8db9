// Stand-in for the third-party Jcl.Util.EnumDescConverter: shows and reads enum values by their
// [Description] texts in the property grid. Written from its callers.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Jcl.Util
{
    public class EnumDescConverter : EnumConverter
    {
        readonly Type enumType;

        public EnumDescConverter(Type type) : base(type) { enumType = type; }

        static string Describe(FieldInfo field)
        {
            DescriptionAttribute d = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return d != null ? d.Description : field.Name;
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null && value.GetType() == enumType)
            {
                FieldInfo field = enumType.GetField(Enum.GetName(enumType, value));
                if (field != null) return Describe(field);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            if (text != null)
                foreach (FieldInfo field in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
                    if (Describe(field) == text) return field.GetValue(null);
            return base.ConvertFrom(context, culture, value);
        }
    }
}
