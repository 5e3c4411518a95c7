// Stand-in for the Epic 950 printer's ActiveX wrapper (AxPOSPRINTERLib.AxPOSPrinter), not part of
// the shell: a plain Panel, since an AxHost cannot be shown under Mono. Epic950Form only places it
// and hands it the state its .resx holds.
using System.ComponentModel;
using System.Windows.Forms;

namespace AxPOSPRINTERLib
{
    public class AxPOSPrinter : Panel, ISupportInitialize
    {
        public AxHost.State OcxState { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
