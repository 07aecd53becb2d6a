// Stand-in for Office core (Microsoft.Office.Core, office.dll): the ribbon interfaces and the enums the add-in uses.
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Core
{
    /// <summary>Office's three-state boolean.</summary>
    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0,
        msoTriStateMixed = -2
    }

    /// <summary>Which language setting to read.</summary>
    public enum MsoAppLanguageID
    {
        msoLanguageIDUI = 2
    }

    /// <summary>The languages Office runs in: the user interface is US English (LCID 1033).</summary>
    public class LanguageSettings
    {
        [IndexerName("LanguageID")]
        public int this[MsoAppLanguageID Id] => 1033;
    }

    /// <summary>Handed to the customUI onLoad callback: asks the host to call the get-callbacks again.</summary>
    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    /// <summary>The control a callback is called for.</summary>
    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }

    /// <summary>Implemented by the add-in's ribbon: gives the customUI XML.</summary>
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }
}
