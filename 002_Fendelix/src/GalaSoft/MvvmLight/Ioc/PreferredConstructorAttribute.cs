using System;

namespace GalaSoft.MvvmLight.Ioc
{
    /// <summary>
    /// Use the PreferredConstructor attribute to identify a constructor
    /// that should be used by an IoC container to instantiate the object.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor)]
    public sealed class PreferredConstructorAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PreferredConstructorAttribute"/> class.
        /// </summary>
        public PreferredConstructorAttribute()
        {
        }
    }
}
