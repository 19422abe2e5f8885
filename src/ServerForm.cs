/*
 * Shows a resizable window whose single list box serves as a debug log, filled through DebugOut.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace MDEServer
{
	/// <summary>
	/// Zusammenfassung für ServerForm.
	/// </summary>
	public class ServerForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListBox lstDebug;
		private System.ComponentModel.Container components = null;

		public ServerForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Vom Windows Form-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung.
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ServerForm));
            this.lstDebug = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // lstDebug
            // 
            this.lstDebug.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstDebug.Location = new System.Drawing.Point(8, 8);
            this.lstDebug.Name = "lstDebug";
            this.lstDebug.Size = new System.Drawing.Size(776, 277);
            this.lstDebug.TabIndex = 0;
            // 
            // ServerForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(792, 293);
            this.Controls.Add(this.lstDebug);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ServerForm";
            this.Text = "  MDE Server 21.02.2020";
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Appends a line and keeps the newest line selected so the list scrolls to it.
		/// Application.DoEvents then lets the window repaint at once. Exceptions from the list are
		/// swallowed.
		/// </summary>
		public void DebugOut(string txt)
		{
			// only the ServerForm thread should write to the form			
			try
			{
								
				lstDebug.Items.Add(txt);
				// When the list reaches 500 entries it is emptied, including the line just added,
				// which keeps a long-running log from growing without limit.
				if (lstDebug.Items.Count == 500)
				{
					lstDebug.Items.Clear();
				}
				lstDebug.SelectedIndex = lstDebug.Items.Count - 1;
				Application.DoEvents();
			}
			catch (Exception)
			{
			}
			// Once Startup.Fehler is set, the text turns red and stays red, because DebugOut never
			// resets the colour.
			if (Startup.Fehler)
			{
				lstDebug.ForeColor = Color.Red;
			}
		}
	}
}
