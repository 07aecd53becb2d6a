// Stand-in for the VSTO runtime's loader: creates an add-in's ThisAddIn and starts it as VSTO does.
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;

namespace PowerPointHost
{
    /// <summary>Loads an add-in into a PowerPoint window.</summary>
    public static class AddInLoader
    {
        /// <summary>The ribbon id PowerPoint asks the add-in's GetCustomUI for.</summary>
        public const string RibbonId = "Microsoft.PowerPoint.Presentation";

        /// <summary>Loads the add-in assembly at a path (its other assemblies are found beside it) and starts it.</summary>
        public static AddInBase Load(PowerPointWindow window, string assemblyPath)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(assemblyPath));
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string file = Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            return Load(window, Assembly.LoadFrom(assemblyPath));
        }

        /// <summary>
        /// Creates Box.PowerPoint.AddIn.ThisAddIn (or the assembly's AddInBase) with a factory and a service provider
        /// giving the window's Application, calls Initialize and FinishInitialization (start-up), then asks it for its
        /// IRibbonExtensibility and shows that ribbon in the window.
        /// </summary>
        public static AddInBase Load(PowerPointWindow window, Assembly assembly)
        {
            var type = assembly.GetType("Box.PowerPoint.AddIn.ThisAddIn")
                ?? assembly.GetTypes().First(t => typeof(AddInBase).IsAssignableFrom(t) && !t.IsAbstract);
            var services = new ServiceContainer();
            services.AddService(typeof(Microsoft.Office.Interop.PowerPoint.Application), window.Application);
            var addIn = (AddInBase)Activator.CreateInstance(type, new Factory(), services);
            Call(addIn, "Initialize");
            Call(addIn, "FinishInitialization");
            window.AttachAddIn(addIn, (IRibbonExtensibility)Call(addIn, "CreateRibbonExtensibilityObject"));
            return addIn;
        }

        internal static object Call(AddInBase addIn, string method)
        {
            try
            {
                return addIn.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    .Invoke(addIn, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
