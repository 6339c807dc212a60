// Stand-in for the host program's database card form, loaded like any plug-in: the host is not
// available here. Its form lists each card that it receives.
using System;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Windows.Forms;
using EvreMex.Plugin;
using EvreMex.Plugin.Properties;

namespace Host
{
    [Export(typeof(IVVPlugin))]
    public class DatabaseFormPlugin : IVVReceivable
    {
        public string PluginName
        {
            get { return Resources.str_DBForm; }
        }

        public Image PluginIcon
        {
            get { return null; }
        }

        public UserControl SidePanel
        {
            get { return null; }
        }

        public void GetUtility(IVVUtility utility)
        {
        }

        public IVVForm CreateVVForm(TreeNode pnode, IFirebirdTable table)
        {
            return new DatabaseForm(pnode, table);
        }

        public Type FormType
        {
            get { return typeof(DatabaseForm); }
        }
    }

    public class DatabaseForm : Form, IVVForm, IReceiveCard
    {
        static int count;

        private TreeNode node;
        private IFirebirdTable table;
        public readonly ListBox Cards = new ListBox();

        public DatabaseForm(TreeNode node, IFirebirdTable table)
        {
            this.node = node;
            this.table = table;
            this.Text = Resources.str_DBForm + " " + (++count);
            this.ClientSize = new Size(400, 200);
            Cards.Dock = DockStyle.Fill;
            this.Controls.Add(Cards);
        }

        public void ReceiveCard(int[] ids)
        {
            foreach (int id in ids)
            {
                DBAttributedData data = table.GetAttributedValue(DBAttrType.Date | DBAttrType.EndDate | DBAttrType.Body, id);
                Cards.Items.Add(string.Format("{0}: {1} - {2} {3}", id, data.date1, data.date2, data.main));
            }
        }

        #region IVVForm

        public bool EnablePrint
        {
            get { return false; }
        }

        public bool EnableSave
        {
            get { return false; }
        }

        public EnableType EnableMenus
        {
            get { return new EnableType(); }
        }

        public ToolStrip MainToolStrip
        {
            get { return null; }
        }

        public void OnClickPrint()
        {
        }

        public void OnClickSave(bool saveas)
        {
        }

        public TreeNode ProjectNode
        {
            get { return node; }
        }

        public StatusStrip StatusStrip
        {
            get { return null; }
        }

        public ToolStrip SubToolStrip
        {
            get { return null; }
        }

        #endregion
    }
}
