/*
 * Reads enum member attributes by reflection so ToName can show a Description text, falling back
 * to the member's own name.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Galdabex.Uranus.Framework.Extension
{
    public static class EnumExtensions
    {
        public static T GetAttribute<T>(this Enum value)
            where T : Attribute
        {
            // Combined flags or undefined numbers name no member, so null is returned and ToName
            // falls back.
            MemberInfo[] members = value.GetType().GetMember(value.ToString());
            if (members.Length == 0)
                return null;
            object[] attributes = members[0].GetCustomAttributes(typeof(T), false);
            T attribute = attributes.Length > 0 ? (T)attributes[0] : null;
            return attribute;
        }

        public static string ToName(this Enum value)
        {
            DescriptionAttribute attribute = value.GetAttribute<DescriptionAttribute>();
            return attribute == null ? value.ToString() : attribute.Description;
        }
    }
}
