using System.Drawing;
using System.ServiceProcess;
using System.Windows.Forms;
using SelviRio.Common;

namespace SelviRio.ServiceTray
{
    /// <summary>
    /// Edits the service's configuration in a property grid; OK keeps the edits, Cancel drops
    /// them. The title shows the service's state.
    /// </summary>
    public class SettingsEditorForm : Form
    {
        private readonly ServiceController serviceController;
        private readonly PropertyGrid propertyGrid;

        /// <summary>
        /// The grid edits config in place, so Cancel only leaves the edits out when the caller
        /// passed a copy.
        /// </summary>
        public SettingsEditorForm(SelviRioIntegrationServiceConfiguration config, ServiceController serviceController)
        {
            this.serviceController = serviceController;
            ClientSize = new Size(480, 420);
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            propertyGrid = new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = config, ToolbarVisible = false };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 34 };
            // With right-to-left flow, Cancel sits at the far right and OK to its left.
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            // The grid is added first, so the bottom panel docks first and the grid fills what is
            // left.
            Controls.Add(propertyGrid);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            RefreshPropertyGrid();
        }

        public void RefreshPropertyGrid()
        {
            // ServiceController keeps the last status it read; Refresh reads it again before it is
            // shown in the title.
            serviceController.Refresh();
            Text = $"SelviRio Service settings ({serviceController.Status})";
            // Repaints the grid so it shows values changed since it was last drawn.
            propertyGrid.Refresh();
        }
    }
}
