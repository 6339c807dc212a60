/*
 * Plugin entry point, exported through MEF as both IVVCardFormPlugin and IVVPlugin. It reports a
 * name and icon from resources, offers no side panel, and builds SchedularForm windows for the
 * host. The utility the host passes to GetUtility goes into a static field that PrintForm also
 * reads.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel.Composition;
using EvreMex.Plugin.Schedular.Properties;

namespace EvreMex.Plugin.Schedular
{
    [Export(typeof(IVVCardFormPlugin))]
    [Export(typeof(IVVPlugin))]
    public class Schedular : IVVCardFormPlugin, IVVPlugin
    {
        /// <summary>
        /// Static, so every instance and PrintForm share the one utility; it stays null until
        /// GetUtility runs.
        /// </summary>
        public static IVVUtility util;

        #region IVVPlugin 成員

        public string PluginName
        {
            get { return Resources.strPluginName; }
        }

        public Image PluginIcon
        {
            get { return Resources.icon; }
        }

        public UserControl SidePanel
        {
            get { return null; }
        }

        #endregion

        #region IVVCardFormPlugin 成員

        public IVVForm CreateVVForm(TreeNode pnode, IFirebirdTable table)
        {
            SchedularForm form = new SchedularForm(pnode,table);
            // A form whose DialogResult is Cancel right after construction is dropped, and the
            // host gets null.
            if (form.DialogResult == DialogResult.Cancel)
                return null;
            return form;
        }

        public Type FormType
        {
            get { return typeof(SchedularForm); }
        }

        #endregion

        #region IPlugin 成員

        public void GetUtility(IVVUtility u)
        {
            util = u;
        }

        #endregion

    }


}
