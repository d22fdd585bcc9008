/*
 * Stacks a header strip above a content control and shows or hides the content by setting its
 * height to zero and back, resizing itself to the header alone or to header plus content. The
 * content's expanded height is kept in a field that Collapse writes and Expand and Redraw read
 * back. When the content is a PcscBridgeInstanceControl, each expand, collapse and redraw rebuilds
 * the status header from that control and points its refresh callback at this expander, so later
 * status changes recolour the lights without another rebuild.
 */
using VeldaNix.PCSC.Bridge.Forms;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PcscBridgeExpanderApp
{
	public class PcscBridgeExpander : UserControl
	{
		public int entry;

		private Control header;

		private Control content;

		private int contentHeight;

		private IContainer components;

		public bool Expanded
		{
			get;
			private set;
		}

		public Control Header
		{
			get
			{
				return header;
			}
			set
			{
				// The replaced header is disposed, so an old header must not be used after a new
				// one is assigned.
				if (header != null)
				{
					Controls.Remove(header);
					header.Dispose();
				}
				header = value;
				header.Dock = DockStyle.Top;
				Controls.Add(header);
				// After the add, a count above one means content is already present; placing the
				// header at index 1 keeps the content at index 0.
				Controls.SetChildIndex(header, ((Controls.Count > 1) ? 1 : 0));
			}
		}

		public Control Content
		{
			get
			{
				return content;
			}
			set
			{
				if (content != null)
				{
					Controls.Remove(content);
				}
				content = value;
				// Recorded at once, so Redraw before any collapse keeps this height.
				contentHeight = content.Height;
				// Needs Header to be assigned first, since its height places and sizes the
				// content; a 25-pixel header with 300-pixel content makes the control 325 tall.
				Size = new Size(Width, header.Height + content.Height);
				content.Top = header.Height;
				Controls.Add(content);
				Controls.SetChildIndex(content, 0);
			}
		}

		public event EventHandler StateChanged;

		public event CancelEventHandler StateChanging;

		public PcscBridgeExpander()
		{
			InitializeComponent();
			Expanded = true;
		}

		public void OnHeightChanged()
		{
			// Re-reads the content's current height: Collapse stores it and Expand restores it and
			// resizes. If a StateChanging handler cancels the collapse, Expand returns at once and
			// nothing changes.
			if (Expanded)
			{
				Collapse();
				Expand();
			}
		}

		public void Expand()
		{
			if (Expanded)
			{
				return;
			}
			if (StateChanging != null)
			{
				CancelEventArgs cancelEventArgs = new CancelEventArgs();
				StateChanging(this, cancelEventArgs);
				if (cancelEventArgs.Cancel)
				{
					return;
				}
			}
			Content.Height = contentHeight;
			Expanded = true;
			ArrangeLayout();
			if (StateChanged != null)
			{
				StateChanged(this, null);
			}

			if (Content is PcscBridgeInstanceControl)
			{
				PcscBridgeInstanceControl bridgeInstanceControl = (PcscBridgeInstanceControl)Content;
				// Set once; later expands leave an existing size callback in place.
				if (bridgeInstanceControl.OnSizeChanged == null)
				{
					bridgeInstanceControl.OnSizeChanged = new PcscBridgeInstanceControl.SizeChangedCallback(OnHeightChanged);
				}
				new ExpanderHelper().CreateToolStripHeader(this, bridgeInstanceControl.instanceHeader, Color.FromArgb(250, 223, 225), bridgeInstanceControl.bridgeInstanceStatus, null, null, Header.Height, Header.Font);
				bridgeInstanceControl.OnRefresh = new PcscBridgeInstanceControl.ExpanderHeaderCallback(OnHeaderRefresh);
			}
		}

		public void Collapse()
		{
			if (!Expanded)
			{
				return;
			}

			if (StateChanging != null)
			{
				CancelEventArgs cancelEventArgs = new CancelEventArgs();
				StateChanging(this, cancelEventArgs);
				if (cancelEventArgs.Cancel)
				{
					return;
				}
			}
			if (Content != null)
			{
				// Saves the live height before zeroing it, so content that grew while expanded
				// comes back at its new size.
				contentHeight = Content.Height;
				Content.Height = 0;
			}
			Expanded = false;
			ArrangeLayout();
			if (StateChanged != null)
			{
				StateChanged(this, null);
			}
			if (Content is PcscBridgeInstanceControl)
			{
				PcscBridgeInstanceControl bridgeInstanceControl = (PcscBridgeInstanceControl)Content;
				new ExpanderHelper().CreateToolStripHeader(this, bridgeInstanceControl.instanceHeader, Color.FromArgb(250, 223, 225), bridgeInstanceControl.bridgeInstanceStatus, null, null, Header.Height, Header.Font);
				bridgeInstanceControl.OnRefresh = new PcscBridgeInstanceControl.ExpanderHeaderCallback(OnHeaderRefresh);
			}
		}

		private void OnHeaderRefresh(PcscBridgeInstanceControl.StatusE status)
		{
			// Items 2, 3 and 4 are the connected, running and error lights in the order the helper
			// adds them; at most one is coloured, for a matching status, and the rest turn gray.
			if (status == PcscBridgeInstanceControl.StatusE.Error)
			{
				((ToolStrip)Header).Items[4].ForeColor = Color.FromArgb(216, 20, 29);
			}
			else
			{
				((ToolStrip)Header).Items[4].ForeColor = Color.Gray;
			}
			if (status == PcscBridgeInstanceControl.StatusE.Running)
			{
				((ToolStrip)Header).Items[3].ForeColor = Color.Yellow;
			}
			else
			{
				((ToolStrip)Header).Items[3].ForeColor = Color.Gray;
			}
			if (status == PcscBridgeInstanceControl.StatusE.Connected)
			{
				((ToolStrip)Header).Items[2].ForeColor = Color.Chartreuse;
				return;
			}
			((ToolStrip)Header).Items[2].ForeColor = Color.Gray;
		}

		public void Toggle()
		{
			if (Expanded)
			{
				Collapse();
				return;
			}
			Expand();
		}

		public void Redraw()
		{
			// Restores the saved height even when collapsed; ArrangeLayout still leaves the
			// content out of the size in that case.
			Content.Height = contentHeight;
			ArrangeLayout();
			if (Content is PcscBridgeInstanceControl)
			{
				PcscBridgeInstanceControl bridgeInstanceControl = (PcscBridgeInstanceControl)Content;
				new ExpanderHelper().CreateToolStripHeader(this, bridgeInstanceControl.instanceHeader, Color.FromArgb(250, 223, 225), bridgeInstanceControl.bridgeInstanceStatus, null, null, Header.Height, Header.Font);
				bridgeInstanceControl.OnRefresh = new PcscBridgeInstanceControl.ExpanderHeaderCallback(OnHeaderRefresh);
			}
		}

		public void ArrangeLayout()
		{
			int height = 0;
			if (header != null)
			{
				height += header.Height;
			}
			if (Expanded && content != null)
			{
				height += content.Height;
			}
			Size = new Size(Width, height);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			SuspendLayout();
			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			Name = "PcscBridgeExpander";
			Size = new Size(636, 415);
			ResumeLayout(false);
		}
	}
}
