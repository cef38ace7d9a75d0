using System.Reflection;
using System.Drawing;
using Rhino;
using Rhino.UI;
using PseudorandomForRhino.Views.Panels;
using PseudorandomForRhino.SingletonServices;


namespace PseudorandomForRhino
{
    ///<summary>
    /// <para>Every RhinoCommon .rhp assembly must have one and only one PlugIn-derived
    /// class. DO NOT create instances of this class yourself. It is the
    /// responsibility of Rhino to create an instance of this class.</para>
    ///</summary>
    public class PseudorandomForRhinoPlugin : Rhino.PlugIns.PlugIn
    {
        public PseudorandomForRhinoPlugin()
        {
            // Rhino constructs this class once; Instance is set here so other code can reach the
            // loaded plug-in.
            Instance = this;
        }

        ///<summary>Gets the only instance of the PseudorandomForRhinoPlugin plug-in.</summary>
        public static PseudorandomForRhinoPlugin Instance { get; private set; }

        protected override Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Retrieve the embedded resource stream
            var assembly = Assembly.GetExecutingAssembly();
            // The resource name must match the project's default namespace plus folder path, or
            // the stream is null and creating the icon fails.
            // Create the icon from the stream
            Icon icon;
            using (var stream = assembly.GetManifestResourceStream("PseudorandomForRhino.EmbeddedResources.48px.ico"))
                icon = new Icon(stream);
            // Panels are registered during load so Rhino can show them as soon as the plug-in is
            // ready.
            Panels.RegisterPanel(this, typeof(RenderPanel), "Pseudo Render", icon);


            // Retrieve the embedded resource stream
            // Create the icon from the stream
            Icon statusPanelIcon;
            using (var statusPanelStream = assembly.GetManifestResourceStream("PseudorandomForRhino.EmbeddedResources.48px.ico"))
                statusPanelIcon = new Icon(statusPanelStream);
            Panels.RegisterPanel(this, typeof(StatusPanel), "Pseudo Status", statusPanelIcon);

            // Initialize Things here
            SingletonServices.UserServices.Instance.Initialize();
            // Services start after panel registration, so panels exist before user and document
            // state is set up.
            SingletonServices.DocumentServices.Instance.Initialize();

            return base.OnLoad(ref errorMessage);
        }
    }
}
