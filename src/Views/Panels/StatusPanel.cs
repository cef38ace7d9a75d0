/*
 * Wraps the WPF StatusPanelControl in a WinForms panel through a filling ElementHost. Its Guid
 * attribute is read by RenderPanelControl to open this panel in Rhino.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Runtime.InteropServices;

namespace PseudorandomForRhino.Views.Panels
{
    [Guid("8D0511AC-D9D4-4F7C-A7CE-623A9D161AB7")]
    public class StatusPanel : Panel
    {
        private readonly ElementHost _elementHost = new ElementHost();
        private readonly StatusPanelControl _wpfControl = new StatusPanelControl();

        public StatusPanel()
        {
            _elementHost.Dock = DockStyle.Fill;
            _elementHost.Child = _wpfControl;
            Controls.Add(_elementHost);
        }
    }
}
