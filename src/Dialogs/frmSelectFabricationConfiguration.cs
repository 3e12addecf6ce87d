using System.Linq;
using System.Windows.Forms;

using Autodesk.Revit.DB;

namespace MEPFabricationOpenJob.Dialogs
{
    /// <summary>
    /// Lists the installed fabrication configurations so the user can pick the one to set on the
    /// document.
    /// </summary>
    public partial class frmSelectFabricationConfiguration : Form
    {
        public frmSelectFabricationConfiguration()
        {
            InitializeComponent();
            lstConfigurations.Items.AddRange(FabricationConfigurationInfo.GetAllFabricationConfigurations().ToArray<object>());
        }

        /// <summary>
        /// The chosen configuration, or null when none is chosen.
        /// </summary>
        public FabricationConfigurationInfo ConfigurationInfo
        {
            get { return lstConfigurations.SelectedItem as FabricationConfigurationInfo; }
        }
    }
}
