// Stand-in for the host program's main window and utility: the host is not available here. It
// loads the plug-ins of its folder through MEF, keeps the project tree (a node for the table, a
// child node per open form, the node's Tag the form) and shows the forms as MDI children.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using EvreMex.Plugin;

namespace Host
{
    public class MainForm : Form, IVVUtility
    {
        [ImportMany]
        private IEnumerable<IVVPlugin> plugins = null;

        private IFirebirdTable table;
        private TreeView tree = new TreeView();
        private TreeNode tableNode;
        private ToolStripMenuItem fileMenu = new ToolStripMenuItem("File");
        private ToolStripMenuItem newMenu = new ToolStripMenuItem("New");

        public MainForm(IFirebirdTable table)
        {
            this.table = table;
            this.Text = "Host";
            this.IsMdiContainer = true;
            this.ClientSize = new Size(1000, 720);
            tree.Dock = DockStyle.Left;
            tree.Width = 200;
            tableNode = tree.Nodes.Add(table.TableName);
            fileMenu.DropDownItems.Add("Print", null, delegate { ActiveCardForm().OnClickPrint(); }).Name = "Print";
            fileMenu.DropDownItems.Add("Save", null, delegate { ActiveCardForm().OnClickSave(false); }).Name = "Save";
            fileMenu.DropDownItems.Add("Save as", null, delegate { ActiveCardForm().OnClickSave(true); }).Name = "SaveAs";
            fileMenu.DropDownOpening += delegate { UpdateMenus(); };
            MenuStrip menu = new MenuStrip();
            menu.Items.Add(fileMenu);
            menu.Items.Add(newMenu);
            this.Controls.Add(tree);
            this.Controls.Add(menu);
            this.MainMenuStrip = menu;

            string folder = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);
            AggregateCatalog catalog = new AggregateCatalog(new DirectoryCatalog(folder), new AssemblyCatalog(typeof(MainForm).Assembly));
            new CompositionContainer(catalog).ComposeParts(this);
            foreach (IVVPlugin plugin in plugins)
                plugin.GetUtility(this);
            foreach (IVVCardFormPlugin plugin in EnumPlugins<IVVCardFormPlugin>())
            {
                IVVCardFormPlugin p = plugin;
                newMenu.DropDownItems.Add(p.PluginName, p.PluginIcon, delegate { AppendNewPluginForm(this.table, tableNode, p); });
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            foreach (IVVCardFormPlugin plugin in EnumPlugins<IVVCardFormPlugin>())
            {
                if (!(plugin is DatabaseFormPlugin))
                    AppendNewPluginForm(table, tableNode, plugin);
            }
        }

        private IVVForm ActiveCardForm()
        {
            return this.ActiveMdiChild as IVVForm;
        }

        /// <summary>
        /// Print, Save and Save as follow the active form's EnableMenus.
        /// </summary>
        public void UpdateMenus()
        {
            EnableType type = (ActiveCardForm() != null) ? ActiveCardForm().EnableMenus : new EnableType();
            fileMenu.DropDownItems["Print"].Enabled = (type & EnableType.Print) != 0;
            fileMenu.DropDownItems["Save"].Enabled = fileMenu.DropDownItems["SaveAs"].Enabled = (type & EnableType.Save) != 0;
        }

        #region IVVUtility

        public Rectangle GetPictureRect(Rectangle rect, Size size)
        {
            float scale = Math.Min((float)rect.Width / size.Width, (float)rect.Height / size.Height);
            Size fit = new Size((int)(size.Width * scale), (int)(size.Height * scale));
            return new Rectangle(rect.Left + (rect.Width - fit.Width) / 2, rect.Top + (rect.Height - fit.Height) / 2, fit.Width, fit.Height);
        }

        public IEnumerable<T> EnumPlugins<T>()
        {
            foreach (IVVPlugin plugin in plugins)
            {
                if (plugin is T)
                    yield return (T)plugin;
            }
        }

        public IEnumerable<T> EnumTarget<T>(TreeNode node, bool wholeTree)
        {
            foreach (TreeNode child in (wholeTree ? tree.Nodes : node.Nodes))
            {
                if (child.Tag is T)
                    yield return (T)child.Tag;
                foreach (T target in EnumTarget<T>(child, false))
                    yield return target;
            }
        }

        public IVVForm AppendNewPluginForm(IFirebirdTable table, TreeNode parent, IVVCardFormPlugin plugin)
        {
            TreeNode node = parent.Nodes.Add(plugin.PluginName);
            IVVForm form = plugin.CreateVVForm(node, table);
            if (form == null)
            {
                node.Remove();
                return null;
            }
            node.Tag = form;
            parent.Expand();
            Form window = (Form)form;
            window.MdiParent = this;
            window.FormClosed += delegate { node.Remove(); };
            window.Show();
            return form;
        }

        #endregion
    }
}
