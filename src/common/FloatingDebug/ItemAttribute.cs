using System;

namespace common.FloatingDebug
{
    /// <summary>
    /// Marks a static method as an entry of the in-game debug menu, under a group and a name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ItemAttribute : Attribute
    {
        public enum Type
        {
            Normal,
            MoreButtons
        }

        public ItemAttribute(string group, string name, Type type = Type.Normal)
        {
        }
    }
}
