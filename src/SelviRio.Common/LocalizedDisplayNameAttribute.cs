/*
 * Attributes that turn resource keys into shown text for a property grid, and a converter that
 * shows enum members by those names. Each attribute passes its key to its base attribute and looks
 * it up in Resources.ResourceManager only when the text is read, so the UI culture at that moment
 * picks the text. The converter reads each member's DisplayNameAttribute, which also finds
 * LocalizedDisplayNameAttribute, in both directions.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using SelviRio.Common.Properties;

namespace SelviRio.Common
{
    /// <summary>
    /// The display name, category and description are resource keys of SelviRio.Common's
    /// Resources, looked up when shown.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class LocalizedDisplayNameAttribute : DisplayNameAttribute
    {
        public LocalizedDisplayNameAttribute(string resourceKey) : base(resourceKey) { }

        /// <summary>
        /// A key with no resource string is shown as the key itself.
        /// </summary>
        public override string DisplayName => Resources.ResourceManager.GetString(DisplayNameValue) ?? DisplayNameValue;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class LocalizedCategoryAttribute : CategoryAttribute
    {
        public LocalizedCategoryAttribute(string resourceKey) : base(resourceKey) { }

        /// <summary>
        /// A null result makes CategoryAttribute show the key itself as the category.
        /// </summary>
        protected override string GetLocalizedString(string value) => Resources.ResourceManager.GetString(value);
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        public LocalizedDescriptionAttribute(string resourceKey) : base(resourceKey) { }

        public override string Description => Resources.ResourceManager.GetString(DescriptionValue) ?? DescriptionValue;
    }

    /// <summary>
    /// Shows each enum member by its LocalizedDisplayName and reads it back from that text.
    /// </summary>
    public class EnumToStringTypeConverter : EnumConverter
    {
        public EnumToStringTypeConverter(Type type) : base(type) { }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Values that are not a defined member, such as a combination of flags, fall through
            // to the plain enum text.
            if (destinationType == typeof(string) && value != null && Enum.IsDefined(EnumType, value))
                return DisplayNameOf(Enum.GetName(EnumType, value));
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // A value that is not a string matches no member and goes to the base parser; a member
            // without the attribute is matched by its own name.
            var name = Enum.GetNames(EnumType).FirstOrDefault(n => DisplayNameOf(n) == value as string);
            return name != null ? Enum.Parse(EnumType, name) : base.ConvertFrom(context, culture, value);
        }

        private string DisplayNameOf(string memberName)
        {
            var attribute = EnumType.GetField(memberName).GetCustomAttributes(typeof(DisplayNameAttribute), false).FirstOrDefault() as DisplayNameAttribute;
            return attribute?.DisplayName ?? memberName;
        }
    }
}
