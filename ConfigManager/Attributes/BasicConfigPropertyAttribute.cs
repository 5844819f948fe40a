/*
 * Marks a settings property with its value kind and whether it may be encrypted or holds a
 * collection; the three values are set once in the constructor and only read afterwards.
 */
using System;
using ConfigManager.Enums;

namespace ConfigManager.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class BasicConfigPropertyAttribute : Attribute
    {
        public BasicConfigPropertyAttribute(ConfigPropertyType propertyType, bool isEncryptable, bool isCollection)
        {
            PropertyType = propertyType;
            IsEncryptable = isEncryptable;
            IsCollection = isCollection;
        }

        public ConfigPropertyType PropertyType { get; private set; }

        public bool IsEncryptable { get; private set; }

        public bool IsCollection { get; private set; }
    }
}
