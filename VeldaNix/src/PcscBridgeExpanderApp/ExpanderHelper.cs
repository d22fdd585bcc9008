/*
 * Builds the clickable header strip for a PcscBridgeExpander: a bold label taking most of the
 * width, a separator, then three status lights that show the same glyph, each coloured only when
 * the given status matches it. The strip is installed as the expander's Header, which disposes any
 * previous header, and a click anywhere on it toggles the expander. The item order matters: label
 * 0, separator 1, then connected, running and error lights at 2, 3 and 4, which is the order the
 * expander's header refresh looks up by index.
 */
using VeldaNix.PCSC.Bridge.Forms;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PcscBridgeExpanderApp
{
	public class ExpanderHelper
	{
		public ToolStrip CreateToolStripHeader(PcscBridgeExpander expander, string labelEntry, Color backColor, PcscBridgeInstanceControl.StatusE status, Image collapsedImage = null, Image expandedImage = null, int height = 25, Font font = null)
		{
			ToolStrip toolStrip = new ToolStrip();
			toolStrip.BackColor = backColor;
			ToolStripItem label = new ToolStripLabel();
			label.Text = labelEntry;
			label.AutoSize = false;
			label.ForeColor = Color.Black;
			label.Font = new Font(label.Font, FontStyle.Bold);
			// Fixed at 80% of the expander's current width, so a 600-pixel expander gives a
			// 480-pixel label; it follows later resizes only when the header is rebuilt.
			label.Size = new Size(expander.Size.Width * 80 / 100, 20);
			label.TextAlign = ContentAlignment.MiddleLeft;
			toolStrip.Items.Add(label);
			toolStrip.Items.Add(new ToolStripSeparator());
			ToolStripItem connectedLight = new ToolStripLabel();
			connectedLight.Text = "n";
			connectedLight.AutoSize = true;
			connectedLight.ForeColor = (status == PcscBridgeInstanceControl.StatusE.Connected) ? Color.Chartreuse : Color.Gray;
			connectedLight.Font = new Font("Webdings", 12f, FontStyle.Bold);
			connectedLight.TextAlign = ContentAlignment.MiddleCenter;
			connectedLight.Size = new Size(20, 20);
			toolStrip.Items.Add(connectedLight);
			ToolStripItem runningLight = new ToolStripLabel();
			runningLight.Text = "n";
			runningLight.AutoSize = true;
			runningLight.ForeColor = (status == PcscBridgeInstanceControl.StatusE.Running) ? Color.Yellow : Color.Gray;
			runningLight.Font = new Font("Webdings", 12f, FontStyle.Bold);
			runningLight.TextAlign = ContentAlignment.MiddleCenter;
			runningLight.Size = new Size(20, 20);
			toolStrip.Items.Add(runningLight);
			ToolStripItem errorLight = new ToolStripLabel();
			errorLight.Text = "n";
			errorLight.AutoSize = true;
			errorLight.ForeColor = (status == PcscBridgeInstanceControl.StatusE.Error) ? Color.FromArgb(216, 20, 29) : Color.Gray;
			errorLight.Font = new Font("Webdings", 12f, FontStyle.Bold);
			errorLight.TextAlign = ContentAlignment.MiddleCenter;
			errorLight.Size = new Size(20, 20);
			toolStrip.Items.Add(errorLight);
			toolStrip.Click += delegate(object sender, EventArgs e)
			{
				expander.Toggle();
			};
			expander.Header = toolStrip;
			return toolStrip;
		}
	}
}
