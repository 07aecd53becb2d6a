namespace Box.Backstage.Utils
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Xml.Serialization;

    /// <summary>
    /// Saves objects to XML files and loads them back.
    /// </summary>
    /// <typeparam name="T">The type of the object.</typeparam>
    public static class ObjectXMLSerializer<T> where T : class
    {
        #region Fields

        /// <summary>
        /// Serializers by their extra types (each new one with extra types builds code that is never unloaded).
        /// </summary>
        private static readonly ConcurrentDictionary<string, XmlSerializer> Serializers = new ConcurrentDictionary<string, XmlSerializer>();

        #endregion

        #region Methods

        /// <summary>
        /// Saves the object to the file, replacing it.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <param name="path">The file path.</param>
        public static void Save(T obj, string path)
        {
            Save(obj, path, new Type[0]);
        }

        /// <summary>
        /// Saves the object to the file, replacing it.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <param name="path">The file path.</param>
        /// <param name="extraTypes">Further types the object may hold.</param>
        public static void Save(T obj, string path, Type[] extraTypes)
        {
            using (var stream = File.Create(path))
            {
                GetSerializer(extraTypes).Serialize(stream, obj);
            }
        }

        /// <summary>
        /// Loads the object from the file; throws when the file is missing or not a saved object.
        /// </summary>
        /// <param name="path">The file path.</param>
        /// <param name="extraTypes">Further types the object may hold.</param>
        /// <returns>The object.</returns>
        public static T Load(string path, Type[] extraTypes)
        {
            using (var stream = File.OpenRead(path))
            {
                return (T)GetSerializer(extraTypes).Deserialize(stream);
            }
        }

        private static XmlSerializer GetSerializer(Type[] extraTypes)
        {
            return Serializers.GetOrAdd(
                string.Join(";", Array.ConvertAll(extraTypes, t => t.AssemblyQualifiedName)),
                key => new XmlSerializer(typeof(T), extraTypes));
        }

        #endregion
    }
}
