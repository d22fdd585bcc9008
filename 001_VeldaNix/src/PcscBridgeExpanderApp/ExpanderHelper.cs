using VeldaNix.PCSC.Bridge.Forms;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PcscBridgeExpanderApp
{
	public class ExpanderHelper
	{
		/// <summary>
		/// Builds the header strip and installs it as the expander's Header, replacing any earlier
		/// one. Items are added in a fixed order that OnHeaderRefresh indexes into: label,
		/// separator, then the connected, running and error lights.
		/// </summary>
		public ToolStrip CreateToolStripHeader(PcscBridgeExpander expander, string labelEntry, Color backColor, PcscBridgeInstanceControl.StatusE status, Image collapsedImage = null, Image expandedImage = null, int height = 25, Font font = null)
		{
			ToolStrip toolStrip = new ToolStrip();
			toolStrip.BackColor = backColor;
			ToolStripItem toolStripItem = new ToolStripLabel();
			toolStripItem.Text = labelEntry;
			toolStripItem.AutoSize = false;
			toolStripItem.ForeColor = Color.Black;
			toolStripItem.Font = new Font(toolStripItem.Font, FontStyle.Bold);
			// The label takes 80% of the expander width, so 636 wide gives 508.
			toolStripItem.Size = new Size(expander.Size.Width * 80 / 100, 20);
			toolStripItem.TextAlign = ContentAlignment.MiddleLeft;
			toolStrip.Items.Add(toolStripItem);
			ToolStripSeparator value = new ToolStripSeparator();
			toolStrip.Items.Add(value);
			ToolStripItem toolStripItem2 = new ToolStripLabel();
			// Each light is the same Webdings glyph, and only its colour shows the state.
			toolStripItem2.Text = "n";
			toolStripItem2.AutoSize = true;
			// Initial colours use the same mapping as OnHeaderRefresh, so a status looks the same
			// before and after a refresh.
			toolStripItem2.ForeColor = ((status == PcscBridgeInstanceControl.StatusE.Connected) ? Color.Chartreuse : Color.Gray);
			toolStripItem2.Font = new Font("Webdings", 12f, FontStyle.Bold);
			toolStripItem2.TextAlign = ContentAlignment.MiddleCenter;
			toolStripItem2.Size = new Size(20, 20);
			toolStrip.Items.Add(toolStripItem2);
			ToolStripItem toolStripItem3 = new ToolStripLabel();
			toolStripItem3.Text = "n";
			toolStripItem3.AutoSize = true;
			toolStripItem3.ForeColor = ((status == PcscBridgeInstanceControl.StatusE.Running) ? Color.Yellow : Color.Gray);
			toolStripItem3.Font = new Font("Webdings", 12f, FontStyle.Bold);
			toolStripItem3.TextAlign = ContentAlignment.MiddleCenter;
			toolStripItem3.Size = new Size(20, 20);
			toolStrip.Items.Add(toolStripItem3);
			ToolStripItem toolStripItem4 = new ToolStripLabel();
			toolStripItem4.Text = "n";
			toolStripItem4.AutoSize = true;
			toolStripItem4.ForeColor = ((status == PcscBridgeInstanceControl.StatusE.Error) ? Color.FromArgb(216, 20, 29) : Color.Gray);
			toolStripItem4.Font = new Font("Webdings", 12f, FontStyle.Bold);
			toolStripItem4.TextAlign = ContentAlignment.MiddleCenter;
			toolStripItem4.Size = new Size(20, 20);
			toolStrip.Items.Add(toolStripItem4);
			// A click anywhere on the strip toggles the panel.
			toolStrip.Click += delegate(object sender, EventArgs e)
			{
				expander.Toggle();
			};
			expander.Header = toolStrip;
			return toolStrip;
		}
	}
}
