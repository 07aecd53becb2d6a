/*
 * Holds process-wide static references to the add-in and its factory, each of which can be set
 * only once, and builds the ribbon collection from the factory on first use. Factory must
 * therefore be assigned before Ribbons is read.
 */
namespace Box.PowerPoint.AddIn
{
    using System;
    using Microsoft.Office.Tools;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "12.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed partial class Globals
    {
        /// <summary>
        /// The private constructor keeps the class from being instantiated, so all access goes
        /// through its static members.
        /// </summary>
        private Globals()
        {
        }
        
        internal static ThisAddIn ThisAddIn
        {
            get
            {
                return _ThisAddIn;
            }
            set
            {
                // Any second assignment throws NotSupportedException, even when it passes the same
                // value.
                if ((_ThisAddIn == null))
                {
                    _ThisAddIn = value;
                }
                else
                {
                    throw new System.NotSupportedException();
                }
            }
        }
        
        internal static Factory Factory
        {
            get
            {
                return _factory;
            }
            set
            {
                if ((_factory == null))
                {
                    _factory = value;
                }
                else
                {
                    throw new System.NotSupportedException();
                }
            }
        }
        
        internal static ThisRibbonCollection Ribbons
        {
            get
            {
                if ((_ThisRibbonCollection == null))
                {
                    // If _factory is still null at this point, this call throws
                    // NullReferenceException.
                    _ThisRibbonCollection = new ThisRibbonCollection(_factory.GetRibbonFactory());
                }
                return _ThisRibbonCollection;
            }
        }
    }
}
