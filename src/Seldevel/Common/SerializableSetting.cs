/*
 * Attribute holding an optional default value as a string; the parameterless form leaves
 * DefaultValue null.
 */
using System;

namespace Seldevel.Common
{
    public class SerializableSetting : Attribute
    {
        public string DefaultValue;

        public SerializableSetting(string defaultValue)
        {
            this.DefaultValue = defaultValue;
        }

        public SerializableSetting()
            : this(null)
        {
        }
    }
}
