using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Pribevel.PribevelPlugin
{
    public static class PropertyMerge
    {
        /// <summary>
        /// Allows copying from a given object properties that exist in a object of type TTarget over to an
        /// object of type TTarget.
        /// The objects don't need to be of the same class, but if some properties are missing from one or the
        /// other then the copy won't work.
        /// </summary>
        /// <typeparam name="TTarget">The object type to use when reflecting on the object to copy to.</typeparam>
        /// <param name="copyFrom">An object that has at least the same properties as the object passed in TTarget.</param>
        /// <param name="copyTo">A destination to copy all the properties to.  The destination needs to have properties with the same name and type as TTarget for the copy to work.</param>
        public static void Merge<TTarget>(object copyFrom, object copyTo)
        {
            BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;

            // Get the list of properties in the target object and build a dictionary.
            IDictionary<string, PropertyInfo> TargetProperties =
            typeof(TTarget).GetProperties(flags).ToDictionary(f => f.Name);

            // Properties are matched by name only; a property missing on TTarget is skipped, while
            // a type mismatch makes SetValue throw.
            foreach (var fromProperty in copyFrom.GetType().GetProperties(flags))
            {
                if (TargetProperties.ContainsKey(fromProperty.Name))
                {
                    // SetValue is called on copyTo with TTarget's PropertyInfo, so copyTo must be
                    // a TTarget or derive from it.
                    TargetProperties[fromProperty.Name].SetValue(copyTo, fromProperty.GetValue(copyFrom));
                }
            }
        }
    }
}
