/*
 * Declares an empty serializable attribute that carries no data, only its presence.
 */
using System;

namespace IQDriver
{
    [Serializable]
    public class LazyLoadedAttribute : Attribute
    {
    }
}
