// Stand-in for the VSTO runtime (Microsoft.Office.Tools, Microsoft.Office.Tools.Ribbon): the add-in base class
// that the generated ThisAddIn derives from, and the factories the generated Globals hold.
using System;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Ribbon;

namespace Microsoft.Office.Tools
{
    /// <summary>Made by the host for each add-in; gives the ribbon factory.</summary>
    public class Factory
    {
        private readonly RibbonFactory _ribbonFactory = new RibbonFactory();

        public RibbonFactory GetRibbonFactory() => _ribbonFactory;
    }

    /// <summary>
    /// Base of an application-level add-in. The host constructs the add-in with a service provider that gives the
    /// host's objects, then calls Initialize, FinishInitialization (start-up), CreateRibbonExtensibilityObject
    /// and, when it exits, OnShutdown.
    /// </summary>
    public abstract class AddInBase
    {
        private readonly IServiceProvider _serviceProvider;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        public event EventHandler Startup;

        public event EventHandler Shutdown;

        protected virtual void Initialize()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);

        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);

        /// <summary>The host object of the given type (e.g. PowerPoint's Application) from the host.</summary>
        protected T GetHostItem<T>(Type type, string name)
        {
            return (T)(_serviceProvider.GetService(type)
                ?? throw new InvalidOperationException("The host gives no " + name + " of type " + type));
        }

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    /// <summary>Creates ribbon objects for the designer ribbons of an add-in.</summary>
    public class RibbonFactory
    {
    }

    /// <summary>Base of the generated collection of designer ribbons.</summary>
    public abstract class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory factory)
        {
            Factory = factory;
        }

        protected RibbonFactory Factory { get; }
    }
}
