/*
 * Wraps the WPF RenderPanelControl in a WinForms panel through an ElementHost that fills it. The
 * Guid attribute gives the panel a fixed identity.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Runtime.InteropServices;

namespace PseudorandomForRhino.Views.Panels
{
    [Guid("68D3B535-9F6A-4230-879D-32AD691FDEC4")]
    public class RenderPanel : Panel
    {
        private readonly ElementHost _elementHost = new ElementHost();
        private readonly RenderPanelControl _wpfControl = new RenderPanelControl();

        public RenderPanel()
        {
            _elementHost.Dock = DockStyle.Fill;
            // The hosted control is created with the panel and never replaced.
            _elementHost.Child = _wpfControl;
            Controls.Add(_elementHost);
        }
    }
}
