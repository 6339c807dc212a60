/*
 * Shows the records of one table as a day, week or month calendar. Each view first queries the
 * table for the entries that fall in its period and lays them into cell data, then paints them
 * onto an off-screen bitmap that a picture box draws inside a margin. CreateSchedular ties the
 * steps together: the checked view button picks the matching Create…Schedular query method and
 * Draw…Schedular paint method. Every non-printing draw stores hit rectangles in rectlist, and the
 * mouse handlers search that list for clicks, double clicks and context menus. The Draw methods
 * are public and take a printing flag, which selects darker colours and leaves rectlist unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;

using EvreMex.Plugin;
using EvreMex.Plugin.Schedular.Properties;
using EvreMex.Tool;
using Properties_MAIN = EvreMex.Plugin.Properties.Resources;

namespace EvreMex.Plugin.Schedular
{
	/// <summary>
	/// Hosts the calendar inside the plugin host. The form interfaces report which menus apply, and
	/// the update interface lets table changes trigger a redraw.
	/// </summary>
	public class SchedularForm : Form , IVVForm , INotifyUpdate
	{
		/// <summary>
		/// YEAR and MONTH are the part names passed to EXTRACT in the month query. ymd is the
		/// format for the date literals inside CAST in the day and week query.
		/// </summary>
		const string YEAR = "YEAR";
		const string MONTH = "MONTH";
		const string ymd = "yyyy-MM-dd";
		#region VS
		private System.ComponentModel.IContainer components;
		private ToolStrip tool;
		private System.Windows.Forms.ToolStripButton tsBtnDay;
		private System.Windows.Forms.ToolStripButton tsBtnWeek;
		private System.Windows.Forms.ToolStripButton tsBtnMonth;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripButton tsBtnPrev;
		private System.Windows.Forms.ToolStripButton tsBtnNext;
		private System.Windows.Forms.Panel panel;
		private System.Windows.Forms.PictureBox pctSchedular;
		private System.Windows.Forms.Label lblDate;
		/// <summary>
		/// Context menu for a single entry. Its Tag holds the ScheduleData under the pointer, which
		/// the colour and transfer handlers read back.
		/// </summary>
		private System.Windows.Forms.ContextMenuStrip cmenu;
		private System.Windows.Forms.ToolStripMenuItem tsColor;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		#endregion
		/// <summary>
		/// The table whose rows are shown. GetAttributedParts maps roles such as Date, EndDate,
		/// Title and Category to its column names.
		/// </summary>
		private IFirebirdTable table;

		/// <summary>
		/// Date picker inserted into the toolbar. Its Value is the reference date that every view
		/// is built around.
		/// </summary>
		private ToolStripDate tsdate;

		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null)
				components.Dispose();

			base.Dispose( disposing );
		}
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SchedularForm));
			this.tool = new System.Windows.Forms.ToolStrip();
			this.tsBtnDay = new System.Windows.Forms.ToolStripButton();
			this.tsBtnWeek = new System.Windows.Forms.ToolStripButton();
			this.tsBtnMonth = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.tsBtnPrev = new System.Windows.Forms.ToolStripButton();
			this.tsBtnNext = new System.Windows.Forms.ToolStripButton();
			this.panel = new System.Windows.Forms.Panel();
			this.pctSchedular = new System.Windows.Forms.PictureBox();
			this.lblDate = new System.Windows.Forms.Label();
			this.cmenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.tsColor = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.tool.SuspendLayout();
			this.panel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pctSchedular)).BeginInit();
			this.cmenu.SuspendLayout();
			this.SuspendLayout();
			// 
			// tool
			// 
			this.tool.AccessibleDescription = null;
			this.tool.AccessibleName = null;
			resources.ApplyResources(this.tool, "tool");
			this.tool.BackgroundImage = null;
			this.tool.Font = null;
			this.tool.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
									this.tsBtnDay,
									this.tsBtnWeek,
									this.tsBtnMonth,
									this.toolStripSeparator1,
									this.tsBtnPrev,
									this.tsBtnNext});
			this.tool.Name = "tool";
			// 
			// tsBtnDay
			// 
			this.tsBtnDay.AccessibleDescription = null;
			this.tsBtnDay.AccessibleName = null;
			resources.ApplyResources(this.tsBtnDay, "tsBtnDay");
			this.tsBtnDay.BackgroundImage = null;
			this.tsBtnDay.CheckOnClick = true;
			this.tsBtnDay.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBtnDay.Image = global::EvreMex.Plugin.Schedular.Properties.Resources.day;
			this.tsBtnDay.Name = "tsBtnDay";
			this.tsBtnDay.CheckedChanged += new System.EventHandler(this.OnDayCheckChanged);
			// 
			// tsBtnWeek
			// 
			this.tsBtnWeek.AccessibleDescription = null;
			this.tsBtnWeek.AccessibleName = null;
			resources.ApplyResources(this.tsBtnWeek, "tsBtnWeek");
			this.tsBtnWeek.BackgroundImage = null;
			this.tsBtnWeek.CheckOnClick = true;
			this.tsBtnWeek.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBtnWeek.Image = global::EvreMex.Plugin.Schedular.Properties.Resources.week;
			this.tsBtnWeek.Name = "tsBtnWeek";
			this.tsBtnWeek.CheckedChanged += new System.EventHandler(this.OnDayCheckChanged);
			// 
			// tsBtnMonth
			// 
			this.tsBtnMonth.AccessibleDescription = null;
			this.tsBtnMonth.AccessibleName = null;
			resources.ApplyResources(this.tsBtnMonth, "tsBtnMonth");
			this.tsBtnMonth.BackgroundImage = null;
			this.tsBtnMonth.Checked = true;
			this.tsBtnMonth.CheckOnClick = true;
			this.tsBtnMonth.CheckState = System.Windows.Forms.CheckState.Checked;
			this.tsBtnMonth.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBtnMonth.Image = global::EvreMex.Plugin.Schedular.Properties.Resources.month;
			this.tsBtnMonth.Name = "tsBtnMonth";
			this.tsBtnMonth.CheckedChanged += new System.EventHandler(this.OnDayCheckChanged);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.AccessibleDescription = null;
			this.toolStripSeparator1.AccessibleName = null;
			resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			// 
			// tsBtnPrev
			// 
			this.tsBtnPrev.AccessibleDescription = null;
			this.tsBtnPrev.AccessibleName = null;
			resources.ApplyResources(this.tsBtnPrev, "tsBtnPrev");
			this.tsBtnPrev.BackgroundImage = null;
			this.tsBtnPrev.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBtnPrev.Image = global::EvreMex.Plugin.Schedular.Properties.Resources.MovePrev;
			this.tsBtnPrev.Name = "tsBtnPrev";
			this.tsBtnPrev.Click += new System.EventHandler(this.tsBtnPrev_Click);
			// 
			// tsBtnNext
			// 
			this.tsBtnNext.AccessibleDescription = null;
			this.tsBtnNext.AccessibleName = null;
			resources.ApplyResources(this.tsBtnNext, "tsBtnNext");
			this.tsBtnNext.BackgroundImage = null;
			this.tsBtnNext.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBtnNext.Image = global::EvreMex.Plugin.Schedular.Properties.Resources.MoveNext;
			this.tsBtnNext.Name = "tsBtnNext";
			this.tsBtnNext.Click += new System.EventHandler(this.tsBtnNext_Click);
			// 
			// panel
			// 
			this.panel.AccessibleDescription = null;
			this.panel.AccessibleName = null;
			resources.ApplyResources(this.panel, "panel");
			this.panel.BackgroundImage = null;
			this.panel.Controls.Add(this.pctSchedular);
			this.panel.Font = null;
			this.panel.Name = "panel";
			this.panel.Resize += new System.EventHandler(this.OnPanelResized);
			// 
			// pctSchedular
			// 
			this.pctSchedular.AccessibleDescription = null;
			this.pctSchedular.AccessibleName = null;
			resources.ApplyResources(this.pctSchedular, "pctSchedular");
			this.pctSchedular.BackColor = System.Drawing.Color.Transparent;
			this.pctSchedular.BackgroundImage = null;
			this.pctSchedular.Font = null;
			this.pctSchedular.ImageLocation = null;
			this.pctSchedular.Name = "pctSchedular";
			this.pctSchedular.TabStop = false;
			this.pctSchedular.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pctSchedular_MouseMove);
			this.pctSchedular.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pctSchedular_MouseDown);
			this.pctSchedular.Paint += new System.Windows.Forms.PaintEventHandler(this.OnPctPaint);
			this.pctSchedular.MouseUp += new System.Windows.Forms.MouseEventHandler(this.pctSchedular_MouseUp);
			// 
			// lblDate
			// 
			this.lblDate.AccessibleDescription = null;
			this.lblDate.AccessibleName = null;
			resources.ApplyResources(this.lblDate, "lblDate");
			this.lblDate.Name = "lblDate";
			this.lblDate.Paint += new System.Windows.Forms.PaintEventHandler(this.lblDate_Paint);
			// 
			// cmenu
			// 
			this.cmenu.AccessibleDescription = null;
			this.cmenu.AccessibleName = null;
			resources.ApplyResources(this.cmenu, "cmenu");
			this.cmenu.BackgroundImage = null;
			this.cmenu.Font = null;
			this.cmenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
									this.tsColor,
									this.toolStripSeparator2});
			this.cmenu.Name = "cmenu";
			// 
			// tsColor
			// 
			this.tsColor.AccessibleDescription = null;
			this.tsColor.AccessibleName = null;
			resources.ApplyResources(this.tsColor, "tsColor");
			this.tsColor.BackgroundImage = null;
			this.tsColor.Name = "tsColor";
			this.tsColor.ShortcutKeyDisplayString = null;
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.AccessibleDescription = null;
			this.toolStripSeparator2.AccessibleName = null;
			resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			// 
			// SchedularForm
			// 
			this.AccessibleDescription = null;
			this.AccessibleName = null;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackgroundImage = null;
			this.Controls.Add(this.panel);
			this.Controls.Add(this.lblDate);
			this.Controls.Add(this.tool);
			this.Font = null;
			this.Icon = null;
			this.Name = "SchedularForm";
			this.tool.ResumeLayout(false);
			this.tool.PerformLayout();
			this.panel.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.pctSchedular)).EndInit();
			this.cmenu.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
			
		}
		#region [NotifyUpdate]
		/// <summary>
		/// Redraws only for card changes on this form's own table, and only when the changed record
		/// overlaps the shown period. param[0] carries the record ID. Other update types fall
		/// through with no effect.
		/// </summary>
		public void NotifyUpdate(UpdateType type, IFirebirdTable ftable, object[] param)
		{
			switch(type)
			{
				case UpdateType.AddCard:
				case UpdateType.DeleteCard:
				case UpdateType.UpdataCard:
					if(this.table == ftable)
					{
						DBAttributedData data = this.table.GetAttributedValue(DBAttrType.Date | DBAttrType.EndDate, (int)param[0]);
						DateTime ff, tt;
						// The shown view's period, from the start of its first day to the end of
						// its last day; the button checked chooses the view, as in CreateSchedular.
						if(tsBtnMonth.Checked)
						{
							// Month cells hold dates at midnight, so the period runs from the
							// first grid cell up to the day after the last one.
							ff = this.cells_m[0].date;
							tt = this.cells_m[this.cells_m.Length-1].date.AddDays(1);
						}
						else if(tsBtnWeek.Checked)
						{
							ff = this.cells_w[0].date.Date;
							tt = this.cells_w[this.cells_w.Length-1].date.Date.AddDays(1);
						}
						else
						{
							ff = this.cells_d.date.Date;
							tt = ff.AddDays(1);
						}
						// Catches an entry that starts inside the period, ends inside it, or spans
						// all of it. For example, in day view ff is the shown midnight and tt the
						// next midnight. An entry from 09:00 to 11:00 that day passes the first
						// test.
						if( (data.date1 < tt && data.date1 >= ff) ||
							(data.date2 > ff && data.date2 <= tt) ||
							(ff <= data.date2 && tt >= data.date1) )
							this.CreateSchedular(true);
					}
					break;
			}
		}
		#endregion

		#region [IVVForm]
		/// <summary>
		/// Printing needs cell data for the view that is currently checked. The data stays null
		/// until that view has been built once.
		/// </summary>
		public bool EnablePrint
		{
			get
			{
				return (tsBtnDay.Checked && cells_d!=null)||
					(tsBtnWeek.Checked && cells_w!=null)||
					(tsBtnMonth.Checked && cells_m!=null);
			}
		}
		public bool EnableSave
		{
			get
			{
				return (bmp!=null);
			}
		}
		/// <summary>
		/// Combines the same two conditions as EnableSave and EnablePrint into one flag set.
		/// </summary>
		public EnableType EnableMenus
		{
			get
			{
				EnableType type = new EnableType();
				if(bmp!=null)
					type |= EnableType.Save;
				if((tsBtnDay.Checked && cells_d!=null)||
					(tsBtnWeek.Checked && cells_w!=null)||
					(tsBtnMonth.Checked && cells_m!=null))
					type |= EnableType.Print;
				return type;
			}
		}
		public System.Windows.Forms.ToolStrip MainToolStrip
		{
			get
			{
				return this.tool;
			}
		}
		public void OnClickPrint()
		{
			PrintForm form = new PrintForm(this);
			form.ShowDialog(this);
		}
		/// <summary>
		/// Writes the bitmap of the current view. The image format comes from the extension the
		/// user typed, lowercased: "a.JPEG" gives Jpeg, and any extension not listed, such as
		/// ".tif", gives PNG data. Cancel returns with nothing written.
		/// </summary>
		public void OnClickSave(bool saveas)
		{
			SaveFileDialog diag = new SaveFileDialog();
			diag.DefaultExt = ".png";
			diag.FileName = "notitle.png";
			diag.AddExtension = true;
			diag.OverwritePrompt = true;
			diag.Filter = Properties_MAIN.str_WebImageFilter + "|" + Properties_MAIN.str_AllFilesFilter;
			if(diag.ShowDialog()==DialogResult.Cancel)
				return;
			ImageFormat fmt;
			switch( System.IO.Path.GetExtension(diag.FileName).ToLower() )
			{
				case ".jpg":
				case ".jpeg":
					fmt = ImageFormat.Jpeg;
					break;
				case ".bmp":
					fmt = ImageFormat.Bmp;
					break;
				case ".gif":
					fmt = ImageFormat.Gif;
					break;
				default:
					fmt = ImageFormat.Png;
					break;
			}
			bmp.Save(diag.FileName, fmt);
		}
		/// <summary>
		/// The tree node given to the constructor is kept in Tag. Tree searches for sibling forms
		/// and the node caption both go through it.
		/// </summary>
		public TreeNode ProjectNode
		{
			get
			{
				return this.Tag as TreeNode;
			}
		}
		/// <summary>
		/// This form supplies neither a status strip nor a sub toolbar.
		/// </summary>
		public StatusStrip StatusStrip
		{
			get
			{
				return null;
			}
		}
		public ToolStrip SubToolStrip
		{
			get
			{
				return null;
			}
		}
		#endregion
		/// <summary>
		/// Category palette, indexed by (category-1) modulo 12, so categories 1 and 13 share a
		/// colour. The constructor lightens every entry once, and OnColorSelected replaces single
		/// entries.
		/// </summary>
		Color[] colors = new Color[]
		{
			Color.FromArgb(255,0,0),
			Color.FromArgb(0,0,255),
			Color.FromArgb(255,255,0),
			Color.FromArgb(0,255,0),
			Color.FromArgb(0,255,255),
			Color.FromArgb(255,127,000),
			Color.FromArgb(000,255,127),
			Color.FromArgb(255,000,127),
			Color.FromArgb(127,255,0),
			Color.FromArgb(255,0,255),
			Color.FromArgb(127,000,255),
			Color.FromArgb(000,127,255)
		};
		/// <summary>
		/// Gap between the bitmap and the picture box edges. Every hit test subtracts Left and Top
		/// to get back to bitmap coordinates.
		/// </summary>
		System.Windows.Forms.Padding margin = new Padding(10, 10, 10, 10);

		/// <summary>
		/// Picker value at the last date check. OnDateChanged compares against it to decide whether
		/// the shown period has changed.
		/// </summary>
		DateTime lastdate = DateTime.Now;

		public SchedularForm(TreeNode pnode, IFirebirdTable table)
		{
			//
			// Windowsフォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
			this.Tag = pnode;
			this.table = table;
			this.Icon = System.Drawing.Icon.FromHandle(EvreMex.Plugin.Schedular.Properties.Resources.icon.GetHicon());
			this.tsdate = new ToolStripDate();
			((DateTimePicker)this.tsdate.Control).ValueChanged += this.OnDateChanged;
			this.tool.Items.Insert(this.tool.Items.IndexOf(this.tsBtnPrev)+1, this.tsdate);
			for(int i=0; i<colors.Length; i++)
				colors[i] = ControlPaint.Light(colors[i], 1.0f);

			// Without a Date column no view can be built. The form is marked cancelled and the
			// colour menu and transfer items are never set up.
			Dictionary<DBAttrType, string> ap = table.GetAttributedParts(DBAttrType.Date | DBAttrType.EndDate);
			if(!ap.ContainsKey(DBAttrType.Date))
			{
				MessageBox.Show(Properties.Resources.strNoDate1, Properties_MAIN.str_Information, MessageBoxButtons.OK, MessageBoxIcon.Information);
				this.DialogResult = DialogResult.Cancel;
				return;
			}
			// The colour item opens a drop-down that hosts the colour selector. A selection
			// recolours the category of the entry stored in cmenu.Tag.
			ToolStripDropDown kdrop = new ToolStripDropDown();
			ColorSelectorControl ksel = new ColorSelectorControl();
			ksel.ItemSelected += OnColorSelected;
			kdrop.Items.Add(new ToolStripControlHost(ksel));
			tsColor.DropDown = kdrop;
			ToolStripMenuItem tsmenu;
			ToolStripItem itm;
			// One "transfer" submenu is added for each plugin that can receive cards. Its first
			// item creates a new form, and OnOpeningReciveForm adds the already open forms after
			// it each time the submenu opens.
			foreach(var plugin in Schedular.util.EnumPlugins<IVVCardFormPlugin>())
			{
				if(plugin is IVVReceivable)
				{
					tsmenu = new ToolStripMenuItem(string.Format(Properties_MAIN.str_Transfer, plugin.PluginName));
					tsmenu.Tag = plugin;
					tsmenu.DropDownOpening += OnOpeningReciveForm;
					itm = tsmenu.DropDownItems.Add(Properties_MAIN.str_New);
					itm.Click += OnClickSendNewForm;
					cmenu.Items.Add(tsmenu);
				}
			}
			lblDate.BackColor = ControlPaint.Light(SystemColors.ActiveCaption, 1.0f);
			this.SetStyle(ControlStyles.StandardDoubleClick, true);
		}

		/// <summary>
		/// Makes the view buttons act as a radio group: the sender ends up checked and the rest
		/// unchecked. Setting Checked raises CheckedChanged again, so nested calls return at once
		/// through isChecking. Their handlers still go on to OnDateChanged and CreateSchedular.
		/// </summary>
		private void CheckGroup(ToolStripButton[] button, object check_ctrl)
		{
			if(isChecking)
				return;
			isChecking = true;
			int count = button.Length;
			for(int i=0; i<count; i++)
			{
				if(button[i] != check_ctrl)
				{
					button[i].Checked = false;
				}
				else
				{
					button[i].Checked = true;
				}
			}
			isChecking = false;
		}
		/// <summary>
		/// Shared handler for the day, week and month buttons. Even a click that unchecks the
		/// current button leaves it checked again through CheckGroup.
		/// </summary>
		private void OnDayCheckChanged(object sender, EventArgs e)
		{
			ToolStripButton[] data = new ToolStripButton[]{this.tsBtnDay, this.tsBtnWeek, this.tsBtnMonth};
			CheckGroup(data, sender);
			OnDateChanged(sender, e);
			CreateSchedular(true);
		}

		/// <summary>
		/// The first build waits until the form is shown, so the picker and view buttons have their
		/// final state.
		/// </summary>
		protected override void OnShown(EventArgs e)
		{
			base.OnShown (e);
			CreateSchedular(true);
		}

		/// <summary>
		/// WeekData, MonthData and DayData expose the cell data last built. Each stays null until
		/// its view has been shown.
		/// </summary>
		public DayCellData[] WeekData
		{
			get
			{
				return this.cells_w;
			}
		}

		public MonthCellData[] MonthData
		{
			get
			{
				return this.cells_m;
			}
		}

		public DayCellData DayData
		{
			get
			{
				return this.cells_d;
			}
		}

		bool isChecking;
		/// <summary>
		/// Rendered image of the current view. Month is 800x700, week 600x700, and day is 800 wide
		/// with 20 px per row plus a header row.
		/// </summary>
		Bitmap bmp;
		#region [RectangleList]
		/// <summary>
		/// Hit-test record holding a rectangle in bitmap coordinates and the item drawn there. The
		/// item is a ScheduleData, or a List&lt;ScheduleData&gt; for a month overflow box.
		/// </summary>
		class RectangleData
		{
			public Rectangle rect;
			public object data;
		}
		/// <summary>
		/// Replaced by every non-printing draw. Searches run from last to first, so the item drawn
		/// last wins where rectangles overlap.
		/// </summary>
		RectangleData[] rectlist;
		#endregion
		DayCellData[] cells_w;
		MonthCellData[] cells_m;
		DayCellData cells_d;

		/// <summary>
		/// schedule_pt is the mouse-down point used for drag scrolling. schedule_target is the item
		/// found under it.
		/// </summary>
		Point schedule_pt = new Point();
		object schedule_target;
		/// <summary>
		/// clicktime runs for one double-click interval after a left press on an entry. upcount
		/// counts the mouse-ups in that window, which tells a click from a double click.
		/// </summary>
		Timer clicktime;
		int upcount=0;

		/// <summary>
		/// Borderless popup that shows an entry's body text. It is closed on the next press, on a
		/// drag, or by clicking it.
		/// </summary>
		Form maintextform = null;

		/// <summary>
		/// Rebuilds the bitmap for the checked view. With forceupdate false the cached cell data is
		/// reused and only repainted, as after a colour change; it is queried again only if it is
		/// still null.
		/// </summary>
		private void CreateSchedular(bool forceupdate)
		{
			if(bmp!=null)
				bmp.Dispose();
			if(tsBtnMonth.Checked)
			{
				bmp = new Bitmap(800, 700);
				Graphics g = Graphics.FromImage(bmp);
				g.Clear(Color.White);
				if(forceupdate || (this.cells_m==null))
					this.cells_m = CreateMonthSchedular(tsdate.Value);
				DrawMonthSchedular(false, g, bmp.Width, bmp.Height);
				g.Dispose();
			}
			else if(tsBtnWeek.Checked)
			{
				bmp = new Bitmap(600, 700);
				Graphics g = Graphics.FromImage(bmp);
				g.Clear(Color.White);
				if(forceupdate || (this.cells_w==null))
					this.cells_w = CreateWeekSchedular(tsdate.Value);
				DrawWeekSchedular(false, g, bmp.Width, bmp.Height);
				g.Dispose();
			}
			else if(tsBtnDay.Checked)
			{
				// Day view queries first because the bitmap height depends on the entry count.
				// Three entries give (3+1)*20 = 80 px, with the top row for hour labels.
				if(forceupdate || (this.cells_d==null))
					this.cells_d = CreateDaySchedular(tsdate.Value);
				bmp = new Bitmap(800, (this.cells_d.list.Count+1)*20);
				Graphics g = Graphics.FromImage(bmp);
				g.Clear(Color.White);
				DrawDaySchedular(false, g, bmp.Width, bmp.Height, 0, this.cells_d.list.Count);
				g.Dispose();
			}
			else
			{
				return;
			}
			// The picture box is sized to the bitmap plus both margins, 20 px each way, which
			// OnPctPaint relies on when it places the image.
			pctSchedular.Size = new Size(bmp.Width+margin.Size.Width, bmp.Height+margin.Size.Height);
			UpdateDateLabel();
			pctSchedular.Invalidate();
		}

		private void OnPctPaint(object sender, PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			if(bmp!=null)
			{
				// The image is aligned to the bottom: y = box height - bitmap height - 10. Because
				// the box is 20 px taller than the bitmap, this comes to 10, the top margin.
				g.DrawImage(bmp,
					new Rectangle(margin.Left, pctSchedular.ClientSize.Height - bmp.Height - margin.Top, bmp.Width, bmp.Height),
					new Rectangle(0,0,bmp.Width, bmp.Height),
					GraphicsUnit.Pixel);
			}
		}

		/// <summary>
		/// Builds the SELECT column list, "ID" followed by each column mapped to a schedule role in
		/// dictionary order. The mapping is returned too, so row keys can later be tied back to
		/// their roles.
		/// </summary>
		private void GetAttrData(out Dictionary<DBAttrType, string> ap, out string attr)
		{
			ap = table.GetAttributedParts(DBAttrType.Schedule);
			StringBuilder sb = new StringBuilder("ID");
			foreach(var kp in ap)
			{
				sb.Append(",");
				sb.Append(kp.Value);
			}
			attr = sb.ToString();
		}

		/// <summary>
		/// Returns a query for the entries that overlap the days from date to date+range. It
		/// compares as DATE values and falls back to the start column when there is no EndDate
		/// column. With categorize, rows are ordered by category and then by start, so one
		/// category's entries sit together in day view.
		/// </summary>
		private string CreateDaysSQL(DateTime date, int range, bool categorize, out Dictionary<DBAttrType, string> ap)
		{
			string attr;
			GetAttrData(out ap, out attr);
			DateTime dt1 = date.Date;
			DateTime dt2 = dt1.AddDays(range);
			string cnd = (ap.ContainsKey(DBAttrType.EndDate))? ap[DBAttrType.EndDate] : ap[DBAttrType.Date];
			string cat = (categorize && ap.ContainsKey(DBAttrType.Category))? (ap[DBAttrType.Category]+",") : string.Empty;
			// The three OR clauses are: the start lies in the range, the end lies in the range, or
			// the entry spans the whole range. For a week, dt1 is the Sunday and dt2 the following
			// Sunday.
			return string.Format("SELECT {0} FROM {1} " +
				"WHERE ({3} < CAST('{2}' AS DATE) AND {3} >= CAST('{4}' AS DATE)) OR " +
				"({5} > CAST('{4}' AS DATE) AND {5} <= CAST('{2}' AS DATE)) OR " +
				"({3} <= CAST('{4}' AS DATE) AND {5} >= CAST('{2}' AS DATE)) " +
				"ORDER BY {6}{3};", attr, table.TableName, 
				dt2.ToString(ymd), ap[DBAttrType.Date], dt1.ToString(ymd),
				cnd, cat);
		}

		/// <summary>
		/// Turns one result row into a ScheduleData. Columns are looked up by upper-cased name, and
		/// any that are missing are skipped. category_temp is shared across one query's rows so
		/// text categories get stable numbers.
		/// </summary>
		private ScheduleData CreateScheduleData(Hashtable h, Dictionary<DBAttrType, string> ap, Dictionary<string, int> category_temp)
		{
			ScheduleData data = new ScheduleData();
			foreach(var kp in ap)
			{
				// The ID is read inside the loop, so an empty ap leaves id at 0.
				data.id = (int)h["ID"];
				string key = kp.Value.ToUpper();
				if(!h.Contains(key))
					continue;
				switch(kp.Key)
				{
					case DBAttrType.Title:
						data.title = (string)h[key];
						break;
					case DBAttrType.Category:
						if(h[key] is int)
						{
							data.category = (int)h[key];
						}
						else
						{
							// Text categories are numbered from 1 in order of first appearance,
							// and null counts as the empty string. "Work", "Home", "Work" give 1,
							// 2, 1.
							string cat = h[key] as string;
							if(cat == null)
								cat = string.Empty;
							if(!category_temp.ContainsKey(cat))
								category_temp.Add(cat, category_temp.Count+1);
							data.category = category_temp[cat];
						}
						break;
					case DBAttrType.Date:
						if(h[key] == null)
							data.date1 = DateTime.MinValue;
						else
							data.date1 = (DateTime)h[key];
						break;
					case DBAttrType.EndDate:
						if(h[key] == null)
							data.date2 = DateTime.MinValue;
						else
							data.date2 = (DateTime)h[key];
						break;
				}
			}
			if(string.IsNullOrEmpty(data.title))
				data.title = data.id.ToString();
			// Entries stored with start after end are swapped. The swap is skipped when the end is
			// missing, so a missing end keeps its MinValue.
			if(data.date2 != DateTime.MinValue && data.date1 > data.date2)
			{
				DateTime dt = data.date1; data.date1=data.date2; data.date2=dt;
			}
			return data;
		}

		/// <summary>
		/// Draws "H:00" eight times in white, each offset one pixel in a different direction, then
		/// once in black on top. The result is outlined text that stays readable over grid lines.
		/// </summary>
		private void DrawTime(Graphics g, RectangleF rect, Font font, int tm)
		{
			StringFormat f = new StringFormat();
			f.Alignment = f.LineAlignment = StringAlignment.Center;
			f.FormatFlags |= StringFormatFlags.NoClip | StringFormatFlags.NoWrap;
			
			for(int i=0; i<9; i++)
			{
				float ofsx = 0;
				float ofsy = 0;
				switch(i)
				{
					case 0:
						ofsx=-1;
						ofsy=-1;
						break;
					case 1:
						ofsy=-1;
						break;
					case 2:
						ofsx=1;
						ofsy=-1;
						break;
					case 3:
						ofsx=-1;
						break;
					case 4:
						ofsx=1;
						break;
					case 5:
						ofsx=-1;
						ofsy=1;
						break;
					case 6:
						ofsy=1;
						break;
					case 7:
						ofsx=1;
						ofsy=1;
						break;
					case 8:
						break;
				}
				RectangleF r = rect;
				r.Offset(ofsx, ofsy);
				Brush brush = (i==8)? Brushes.Black : Brushes.White;
				g.DrawString(string.Format("{0}:00", tm), font, brush, r, f);
			}
		}

		/// <summary>
		/// Queries one day, ordered by category. Rows whose start equals their end are dropped, and
		/// that includes rows with both dates missing, since both are then MinValue.
		/// </summary>
		private DayCellData CreateDaySchedular(DateTime date)
		{
			DayCellData data = new DayCellData(date);
			Dictionary<DBAttrType, string> ap;
			string sql = CreateDaysSQL(date, 1, true, out ap);
			Dictionary<string, int> catlist = new Dictionary<string, int>();
			ScheduleData sdata;
			IFbResult result = null;
			try
			{
				result = table.IFirebird.ExecCommand(sql);
				foreach(Hashtable h in (IEnumerable)result)
				{
					sdata = CreateScheduleData(h, ap, catlist);
					// Only rows with different start and end get a row in the day grid.
					if(sdata.date1 != sdata.date2)
						data.list.Add(sdata);
				}
			}
			finally
			{
				if(result != null)
					result.Close();
			}
			return data;
		}

		/// <summary>
		/// Row 0 holds the hour labels, and each following row shows one entry, from entry
		/// start_pos through at most count rows. The title column takes width/8 and the rest is
		/// split into 24 hours. For width 800, topwidth is 100 and wofs is 700/24, about 29.17 px.
		/// </summary>
		public void DrawDaySchedular(bool printing, Graphics g, int width, int height, int start_pos, int count)
		{
			List<RectangleData> rects = new List<RectangleData>();
			g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
			float lineHeight = (float)height / (count+1);
			float topwidth = width / 8.0f;
			float wofs = (width - topwidth) / 24.0f;
			//時刻の描画
			Font font = new Font(FontFamily.GenericSansSerif, 100, GraphicsUnit.Pixel);
			SizeF s = g.MeasureString("00:00", font);
			font.Dispose();
			font = new Font(FontFamily.GenericSansSerif, (wofs*0.9f)*100/s.Width, GraphicsUnit.Pixel);
			int idx = 0;
			for(float x=topwidth; x<width; x+=wofs, idx++)
			{
				Color color;
				if(idx==0)	//0時
					color = Color.Black;
				else if(idx==12)	//12時
					color = Color.Gray;
				else
					color = Color.LightGray;
				Pen pen = new Pen(printing? color : ControlPaint.Light(color));
				g.DrawLine(pen, x, 0, x, height);
				pen.Dispose();
					
				// Lines are drawn at both ends, but labels are skipped at 0 and 24 because they
				// would fall on the frame.
				switch(idx)
				{
					case 0:		//0時
					case 24:	//24時
						continue;
				}
				RectangleF r = new RectangleF(x-wofs/2, 0, wofs, lineHeight);
				DrawTime(g, r, font, idx);
			}
			font.Dispose();
			//-------------------------
			//スケジュールの描画
			//-------------------------
			StringFormat sf = new StringFormat();
			sf.LineAlignment = StringAlignment.Center;
			sf.Alignment = StringAlignment.Near;
			sf.FormatFlags &= ~StringFormatFlags.NoClip;
			sf.FormatFlags |= StringFormatFlags.NoWrap;
			sf.Trimming = StringTrimming.Character;
			// Reads the day from the cells_d field rather than from a parameter, so the day data
			// must be built before this call.
			DateTime thisday = cells_d.date;
			DateTime nextday = thisday.Date.AddDays(1);
			idx=0;
			float yofs;
			float round = lineHeight*0.1f;
			float arc = lineHeight/2;
			float arcofs = arc/2;
			float font_size = Math.Max(lineHeight*0.6f, 1);
			font = new Font(FontFamily.GenericSansSerif, font_size, GraphicsUnit.Pixel);
			IEnumerator<ScheduleData> e = cells_d.list.GetEnumerator();
			// Skips entries before start_pos, so a caller can draw the list in slices of count
			// rows.
			for(int i=0;i<start_pos;i++)
			{
				if(!e.MoveNext())
					break;
			}
			SolidBrush strbrush = new SolidBrush(printing? Color.Black : ControlPaint.Light(Color.Black));
			// Row 0 is the header. Each later row takes the next entry, and the loop stops when
			// the entries run out or count rows have been drawn.
			for(yofs=0; yofs<height; yofs+=lineHeight)
			{
				if(idx>count)
					break;
				if(idx>0)
				{
					if(!e.MoveNext())
						break;
					ScheduleData dt = e.Current;
					//タイトルの描画
					RectangleF tr = new RectangleF(round, yofs+round, topwidth-round*2, lineHeight-round*2);
					g.DrawString(dt.title, font, strbrush, tr, sf);
					//描画するラインの計算
					bool usearcleft=false, usearcright=false, openEnd=false;
					float x1, x2;
					// An entry that began on an earlier day starts at the title column with a
					// square end. Otherwise x comes from the start time: 09:30 gives 100 +
					// 29.17*570/60, about 377.
					if(dt.date1 < thisday.Date)
					{
						x1 = topwidth;
					}
					else
					{
						x1 = topwidth + wofs*(dt.date1.Hour*60+dt.date1.Minute)/60;
						usearcleft = true;
					}
					// An entry with no end gets a four-hour bar that fades out to the right.
					if(dt.date2 == DateTime.MinValue)
					{
						x2 = x1+wofs*4;
						openEnd = true;
					}
					else if(dt.date2 > nextday)
					{
						x2 = width;
					}
					else
					{
						// The length counts from midnight when the entry began earlier, and from
						// the start otherwise. 09:30 to 11:00 is 90 minutes, or 1.5*wofs, about
						// 43.8 px.
						long tick;
						if(!usearcleft)
							tick = dt.date2.Ticks - thisday.Date.Ticks;
						else
							tick = dt.date2.Ticks - dt.date1.Ticks;
						tick /= TimeSpan.TicksPerMinute;
						x2 = x1 + wofs*tick/60;
						usearcright = true;
					}
					RectangleF line = RectangleF.FromLTRB(x1, yofs + round, x2, yofs+lineHeight-round);
					//イベントの長方形
					if(line.Width!=0)
					{
						// Category 0 gives -1 % 12 = -1, which is clamped to slot 0. Category 13
						// gives 12 % 12 = 0.
						int clrindex = (dt.category-1)%colors.Length;
						if(clrindex<0)
							clrindex=0;
						Color color2=colors[clrindex];
						if(!printing)
							color2 = ControlPaint.Light(color2);
						Color color=ControlPaint.Light(color2, 1.0f);
						Brush barBrush;
						Pen generalpen;
						if(openEnd)
						{
							// The open-ended fill is a path gradient that fades to transparent at
							// the right. Its outline pen fades from black to transparent over the
							// right half, following the blend.
							RectangleF rectbar = new RectangleF(x1, yofs, wofs*4, lineHeight);
							GraphicsPath rpath = new GraphicsPath();
							rpath.AddRectangle(rectbar);
							PathGradientBrush pb = new PathGradientBrush( new PointF[]{new PointF(rectbar.Left, rectbar.Top), new PointF(rectbar.Right, rectbar.Top), new PointF(rectbar.Right, rectbar.Bottom), new PointF(rectbar.Left, rectbar.Bottom)});
							pb.CenterColor = Color.Transparent;
							pb.SurroundColors = new Color[]{color, Color.FromArgb(0, color), Color.FromArgb(0, color2), color2};
							pb.CenterPoint = new PointF(rectbar.Right, rectbar.Top+rectbar.Height/2);
							barBrush = pb;
							rectbar.X -= 1;
							rectbar.Width += 2;
							LinearGradientBrush lp = new LinearGradientBrush(rectbar, Color.Black, Color.FromArgb(0, Color.Black), LinearGradientMode.Horizontal);
							Blend blnd = new Blend();
							blnd.Factors = new float[]{0, 0, 1};
							blnd.Positions = new float[]{0, 0.5f, 1};
							lp.Blend = blnd;
							generalpen = new Pen(lp);
						}
						else
						{
							RectangleF rectbar = new RectangleF(x1, yofs, line.Width, lineHeight);
							barBrush = new LinearGradientBrush(rectbar, color,color2, LinearGradientMode.Vertical);
							generalpen = new Pen(printing? Color.Black : ControlPaint.Light(Color.Black));
						}
						RectangleData stct = new RectangleData();
						stct.data = dt;
						stct.rect = Rectangle.Round(line);
						rects.Add(stct);
						//描画
						GraphicsPath path = new GraphicsPath();
						if(openEnd)
						{
							path.AddLine(line.Right, line.Bottom, line.Left+arcofs, line.Bottom);
						}
						else
						{
							path.AddLine(line.Right-arcofs, line.Bottom, line.Left+arcofs, line.Bottom);
						}
						if(usearcleft)
							path.AddArc(line.Left, line.Bottom-arc, arc, arc, 90, 90);
						else
						{
							path.AddLine(line.Left+arcofs, line.Bottom, line.Left, line.Bottom);
							path.AddLine(line.Left, line.Bottom, line.Left, line.Bottom-arcofs);
						}
						path.AddLine(line.Left, line.Bottom-arcofs, line.Left, line.Top+arcofs);
						if(usearcleft)
							path.AddArc(line.Left, line.Top, arc, arc, 180, 90);
						else
						{
							path.AddLine(line.Left, line.Top+arcofs, line.Left, line.Top);
							path.AddLine(line.Left, line.Top, line.Left+arcofs, line.Top);
						}
						if(openEnd)
						{
							path.AddLine(line.Left+arcofs, line.Top, line.Right, line.Top);
						}
						else
						{
							path.AddLine(line.Left+arcofs, line.Top, line.Right-arcofs, line.Top);
							if(usearcright)
							{
								path.AddArc(line.Right-arc, line.Top, arc, arc, -90, 90);
							}
							else
							{
								path.AddLine(line.Right-arcofs, line.Top, line.Right, line.Top);
								path.AddLine(line.Right, line.Top, line.Right, line.Top+arcofs);
							}
							path.AddLine(line.Right, line.Top+arcofs, line.Right, line.Bottom-arcofs);
							if(usearcright)
							{
								path.AddArc(line.Right-arc, line.Bottom-arc, arc, arc, 0, 90);
							}
							else
							{
								path.AddLine(line.Right, line.Bottom-arcofs, line.Right, line.Bottom);
								path.AddLine(line.Right, line.Bottom, line.Right-arcofs, line.Bottom);
							}
						}
						g.SmoothingMode = SmoothingMode.AntiAlias;
						g.FillPath(barBrush, path);
						g.DrawPath(generalpen, path);
						g.SmoothingMode = SmoothingMode.Default;
						barBrush.Dispose();
						generalpen.Dispose();
					}
				}
				g.DrawLine(Pens.Black, 0, yofs, width, yofs);
				idx++;
			}
			strbrush.Dispose();
			//枠
			Color framecolor = printing? Color.Black : ControlPaint.Light(Color.Black);
			Pen framepen = new Pen(framecolor);
			g.DrawRectangle(framepen, 0, 0, width-1, height-1);
			framepen.Dispose();
			// Only on-screen drawing replaces the hit rectangles. Printed layouts use different
			// sizes and would not match the picture box.
			if(!printing)
			{
				this.rectlist = rects.ToArray();
			}
		}
		/// <summary>
		/// 本日の含まれる週のスケジュールを作成します
		/// </summary>
		/// <param name="date"></param>
		/// <returns></returns>
		private DayCellData[] CreateWeekSchedular(DateTime date)
		{
			DayCellData[] cell_d = new DayCellData[7];
			//対象週の初めの日時に合わせる
			date = date.AddDays(-(int)(date.DayOfWeek));
			Dictionary<DBAttrType, string> ap;
			string sql = CreateDaysSQL(date, 7, false, out ap);
			for(int i=0; i<7; i++)	//0-6
			{
				cell_d[i] = new DayCellData(date);
				date = date.AddDays(1);
			}
			Dictionary<string, int> catlist = new Dictionary<string, int>();
			ScheduleData sdata;
			IFbResult result = null;
			try
			{
				result = table.IFirebird.ExecCommand(sql);
				foreach(Hashtable h in (IEnumerable)result)
				{
					sdata = CreateScheduleData(h, ap, catlist);
					// Zero-length entries are dropped, as in day view.
					if(!(sdata.date1 == sdata.date2))
					{
						int from, to;
						// An entry with only an end date is placed on that end's weekday.
						if(sdata.date1 == DateTime.MinValue)
						{	//終了日しかついていない・・・
							from = to = (int)sdata.date2.DayOfWeek;
						}
						else
						{
							// An entry that started before the week begins on Sunday. One with no
							// end stays on its start day.
							if(sdata.date1 < cell_d[0].date.Date)
								from = 0;
							else
								from = (int)sdata.date1.DayOfWeek;
							if(sdata.date2 == DateTime.MinValue)
							{
								to = from;
							}
							else
							{
								// The whole days between the week's Sunday and the end. The result
								// is capped at Saturday (6).
								long ticks = sdata.date2.Ticks - cell_d[0].date.Date.Ticks;
								// With Sunday 00:00 as the base, an end on Tuesday at 10:00 is 2
								// days and 10 hours, so to is 2. An end on Tuesday at 00:00 also
								// gives 2, and the draw then skips it on Tuesday.
								ticks/=TimeSpan.TicksPerDay;
								to = (int)ticks;
								if(to>6)
									to = 6;
							}
						}
						for(int pos=from; pos<=to; pos++)
						{
							cell_d[pos].list.Add(sdata);
						}
					}
				}
			}
			finally
			{
				if(result != null)
					result.Close();
			}
			return cell_d;
		}
		/// <summary>
		/// A top strip of height/30 holds the day headers and a left column of width/14 holds the
		/// hours. There are seven day columns and 24 hour rows. At 600x700 that is 23, about 42.9,
		/// about 79.6 and about 28.2 px.
		/// </summary>
		public void DrawWeekSchedular(bool printing, Graphics g, int width, int height)
		{
			List<RectangleData> rects = new List<RectangleData>();
			g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
			int topHeight = height/30;			//曜日
			float leftwidth = width/14.0f;		//時刻
			float barwidth = (width-leftwidth)/7;	//バー
			float lineheight = (height-topHeight)/24.0f;	//時刻の間隔
			string[] weekname = Properties.Resources.strWeekName.Split(',');
			//-------------------------
			//時刻の描画
			//-------------------------
			int idx=0;
			Color fontcolor;
			StringFormat format = new StringFormat();
			format.Alignment = StringAlignment.Center;
			format.LineAlignment = StringAlignment.Center;
			format.FormatFlags |= StringFormatFlags.NoClip;
			Font font = new Font(FontFamily.GenericSansSerif, 100.0f, GraphicsUnit.Pixel);
			// Measures the first day's header at 100 px. The header font is later scaled from this
			// so the text fits a column.
			SizeF s1 = g.MeasureString(string.Format("{0}({1})", cells_w[idx].date.ToString("d"), weekname[idx]), font);
			SizeF s2 = g.MeasureString("00:00", font);
			font.Dispose();
			// The hour font fills 80% of the left column and is never smaller than 1 px.
			float fnsz = Math.Max(leftwidth*0.8f*100/s2.Width, 1);
			font = new Font(FontFamily.GenericSansSerif, fnsz, GraphicsUnit.Pixel);
			StringFormat sffn = new StringFormat();
			sffn.Alignment = StringAlignment.Far;
			sffn.LineAlignment = StringAlignment.Center;
			sffn.FormatFlags |= StringFormatFlags.NoClip;
			int hournum=0;
			for(float y=topHeight; y<height; y+=lineheight)
			{
				hournum++;
				if(hournum==1)	//0時
					fontcolor = Color.Black;
				else if(hournum==13)	//12時
					fontcolor = Color.Gray;
				else
					fontcolor = Color.LightGray;
				if(!printing )
					fontcolor = ControlPaint.Light(fontcolor);
				Pen pen = new Pen(fontcolor);
				g.DrawLine(pen, 0, y, width, y);
				pen.Dispose();

				switch(hournum)
				{
					case 1:
					case 25:
						continue;
				}
				// A zero-height rectangle on the hour line, grown by half a row each way and
				// narrowed by 10% each side, centres the label on the line.
				RectangleF r = new RectangleF(0, y, leftwidth, 0);
				r.Inflate(-leftwidth*0.1f, lineheight/2);
				DrawTime(g, r, font, hournum-1);
			}
			//-------------------------
			//日付の描画
			//-------------------------
			int[] rectleft = new int[7];
			font.Dispose();
			font = new Font(FontFamily.GenericSansSerif, barwidth*100/s1.Width-1, GraphicsUnit.Pixel);
			float x = leftwidth;
			Rectangle rect;
			LinearGradientBrush brush;
			// Draws the headers, Sunday red and Saturday blue. It records each next column's
			// rounded left edge in rectleft, so bars end where the next column starts; the last
			// column ends at width.
			while(x < width-0.5f)
			{
				if(idx==0)	//日
					fontcolor = Color.Red;
				else if(idx==6)	//土
					fontcolor = Color.Blue;
				else	//平日
					fontcolor = Color.Gray;
				if(!printing)
					fontcolor = ControlPaint.Light(fontcolor);
				rect = new Rectangle((int)(x+.5f), 0, (int)barwidth+1, topHeight);
				brush = new LinearGradientBrush(new Point(0, 0), new Point(0, topHeight), ControlPaint.Light(fontcolor, 1.0f), fontcolor);
				g.FillRectangle(brush, rect);
				rect.Inflate(-2,-2);
				g.DrawString(string.Format("{0}({1})", cells_w[idx].date.ToString("d"), weekname[idx]), font, Brushes.White, rect, format);
				brush.Dispose();
				if(idx>0)
				{
					rectleft[idx-1] = (int)(x+.5f);
				}
				g.DrawLine(Pens.Black, x, 0, x, height);
				idx++;
				x += barwidth;
			}
			rectleft[6] = width;
			font.Dispose();
			//-------------------------
			//スケジュールの描画
			//-------------------------
			g.SmoothingMode = SmoothingMode.AntiAlias;
			g.SetClip(new Rectangle(0,0,width,height));
			font = new Font(FontFamily.GenericSansSerif, lineheight/2.2f, GraphicsUnit.Pixel);
			//文字の描画設定
			StringFormat formatfn = new StringFormat();
			formatfn.Alignment = StringAlignment.Near;
			formatfn.LineAlignment = StringAlignment.Near;
			formatfn.FormatFlags &= ~StringFormatFlags.NoClip;	//範囲外は描かない
			formatfn.FormatFlags &= ~StringFormatFlags.NoWrap;	//折り返して描く
			formatfn.FormatFlags |= StringFormatFlags.LineLimit;	//行に合わせて描く
			formatfn.Trimming = StringTrimming.EllipsisCharacter;	//はみ出したら(...)で省略

			float round = lineheight/2.0f;
			float arc = round/2.0f;
			for(int cell_idx=0; cell_idx<7; cell_idx++)
			{
				DayCellData cell = cells_w[cell_idx];
				if(cell.list.Count == 0)
					continue;
				RectangleF cell_rect = new RectangleF(leftwidth+cell_idx*barwidth, topHeight, barwidth+0.5f, height-topHeight);
				DateTime thisday = cell.date.Date;
				DateTime nextday = thisday.AddDays(1);
				float prev;
				foreach(ScheduleData data in cell.list)
				{
					bool left, right, openEnd;	//角丸
					// An entry ending exactly at this day's midnight ended before the day began
					// and is not drawn in this cell.
					if(data.date2 == cell.date.Date)	//終了日と同じ
					{
						continue;
					}
					// An entry that began on an earlier day starts at the column top with a square
					// corner. Otherwise the start time sets the top: 09:30 gives 23 + 570*28.2/60,
					// about 290.9.
					if(data.date1 < cell.date.Date)
					{
						prev = cell_rect.Top;
						left = false;
						openEnd = false;
					}
					else
					{
						prev = cell_rect.Top + (data.date1.Hour*60+data.date1.Minute)*lineheight/60.0f;
						left = true;
						openEnd = true;
					}
					float after;
					// An entry with no end gets a two-hour fading bar. openEnd stays true only in
					// this branch, because every later branch resets it.
					if(data.date2 == DateTime.MinValue)
					{
						after = prev + 2*lineheight;
						right = false;
						openEnd = true;
					}
					else if(data.date2 > nextday)
					{
						after = cell_rect.Bottom;
						right = false;
						openEnd = false;
					}
					else if(data.date2 == nextday)
					{
						after = cell_rect.Bottom;
						right = true;
						openEnd = false;
					}
					else
					{
						long ticks = data.date2.Ticks - data.date1.Ticks;
						int m = (int)(ticks / TimeSpan.TicksPerMinute);
						// When the entry began on an earlier day, only the end's time of day
						// counts. If that time is midnight, nothing is drawn.
						if(!left)
						{
							m = data.date2.Hour*60 + data.date2.Minute;
							if(m==0)
								continue;
						}
						else if(m == 0)
							continue;
						// A 90-minute entry gives a bar 1.5 rows tall.
						after = prev + (m/60.0f)*lineheight;
						right=true;
						openEnd = false;
					}
					rect = Rectangle.Round(RectangleF.FromLTRB(cell_rect.Left, prev, rectleft[cell_idx], after));
					//バーの描画
					int clrindex = (data.category-1)%colors.Length;
					if(clrindex<0)
						clrindex = 0;
					Color color2 = colors[clrindex];
					Color color = ControlPaint.Light(color2, 1.0f);
					Brush barbrush;
					Pen barpen;
					if(openEnd)
					{
						Rectangle r = rect;
						r.Y-=1;
						r.Height+=2;
						Blend blnd = new Blend();
						blnd.Factors = new float[]{0, 0, 1};
						blnd.Positions = new float[]{0, 0.5f, 1};
						// Blend factors 0, 0, 1 at positions 0, 0.5, 1 keep the full colour over
						// the top half. The colour then fades to transparent toward the bottom.
						LinearGradientBrush bh = new LinearGradientBrush(r, color, color2, LinearGradientMode.Vertical);
						bh.Blend = blnd;
						bh.LinearColors = new Color[]{color2, Color.FromArgb(0, color2)};
						Color c1=printing? Color.Black : ControlPaint.Light(Color.Black);
						Color c2=Color.FromArgb(0, c1);
						LinearGradientBrush p = new LinearGradientBrush(r, c1, c2, LinearGradientMode.Vertical);
						barpen = new Pen(p, 1);
						p.Dispose();
						barbrush = bh;
					}
					else
					{
						barpen = new Pen(printing? Color.Black : ControlPaint.Light(Color.Black));
						barbrush = new LinearGradientBrush(rect, color, color2, LinearGradientMode.Vertical);
					}
					RectangleData stct = new RectangleData();
					stct.rect = rect;
					stct.data = data;
					rects.Add(stct);
					//描画
					GraphicsPath path = new GraphicsPath();
					if(openEnd)
					{
						path.AddLine(rect.Left, rect.Bottom, rect.Left, rect.Top-arc);
					}
					else
					{
						if(right)
							path.AddArc(rect.Left, rect.Bottom-round, round, round, 90, 90);
						else
						{
							path.AddLine(rect.Left-arc, rect.Bottom, rect.Left, rect.Bottom);
							path.AddLine(rect.Left, rect.Bottom, rect.Left, rect.Bottom-arc);
						}
						path.AddLine(rect.Left, rect.Bottom-arc, rect.Left, rect.Top-arc);
					}
					if(left)
						path.AddArc(rect.Left, rect.Top, round, round, 180, 90);
					else
					{	//前が週を超えている
						path.AddLine(rect.Left, rect.Top+arc, rect.Left, rect.Top);
						path.AddLine(rect.Left, rect.Top, rect.Left+arc, rect.Top);
					}
					path.AddLine(rect.Left+arc, rect.Top, rect.Right-arc, rect.Top);
					if(left)
						path.AddArc(rect.Right-round, rect.Top, round, round, -90, 90);
					else
					{
						path.AddLine(rect.Right-arc, rect.Top, rect.Right, rect.Top);
						path.AddLine(rect.Right, rect.Top, rect.Right, rect.Top+arc);
					}
					if(openEnd)
					{
						path.AddLine(rect.Right, rect.Top+arc, rect.Right, rect.Bottom);
					}
					else
					{
						if(right)
							path.AddArc(rect.Right-round, rect.Bottom-round, round, round, 0, 90);
						else
						{
							path.AddLine(rect.Right, rect.Bottom-arc, rect.Right, rect.Bottom);
							path.AddLine(rect.Right, rect.Bottom, rect.Right-arc, rect.Bottom);
						}
						path.AddLine(rect.Right-arc, rect.Bottom, rect.Left+arc, rect.Bottom);
					}
					
					g.FillPath(barbrush, path);
					g.DrawPath(barpen, path);
					// The title is inset by a twentieth of the column width and clipped to the
					// bar, with an ellipsis when it does not fit.
					rect.Inflate(-(int)(barwidth/20), -(int)(barwidth/20));
					SolidBrush strbrush = new SolidBrush(printing? Color.Black : ControlPaint.Light(Color.Black));
					g.DrawString(data.title, font, strbrush, rect, formatfn);
					strbrush.Dispose();
					//開放
					barbrush.Dispose();
					barpen.Dispose();
				}
			}
			g.ResetClip();
			g.SmoothingMode = SmoothingMode.None;
			font.Dispose();
			{
				Pen framepen = new Pen(printing? Color.Black : ControlPaint.Light(Color.Black));
				g.DrawRectangle(framepen, 0, 0, width-1, height-1);
				framepen.Dispose();
			}
			if(!printing)
			{
				this.rectlist = rects.ToArray();
			}
		}
		/// <summary>
		/// 各月のスケジュールを本日に合わせて作成します
		/// </summary>
		/// <param name="date"></param>
		/// <returns></returns>
		private MonthCellData[] CreateMonthSchedular(DateTime date)
		{
			Dictionary<DBAttrType, string> ap;
			string attr;
			GetAttrData(out ap, out attr);
			// Filter on year and month together (year*12+month): the start must be no later than
			// the shown month. The same test with >= applies to the end date when that column
			// exists; an empty end date counts as the start date, as below.
			string sql = string.Format("SELECT {0} FROM {1} WHERE (EXTRACT({2} FROM {3})*12 + EXTRACT({5} FROM {3}) <= {4}*12 + {6})",
				attr, table.TableName, YEAR, ap[DBAttrType.Date], date.Year, MONTH, date.Month);
			if(ap.ContainsKey(DBAttrType.EndDate))
				sql += string.Format(" AND (EXTRACT({0} FROM COALESCE({1},{5}))*12 + EXTRACT({3} FROM COALESCE({1},{5})) >= {2}*12 + {4})",
				YEAR, ap[DBAttrType.EndDate], date.Year, MONTH, date.Month, ap[DBAttrType.Date]);
			sql += string.Format(" ORDER BY {0};", ap[DBAttrType.Date]);
			// The grid is laid out from the picker value, while date is used only in the query.
			DateTime mon = this.tsdate.Value;
			// The week count is the row of the last day plus one. For a 31-day month starting on a
			// Wednesday, (31+3-1)/7 = 4, so 5 weeks and 35 cells.
			int weekcount = GetWeekIndex(GetLastDay(mon))+1;
			MonthCellData[] mdata = new MonthCellData[weekcount * 7];
			//月初めの週を週末に合わせて計算
			mon = new DateTime(mon.Year, mon.Month, 1);
			// The first cell is the Sunday on or before the 1st.
			mon = mon.AddDays(-(int)(mon.DayOfWeek));
			DateTime fromdate = mon;
			for(int i=0; i<mdata.Length; i++)
			{
				mdata[i] = new MonthCellData();
				mdata[i].date = mon;
				mon = mon.AddDays(1);
			}
			DateTime todate = mon.AddDays(-1);
			TimeSpan ofs = todate - fromdate;
			int maxdays = ofs.Days;
			Dictionary<string, int> catdic = new Dictionary<string, int>();
			IFbResult result = null;
			try
			{
				result = table.IFirebird.ExecCommand(sql);
				foreach(Hashtable h in (IEnumerable)result)
				{
					ScheduleData sdata = CreateScheduleData(h, ap, catdic);
					// An entry with no end covers only its start day.
					if(sdata.date2 == DateTime.MinValue)
						sdata.date2 = sdata.date1;
					TimeSpan from = (sdata.date1 - fromdate);
					TimeSpan to = (sdata.date2 - fromdate);
					// Spans are clamped to the grid: starts before the first cell go to cell 0,
					// and ends past the last cell go to the last one.
					if(from.Days < 0)
						from = TimeSpan.Zero;
					if(to.Days > maxdays)
						to = ofs;
					int scCount = 0;
					int resFrom = 0;
					// The first cell of the span picks the lowest free row, and resFrom keeps that
					// row for the rest of the span so the bar stays level. Once a later cell is
					// full, every remaining day of the entry goes to overflow.
					for(int pos = from.Days; pos<=to.Days; pos++)
					{
						if(resFrom!=-1)
						{
							scCount = 0;
							// A cell with rows 0 to 3 taken and row 4 empty, with no overflow yet,
							// gives scCount 4. Row 4 counts as free only while extradata is empty.
							while(scCount < 5)
							{
								if(mdata[pos].regular[scCount] == null && (scCount < 4 || mdata[pos].extradata.Count == 0))
									break;
								scCount++;
							}
						}
						if(scCount==5 || resFrom==-1)
						{
							resFrom = -1;
							// When the first overflow arrives, the entry in the fifth row moves to
							// extradata as well. Row 4 then shows the "other" count instead of
							// a bar, and no later entry takes it.
							if(mdata[pos].extradata.Count == 0 && mdata[pos].regular[4]!=null)
							{
								mdata[pos].extradata.Add(mdata[pos].regular[4]);
								mdata[pos].regular[4] = null;
							}
							mdata[pos].extradata.Add(sdata);
							continue;
						}
						if(pos == from.Days)
							resFrom = scCount;
						mdata[pos].regular[resFrom] = sdata;
					}
				}
			}
			finally
			{
				if(result != null)
					result.Close();
			}
			return mdata;
		}
		/// <summary>
		/// A header strip of height/30 sits above seven columns, and the rest is split into six
		/// week rows whatever the week count. Each row holds a day number and five bar rows of
		/// barheight/6. At 800x700: 23, about 114.3, about 112.8 and 18 px.
		/// </summary>
		public void DrawMonthSchedular(bool printing, Graphics g, int width, int height)
		{
			List<RectangleData> rects = new List<RectangleData>();
			g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
			int weeks = cells_m.Length/7;
			int topHeight = Math.Max(height/30, 1);		//曜日
			double barwidth = width/7.0;	//バー
			double barheight = (height-topHeight)/6.0;	//時刻の間隔
			string[] weekname = Properties.Resources.strWeekName.Split(',');
			//-------------------------
			//曜日
			//-------------------------
			int idx=0;
			Color fontcolor;
			using(Font font = new Font(FontFamily.GenericSansSerif, topHeight-4, GraphicsUnit.Pixel))
			{
				StringFormat format = new StringFormat();
				format.Alignment = StringAlignment.Center;
				format.LineAlignment = StringAlignment.Center;
				format.FormatFlags |= StringFormatFlags.NoClip;
				format.FormatFlags &= ~StringFormatFlags.LineLimit;
				for(double x=0; x<width-0.5; x+=barwidth)
				{
					if(idx==0)	//日
						fontcolor = Color.Red;
					else if(idx==6)	//土
						fontcolor = Color.Blue;
					else	//平日
						fontcolor = Color.Gray;
					if(!printing)
						fontcolor = ControlPaint.Light(fontcolor);
					Rectangle rect = new Rectangle((int)x, 0, (int)barwidth+1, topHeight);
					LinearGradientBrush brush = new LinearGradientBrush(new Point(0, 0), new Point(0, topHeight), ControlPaint.Light(fontcolor, 1.0f), fontcolor);
					g.FillRectangle(brush, rect);
					rect.Inflate(-2,-2);
					g.DrawString(weekname[idx], font, Brushes.White, rect, format);
					brush.Dispose();
					idx++;
				}
			}
			Pen pen;
			if(!printing)
				pen = new Pen(ControlPaint.Light(Color.Black), 1.0f);
			else
				pen = new Pen(Color.Black, 1.0f);
			g.DrawRectangle(pen, 0, 0, width-1, height-1);
			double y = topHeight;
			// Horizontal lines are drawn every barheight, and the vertical lines are redrawn for
			// each row.
			while(y < topHeight+height)
			{
				g.DrawLine(pen, 0, (int)y, width, (int)y);
				double x=0;
				while(x < width)
				{
					g.DrawLine(pen, (int)x, 0, (int)x, height);
					x += barwidth;
				}
				y += barheight;
			}
			pen.Dispose();
			//-------------------------
			//数字とスケジュールの描画
			//-------------------------
			int mdate = cells_m[cells_m.Length/2].date.Month;
			SolidBrush brushfn = new SolidBrush(printing? Color.Black : ControlPaint.Light(Color.Black));
			// bcount and round size the corner arcs from the bar height. A bar height of 18 gives
			// 6 and 3.
			int count = (int)(barheight/6.0);
			int bcount=count/3;
			int round = bcount/2;
			Font fnt1 = new Font(FontFamily.GenericSansSerif, Math.Max(count*.8f, 1), GraphicsUnit.Pixel);
			Font fnt2 = new Font(FontFamily.GenericSansSerif, Math.Max(count*.6f, 1), GraphicsUnit.Pixel);
			int ofs = (int)(count*0.1f);
			StringFormat sf = new StringFormat();
			sf.Alignment = StringAlignment.Near;
			sf.LineAlignment = StringAlignment.Center;
			sf.Trimming = StringTrimming.EllipsisCharacter;
			sf.FormatFlags |= StringFormatFlags.NoWrap;

			for(int week=0; week<weeks; week++)
			{
				for(idx=0; idx<7; idx++)
				{
					MonthCellData celldata = cells_m[week*7+idx];
					Color color = (celldata.date.Month!=mdate)? Color.Gray:Color.Black;
					if(!printing)
						color = ControlPaint.Light(color);
					SolidBrush brush = new SolidBrush(color);
					g.DrawString(celldata.date.Day.ToString(), fnt1, brush, (int)(idx*barwidth)+1, 1+(int)(week*barheight)+topHeight);
					brush.Dispose();
				}
				// For each of the five bar rows the week is scanned left to right. A bar opens
				// where the entry starts or at Sunday and closes where it ends or at Saturday, so
				// one bar covers several cells.
				for(int bar=0; bar<5; bar++)
				{
					idx=0;
					bool leftSquare = false, rightSquare = false;
					RectangleF brect=RectangleF.Empty;
					while(idx<7)
					{
						MonthCellData celldata = cells_m[week*7 + idx];
						// Cells with overflow show a grey "other" box in the last row. Its hit
						// data is the whole list, which the right-click handler turns into a menu.
						if(bar==4 && celldata.extradata.Count>0)	//最後の1行
						{
							Rectangle rect = new Rectangle((int)(idx*barwidth+barwidth*0.2), (int)(week*barheight+(topHeight+(bar+1)*count)+0.5f), (int)(barwidth*0.8), count);
							rect.Inflate(0,-1);
							GraphicsPath path = new GraphicsPath();
							path.AddArc(rect.X, rect.Y, bcount, bcount, 180, 90);
							path.AddLine(rect.X+round, rect.Y, rect.Right-round, rect.Y);
							path.AddArc(rect.Right-bcount, rect.Y, bcount, bcount, -90, 90);
							path.AddLine(rect.Right, rect.Y+round, rect.Right, rect.Bottom-round);
							path.AddArc(rect.Right-bcount, rect.Bottom-bcount, bcount, bcount, 0, 90);
							path.AddLine(rect.Right-round, rect.Bottom, rect.Left+round, rect.Bottom);
							path.AddArc(rect.Left, rect.Bottom-bcount, bcount, bcount, 90, 90);
							path.AddLine(rect.Left, rect.Bottom-round, rect.Left, rect.Top+round);
							g.FillPath(Brushes.Silver, path);
							Color c1 = printing? Color.Black : ControlPaint.Light(Color.Black);
							Pen bar1 = new Pen(c1);
							g.DrawPath(bar1, path);
							bar1.Dispose();
							StringFormat sfn = new StringFormat();
							sfn.Alignment = StringAlignment.Center;
							g.DrawString(string.Format(Properties.Resources.strOther, celldata.extradata.Count),
								fnt2, brushfn, rect, sfn);
							RectangleData s = new RectangleData();
							s.rect = rect;
							s.data = celldata.extradata;
							rects.Add(s);
							idx++;
						}
						else
						{
							if(celldata.regular[bar] == null)
							{
								idx++;
								continue;
							}
							ScheduleData dData = celldata.regular[bar];
							if(dData.date1.Date == celldata.date || idx==0)
							{
								// A square left end marks an entry that continues from the
								// previous week.
								if(idx == 0 && dData.date1.Date!=celldata.date)
									leftSquare = true;
								else
									leftSquare = false;
								brect = new RectangleF(idx*(float)barwidth, week*(float)barheight+(topHeight+(bar+1)*count), (float)barwidth, count);
							}
							if(dData.date2.Date == celldata.date || idx==6)
							{
								// If no start was seen in this row, the bar starts one cell right
								// of the nearest cell to the left whose fifth row holds a
								// different entry.
								if(brect.IsEmpty)
								{
									leftSquare = true;
									int i;
									for(i = idx; i>=0; i--)
									{
										if(cells_m[week*7 + i].regular[4] != dData)
										{
											i++;
											brect = new RectangleF(i*(float)barwidth, week*(float)barheight+(topHeight+(bar+1)*count), (float)barwidth, count);
											break;
										}
									}
								}
								// A square right end marks an entry that continues into the next
								// week.
								if(idx == 6 && dData.date2.Date!=celldata.date)
									rightSquare = true;
								else
									rightSquare = false;
								// The bar stretches to one pixel short of this cell's right edge.
								brect.Width = (idx+1)*(float)barwidth-brect.X-1;
								Rectangle bh = Rectangle.Round(brect);
								bh.Inflate(0, -1);
								GraphicsPath path = new GraphicsPath();
								if(leftSquare)
								{
									path.AddLine(bh.Left+round, bh.Bottom, bh.Left, bh.Bottom);
									path.AddLine(bh.Left, bh.Bottom, bh.Left, bh.Top);
									path.AddLine(bh.Left, bh.Top, bh.Left+round, bh.Top);
								}
								else
								{
									path.AddArc(bh.Left, bh.Bottom-bcount, bcount, bcount, 90, 90);
									path.AddLine(bh.Left, bh.Bottom-round, bh.Left, bh.Top+round);
									path.AddArc(bh.Left, bh.Top, bcount, bcount, 180, 90);
								}
								path.AddLine(bh.Left+round, bh.Top, bh.Right-round, bh.Top);
								if(rightSquare)
								{
									path.AddLine(bh.Right-round, bh.Top, bh.Right, bh.Top);
									path.AddLine(bh.Right, bh.Top, bh.Right, bh.Bottom);
									path.AddLine(bh.Right, bh.Bottom, bh.Right-round, bh.Bottom);
								}
								else
								{
									path.AddArc(bh.Right-bcount, bh.Top, bcount, bcount, -90, 90);
									path.AddLine(bh.Right, bh.Top+round, bh.Right, bh.Bottom-round);
									path.AddArc(bh.Right-bcount, bh.Bottom-bcount, bcount, bcount, 0, 90);
								}
								path.AddLine(bh.Right-round, bh.Bottom, bh.Left+round, bh.Bottom);
								g.SmoothingMode = SmoothingMode.AntiAlias;
								int clrindex = (dData.category-1)%colors.Length;
								if(clrindex<0)
									clrindex = 0;
								Color color2 = colors[clrindex];
								Color color = ControlPaint.Light(color2, 1.0f);
								LinearGradientBrush brushFill = new LinearGradientBrush(bh, color, color2, LinearGradientMode.Vertical);
								g.FillPath(brushFill, path);
								Pen bar2 = new Pen(printing? Color.Black : ControlPaint.Light(Color.Black));
								g.DrawPath(bar2, path);
								bar2.Dispose();
								brushFill.Dispose();
								RectangleData s = new RectangleData();
								s.rect = bh;
								s.data = celldata.regular[bar];
								rects.Add(s);
								bh.Offset(ofs, ofs);
								sf.Alignment = StringAlignment.Near;
								g.DrawString(dData.title, fnt2, brushfn, bh, sf);
							}
							idx++;
						}
					}
				}
			}
			brushfn.Dispose();
			fnt2.Dispose();
			fnt1.Dispose();
			if(!printing)
			{
				this.rectlist = rects.ToArray();
			}
		}

		/// <summary>
		/// Returns the zero-based week row of date in a Sunday-first grid of its month. If the 1st
		/// is a Wednesday (3), the 5th gives (5+3-1)/7 = 1.
		/// </summary>
		public static int GetWeekIndex(DateTime date)
		{
			DateTime dt1 = new DateTime(date.Year, date.Month, 1);
			return (date.Day + (int)dt1.DayOfWeek - 1) / 7;
		}

		/// <summary>
		/// Moves a month ahead, takes that month's 1st, and steps back one day. This way the day
		/// clamping of AddMonths never changes the result: a 31st in January still gives the 31st.
		/// </summary>
		public static DateTime GetLastDay(DateTime date)
		{
			date = date.AddMonths(1);
			date = new DateTime(date.Year, date.Month, 1);
			return date.AddDays(-1);
		}

		/// <summary>
		/// Centres the picture box when the panel is larger on an axis. Otherwise it puts the box
		/// at the panel's current scroll offset.
		/// </summary>
		private void OnPanelResized(object sender, EventArgs e)
		{
			if(bmp == null)
				return;
			if(panel.ClientSize.Width > pctSchedular.Width)
			{
				pctSchedular.Left = (panel.ClientSize.Width - pctSchedular.Width)/2;
			}
			else
			{
				pctSchedular.Left = -panel.HorizontalScroll.Value;
			}
			if(panel.ClientSize.Height > pctSchedular.Height)
			{
				pctSchedular.Top = (panel.ClientSize.Height - pctSchedular.Height)/2;
			}
			else
			{
				pctSchedular.Top = -panel.VerticalScroll.Value;
			}
			panel.ResumeLayout();
		}
		/// <summary>
		/// Moves the call to the label's thread when needed. The text is the year and month, the
		/// Sunday to Saturday range, or the long date, and it also becomes the tree node's caption
		/// after the plugin name.
		/// </summary>
		private void UpdateDateLabel()
		{
			if(lblDate.InvokeRequired)
			{
				lblDate.Invoke(new MethodInvoker(UpdateDateLabel));
				return;
			}
			string s = string.Empty;
			if(tsBtnMonth.Checked)
			{
				DateTime dt = tsdate.Value;
				s = dt.ToString("Y");
			}
			else if(tsBtnWeek.Checked)
			{
				DateTime dt = this.tsdate.Value;
				DateTime dt1 = dt.AddDays(-(int)(dt.DayOfWeek));
				DateTime dt2 = dt1.AddDays(6);
				s = dt1.ToString("d") + " - " + dt2.ToString("d");
			}
			else if(tsBtnDay.Checked)
			{
				s = tsdate.Value.ToString("D");
			}
			lblDate.Text = s;
			var node = this.Tag as TreeNode;
			if(node != null)
			{
				node.Text = Properties.Resources.strPluginName + "[" + s + "]";
			}
		}

		private void lblDate_Paint(object sender, PaintEventArgs e)
		{
			// Draws a separator line along the bottom of the date label across the form's width.
			e.Graphics.DrawLine(System.Drawing.SystemPens.ControlDark, 0, lblDate.Bottom-1, this.ClientSize.Width, lblDate.Bottom-1);
		}

		private void CloseMainTextForm()
		{
			if(this.maintextform != null)
			{
				this.maintextform.Close();
				this.maintextform = null;
			}
		}

		/// <summary>
		/// Recolours the palette slot of the category of the entry that was right-clicked, which
		/// changes every category sharing that slot. The view is redrawn without a new query.
		/// </summary>
		private void OnColorSelected(object sender, EventArgs e)
		{
			var ksel = (ColorSelectorControl)sender;
			var data = (ScheduleData)this.cmenu.Tag;
			int clrindex = (data.category-1)%colors.Length;
			if(clrindex<0)
				clrindex = 0;
			this.colors[clrindex] = ksel.SelectedColor;
			CreateSchedular(false);
			cmenu.Close();
		}

		/// <summary>
		/// The clicked item's Tag is the open form to send to. The entry comes from cmenu's Tag
		/// when the submenu sits in the shared menu, or from the entry item two levels up in an
		/// overflow menu.
		/// </summary>
		private void OnClickSendExistForm(object sender, EventArgs e)
		{
			var opt = (ToolStripItem)sender;
			var rform = opt.Tag as IReceiveCard;
			if(rform == null)
				return;
			ScheduleData sdata;
			if(opt.OwnerItem.Owner == this.cmenu)
			{
				sdata = opt.OwnerItem.Owner.Tag as ScheduleData;
			}
			else
			{
				sdata = opt.OwnerItem.OwnerItem.Tag as ScheduleData;
			}
			if(sdata==null)
				return;
			rform.ReceiveCard( new int[]{sdata.id} );
		}

		/// <summary>
		/// Rebuilds the submenu each time it opens. It keeps only the first "New" item, then adds
		/// every other open form of the plugin's form type found from this node. A separator goes
		/// after "New" when any were added.
		/// </summary>
		private void OnOpeningReciveForm(object sender, EventArgs e)
		{
			var itm = (ToolStripMenuItem)sender;
			var list = itm.DropDownItems;
			while(list.Count>1)
			{
				list.RemoveAt(1);
			}
			var rctypedesc = itm.Tag as IVVReceivable;
			Type rctype = rctypedesc.FormType;
			foreach(var rform in Schedular.util.EnumTarget<IReceiveCard>(this.Tag as TreeNode, true))
			{
				if(rform == this)
					continue;
				if(rform.GetType().Equals(rctype))
				{
					var i = list.Add(((Control)rform).Text);
					i.Click += OnClickSendExistForm;
					i.Tag = rform;
				}
			}
			if(list.Count>1)
				list.Insert(1, new ToolStripSeparator());
		}

		/// <summary>
		/// Creates a new form of the plugin under this node's parent and sends it the entry's ID
		/// when that form can receive cards.
		/// </summary>
		private void OnClickSendNewForm(object sender, EventArgs e)
		{
			var pnode = (this.Tag as TreeNode).Parent;
			var ctrl = (ToolStripMenuItem)sender;
			var plugin = ctrl.OwnerItem.Tag as IVVCardFormPlugin;
			if(plugin == null)
				return;
			ScheduleData sdata;
			if(ctrl.OwnerItem.Owner == this.cmenu)
			{
				sdata = ctrl.OwnerItem.Owner.Tag as ScheduleData;
			}
			else
			{
				sdata = ctrl.OwnerItem.OwnerItem.Tag as ScheduleData;
			}
			if(sdata==null)
				return;
			var form = Schedular.util.AppendNewPluginForm(this.table, pnode, plugin);
			if(form is IReceiveCard)
			{
				((IReceiveCard)form).ReceiveCard( new int[]{sdata.id} );
			}
		}

		private void pctSchedular_MouseDown(object sender, MouseEventArgs e)
		{
			CloseMainTextForm();
			schedule_target = null;
			schedule_pt = e.Location;
			Point pt = this.schedule_pt;
			pt.Offset(-margin.Left, -margin.Top);
			// Searches from the end so the item drawn last, which is on top, is the one picked.
			if(rectlist.Length > 0)
			{
				for(int i=rectlist.Length-1; i>=0; i--)
				{
					if(this.rectlist[i].rect.Contains(pt))
					{
						schedule_target = this.rectlist[i].data;
						break;
					}
				}
			}
			if(schedule_target != null)
			{
				// A right click on one entry reuses the shared menu with the entry in its Tag. A
				// right click on an overflow box builds a fresh menu with one item per entry, each
				// holding its own transfer submenus.
				if(e.Button == MouseButtons.Right)
				{
					if(schedule_target is ScheduleData)
					{
						cmenu.Tag = schedule_target;
						cmenu.Show(this.pctSchedular, e.Location);
					}
					else if(schedule_target is List<ScheduleData>)
					{
						ContextMenuStrip menu = new ContextMenuStrip();
						foreach(ScheduleData data in (List<ScheduleData>)schedule_target)
						{
							ToolStripMenuItem itm1 = new ToolStripMenuItem();
							if(string.IsNullOrEmpty(data.title))
								itm1.Text = data.id.ToString();
							else
								itm1.Text = data.title;
							itm1.Tag = data;
							ToolStripMenuItem tsmenu;
							ToolStripItem itm;
							foreach(var plugin in Schedular.util.EnumPlugins<IVVCardFormPlugin>())
							{
								if(plugin is IVVReceivable)
								{
									tsmenu = new ToolStripMenuItem(string.Format(Properties_MAIN.str_Transfer, plugin.PluginName));
									tsmenu.Tag = plugin;
									tsmenu.DropDownOpening += OnOpeningReciveForm;
									itm = tsmenu.DropDownItems.Add(Properties_MAIN.str_New);
									itm.Click += OnClickSendNewForm;
									itm1.DropDownItems.Add(tsmenu);
								}
							}
							menu.Items.Add(itm1);
						}
						menu.Show(this.pctSchedular, e.Location);
					}
				}
				else if(e.Button == MouseButtons.Left)
				{
					if(schedule_target is ScheduleData)
					{
						schedule_target = null;
						//ダブルクリック用
						if(this.clicktime == null)
						{
							upcount = 0;
							clicktime = new Timer();
							clicktime.Interval = SystemInformation.DoubleClickTime;
							clicktime.Tick += this.OnTickClickTimer;
							clicktime.Start();
						}
					}
				}
			}
			else
			{
				// A left press on empty space captures the mouse, which MouseMove turns into drag
				// scrolling.
				if(e.Button==MouseButtons.Left)
				{
					pctSchedular.Capture = true;
				}
				else
				{
					pctSchedular.Capture = false;
				}
			}
		}

		/// <summary>
		/// When the double-click interval ends, one mouse-up is handled as a click (the text popup)
		/// and two as a double click (the database form). Any other count is ignored.
		/// </summary>
		private void OnTickClickTimer(object sender, EventArgs e)
		{
			this.clicktime.Stop();
			this.clicktime.Dispose();
			this.clicktime = null;
			if(upcount==1)
				this.pctSchedular_Click(this.pctSchedular, e);
			else if(upcount==2)
				this.pctSchedular_DoubleClick(this.pctSchedular, e);
		}
		private void pctSchedular_MouseUp(object sender, MouseEventArgs e)
		{
			schedule_target = null;
			pctSchedular.Capture = false;
			pctSchedular.Cursor = Cursors.Default;
			upcount++;
		}

		/// <summary>
		/// While captured, an open popup is closed first. Otherwise the panel scrolls with the
		/// pointer: AutoScrollPosition returns negated offsets, so scroll offset 100 with the
		/// pointer 30 px above the press point gives 130.
		/// </summary>
		private void pctSchedular_MouseMove(object sender, MouseEventArgs e)
		{
			if(pctSchedular.Capture)
			{
				if(this.maintextform!=null)
				{
					this.maintextform.Close();
					this.maintextform = null;
					pctSchedular.Capture = false;
				}
				else if(schedule_target == null)
				{
					pctSchedular.Cursor = Cursors.SizeAll;
					Point pt = new Point(this.schedule_pt.X-e.X, this.schedule_pt.Y-e.Y);
					Point asp = panel.AutoScrollPosition;
					panel.AutoScrollPosition = new Point(pt.X-asp.X, pt.Y-asp.Y);
				}
			}
		}

		/// <summary>
		/// Looks up the plugin whose name matches the database form string, then takes the first
		/// open form of its type in the tree. Holding Ctrl, or finding none, creates a new one
		/// under this node's parent.
		/// </summary>
		private IReceiveCard FindDatabaseForm()
		{
			Type dbform=null;
			IVVCardFormPlugin dbplugin=null;
			foreach (IVVCardFormPlugin plugin in Schedular.util.EnumPlugins<IVVReceivable>())
			{
				if (plugin.PluginName == Properties_MAIN.str_DBForm)
				{
					dbform = ((IVVReceivable)plugin).FormType;
					dbplugin = plugin;
					break;
				}
			}
			IReceiveCard pform=null;
			foreach(IReceiveCard form in Schedular.util.EnumTarget<IReceiveCard>(this.Tag as TreeNode, true))
			{
				if(form.GetType() == dbform)
				{
					pform = form;
					break;
				}
			}
			if((ModifierKeys & Keys.Control) != 0 || (pform==null))
			{
				TreeNode node = (this.Tag as TreeNode).Parent;
				pform = Schedular.util.AppendNewPluginForm(table, node, dbplugin) as IReceiveCard;
			}
			return pform;
		}

		/// <summary>
		/// Runs from the timer tick, so the point comes from the current mouse position rather than
		/// from event arguments. For an overflow box the database form is still found or created
		/// and focused, but no ID is sent.
		/// </summary>
		private void pctSchedular_DoubleClick(object sender, EventArgs e)
		{
			//クライアント座標変換
			Point pt = pctSchedular.PointToClient(Control.MousePosition);
			pt.Offset(-margin.Left, -margin.Top);
			if(rectlist.Length > 0)
			{
				for(int i=rectlist.Length-1; i>=0; i--)
				{
					if(this.rectlist[i].rect.Contains(pt))
					{
						IReceiveCard pform = FindDatabaseForm();
						if(pform!=null && this.rectlist[i].data is ScheduleData)
						{
							pform.ReceiveCard(new int[]{((ScheduleData)this.rectlist[i].data).id});
						}
						if(pform is Form)
						{
							((Form)pform).Focus();
						}
						break;
					}
				}
			}
		}
		
		#region [数値の変更]
		/// <summary>
		/// Rebuilds only when the new date leaves the period shown for lastdate. In week view,
		/// moving from a Wednesday to the following Saturday keeps the week, while moving to the
		/// next Sunday rebuilds.
		/// </summary>
		private void OnDateChanged(object sender, EventArgs e)
		{
			DateTime dt = tsdate.Value;
			bool refresh = false;
			if(tsBtnMonth.Checked)
			{
				if(dt.Month != this.lastdate.Month ||
				   dt.Year != this.lastdate.Year)
					refresh = true;
			}
			else if(tsBtnWeek.Checked)
			{
				dt = dt.Date;
				DateTime dt1 = this.lastdate.Date;
				// Steps back to the Sunday of lastdate's week, so the shown week is Sunday up to
				// the next Sunday.
				dt1 = dt1.AddDays(-(int)(this.lastdate.Date.DayOfWeek));
				DateTime dt2 = dt1.AddDays(7);
				if(dt < dt1 || dt >= dt2)
					refresh = true;
			}
			else if(tsBtnDay.Checked)
			{
				if(this.lastdate != dt.Date)
					refresh = true;
			}
			if(refresh)
				CreateSchedular(true);
			this.lastdate = dt;
		}

		private void OnDateDropUp(object sender, EventArgs e)
		{
			DateTime dt = tsdate.Value;
			if(this.tsBtnMonth.Checked)
			{
				if(dt.Month != this.lastdate.Month ||
					dt.Year != this.lastdate.Year)
				{
					CreateSchedular(true);
				}
			}
			this.lastdate = dt;
		}
		/// <summary>
		/// Steps back a month, a week or a day. Assigning the picker value raises OnDateChanged
		/// first, which already rebuilds when the period changed, and the rebuild here then runs as
		/// well. AddMonths moves a 31st to the last day of a shorter month.
		/// </summary>
		private void tsBtnPrev_Click(object sender, EventArgs e)
		{
			DateTime dt = this.tsdate.Value;
			if(tsBtnMonth.Checked)
			{
				dt = dt.AddMonths(-1);
			}
			else if(this.tsBtnWeek.Checked)
			{
				dt = dt.AddDays(-7);
			}
			else if(this.tsBtnDay.Checked)
			{
				dt = dt.AddDays(-1);
			}
			else
				return;
			tsdate.Value = dt;
			CreateSchedular(true);
			this.lastdate = dt;
		}

		/// <summary>
		/// Mirrors tsBtnPrev_Click in the forward direction, including the rebuild triggered by the
		/// picker's change event.
		/// </summary>
		private void tsBtnNext_Click(object sender, EventArgs e)
		{
			DateTime dt = this.tsdate.Value;
			if(tsBtnMonth.Checked)
			{
				dt = dt.AddMonths(1);
			}
			else if(this.tsBtnWeek.Checked)
			{
				dt = dt.AddDays(7);
			}
			else if(tsBtnDay.Checked)
			{
				dt = dt.AddDays(1);
			}
			else
				return;
			tsdate.Value = dt;
			CreateSchedular(true);
			this.lastdate = dt;
		}
		#endregion


		/// <summary>
		/// Shows a borderless popup at the pointer with the entry's dates and body text. Only a
		/// single entry with a non-empty body gets one.
		/// </summary>
		private void pctSchedular_Click(object sender, EventArgs e)
		{
			if(rectlist.Length == 0)
				return;
			Point pt = pctSchedular.PointToClient(Control.MousePosition);
			pt.Offset(-margin.Left, -margin.Top);
			for(int i=rectlist.Length-1; i>=0; i--)
			{
				RectangleData stc = rectlist[i];
				if(stc.rect.Contains(pt) && stc.data is ScheduleData)
				{
					ScheduleData sdata = (ScheduleData)stc.data;
					DBAttributedData maindata = table.GetAttributedValue(DBAttrType.Body, sdata.id);
					if(string.IsNullOrEmpty(maindata.main))
						break;
					//文章フォームの表示
					Form form = new Form();
					form.StartPosition = FormStartPosition.Manual;
					form.ShowInTaskbar = false;
					form.FormBorderStyle = FormBorderStyle.None;
					form.ClientSize = new Size(300, 100);
					form.Location = Control.MousePosition;
					form.Paint += (object s, PaintEventArgs ea)=>{
						var rct = form.ClientRectangle;
						rct.Width-=1;
						rct.Height-=1;
						Graphics g = ea.Graphics;
						LinearGradientBrush b = new LinearGradientBrush(rct, 
							SystemColors.Window, SystemColors.Control, LinearGradientMode.Vertical);
						g.FillRectangle(b, rct);
						b.Dispose();
						g.DrawRectangle(Pens.Black, rct);
					};
					// The popup captures the mouse, so coordinates are relative to its corner at
					// the pointer. Moving a drag distance away closes it.
					form.MouseMove += (object s, MouseEventArgs ea)=>{
						if(Math.Abs(ea.X) >= SystemInformation.DragSize.Width ||
							Math.Abs(ea.Y) >= SystemInformation.DragSize.Height)
						{
							form.Close();
							this.maintextform = null;
						}
					};
					var ctrl = new Label();
					ctrl.BackColor = Color.Transparent;
					ctrl.AutoEllipsis = true;
					ctrl.TextAlign = ContentAlignment.TopLeft;
					ctrl.Padding = new Padding(5);
					ctrl.Click += (object s, EventArgs ea)=>{
						form.Close();
						this.maintextform = null;
					};
					string txt;
					string format;
					// Both times at midnight give the short date format. A missing end is
					// MinValue, which also counts as midnight.
					if(sdata.date1.Hour==0 && sdata.date1.Minute == 0 && sdata.date1.Second == 0 && sdata.date2.Hour == 0 && sdata.date2.Minute == 0 && sdata.date2.Second == 0)
						format = "d";
					else
						format = "F";
					txt = sdata.date1.ToString(format) + " - ";
					if(sdata.date2 != DateTime.MinValue)
						txt += sdata.date2.ToString(format);
					ctrl.Text = txt + Environment.NewLine + Environment.NewLine + maindata.main;
					ctrl.Dock = DockStyle.Fill;
					form.Controls.Add(ctrl);
					this.maintextform = form;
					form.Show();
					form.Capture = true;
					return;
				}
			}
		}

		/// <summary>
		/// Month is returned when neither the day nor the week button is checked.
		/// </summary>
		public ScheduleType ScheduleType
		{
			get
			{
				if(tsBtnDay.Checked)
					return ScheduleType.Day;
				else if(tsBtnWeek.Checked)
					return ScheduleType.Week;
				return ScheduleType.Month;
			}
		}

		/// <summary>
		/// The label text set by UpdateDateLabel, giving the shown period in the view's format.
		/// </summary>
		public string DateTitle
		{
			get
			{
				return this.lblDate.Text;
			}
		}
	}
}
