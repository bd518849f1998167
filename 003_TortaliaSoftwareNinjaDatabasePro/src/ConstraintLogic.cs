using System;
using System.Collections.Generic;
using System.Reflection;
using TortaliaSoftware.NinjaDatabasePro.Constraint;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// Applies the Constraint attributes of a record before it is saved
    /// </summary>
    internal class ConstraintLogic
    {
        /// <summary>
        /// Fills empty properties that have a default value, then checks the required and
        /// maximum length properties
        /// </summary>
        /// <param name="type">The record type.</param>
        /// <param name="value">The record.</param>
        /// <returns>Null when the record is valid, else the errors, one a line</returns>
        public string ValidateConstraints(Type type, object value)
        {
            var errors = new List<string>();

            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || property.GetIndexParameters().Length > 0)
                    continue;

                var propertyValue = property.GetValue(value, null);

                var defaultValue = (DefaultValueAttribute)Attribute.GetCustomAttribute(property, typeof(DefaultValueAttribute));
                if (defaultValue != null && IsEmpty(propertyValue) && property.CanWrite)
                {
                    propertyValue = defaultValue.DefaultValue == null
                        ? null
                        : Common.ChangeType(defaultValue.DefaultValue, defaultValue.DefaultValue.GetType(), property.PropertyType);
                    property.SetValue(value, propertyValue, null);
                }

                var caption = (CaptionAttribute)Attribute.GetCustomAttribute(property, typeof(CaptionAttribute));
                var name = caption != null && !string.IsNullOrEmpty(caption.Caption) ? caption.Caption : property.Name;

                if (Attribute.IsDefined(property, typeof(RequiredAttribute)) && IsEmpty(propertyValue))
                {
                    errors.Add(name + " is required.");
                }

                var maxLength = (MaxLengthAttribute)Attribute.GetCustomAttribute(property, typeof(MaxLengthAttribute));
                var text = propertyValue as string;
                if (maxLength != null && text != null && text.Length > maxLength.MaxLength)
                {
                    errors.Add(name + " cannot be longer than " + maxLength.MaxLength + " characters.");
                }
            }

            return errors.Count == 0 ? null : string.Join(Environment.NewLine, errors.ToArray());
        }

        /// <summary>
        /// True for null and the empty string
        /// </summary>
        private static bool IsEmpty(object value)
        {
            return value == null || (value is string && ((string)value).Length == 0);
        }
    }
}
