using System;

namespace DalbeNia.Models.Settings
{
    /// <summary>
    /// Associates an object with its definition in Json
    /// </summary>
    /// <typeparam name="T">probably not a primitive</typeparam>
    public class ObjectAndJsonTuple<T>
    {
        /// <summary>
        /// <see cref="T"/> object
        /// </summary>
        public T Object { get; set; }
        /// <summary>
        /// Json definition of <see cref="Object"/>
        /// </summary>
        public String Json { get; set; }
    }
}
