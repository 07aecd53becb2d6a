// Stand-in for PowerPoint's program (POWERPNT.EXE): usage  POWERPNT.exe --addin <add-in dll> [presentation]
using System;
using System.Windows.Forms;

namespace PowerPointHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string addIn = null, presentation = null;
            for (int i = 0; i < args.Length; i++)
            {
                // PowerPoint itself takes no --addin switch and loads add-ins from their registry
                // entries; here the single add-in comes only from this argument.
                if (args[i] == "--addin" && i + 1 < args.Length)
                {
                    addIn = args[++i];
                }
                else
                {
                    presentation = args[i];
                }
            }
            var window = new PowerPointWindow();
            if (addIn != null)
            {
                try
                {
                    AddInLoader.Load(window, addIn);
                }
                catch (Exception e)
                {
                    window.ReportError(e, "loading the add-in " + addIn);
                }
            }
            try
            {
                if (presentation != null)
                {
                    window.OpenPresentation(presentation);
                }
                else
                {
                    window.NewPresentation();
                }
            }
            catch (Exception e)
            {
                window.ReportError(e, "opening " + presentation);
            }
            // As in PowerPoint, what an add-in's window leaves unhandled is shown, and PowerPoint and the window go on
            System.Windows.Forms.Application.ThreadException += (sender, e) => window.ReportError(e.Exception, "an add-in window");
            System.Windows.Forms.Application.Run(window);
            return 0;
        }
    }
}
