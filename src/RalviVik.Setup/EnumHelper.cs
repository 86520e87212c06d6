using System;

namespace RalviVik.Setup
{
    public static class EnumHelper
    {
        /// <summary>
        /// The member of T with that name; Enum.Parse throws for a name T does not have.
        /// </summary>
        public static T ParseEnum<T>(string value)
        {
            return (T)Enum.Parse(typeof(T), value);
        }
    }
}
