namespace Box.Backstage.Services
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// CachedObject Locator for the application
    /// </summary>
    public class ServiceLocator
    {
        #region Constants

        private static readonly object LockObject = new object();

        #endregion

        #region Fields and Properties

        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        private static ServiceLocator instance;

        /// <summary>
        /// singleton instance of the Service Locator
        /// </summary>
        public static ServiceLocator Instance
        {
            get
            {
                lock (LockObject)
                {
                    if (instance == null)
                    {
                        instance = new ServiceLocator();
                    }
                }

                return instance;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Register an instance with the service locator.
        /// </summary>
        /// <typeparam name="T">Type to register</typeparam>
        /// <param name="instance">The class instance to register.</param>
        public void RegisterInstance<T>(T instance)
        {
            this.services.Add(typeof(T), instance);
        }

        /// <summary>
        /// Get the requested object
        /// </summary>
        /// <typeparam name="T">Type to resolve</typeparam>
        /// <returns>Resolved object</returns>
        public T GetService<T>()
        {
            object service;
            this.services.TryGetValue(typeof(T), out service);

            return (T)service;
        }
        #endregion
    }

}
