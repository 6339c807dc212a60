// Stand-in for the host program's plug-in contract, written from the plug-in's calls: the host is
// not available here. Only the members that the plug-in uses are declared.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EvreMex.Plugin
{
    #region Plug-ins

    public interface IPlugin
    {
        void GetUtility(IVVUtility utility);
    }

    public interface IVVPlugin : IPlugin
    {
        string PluginName { get; }
        Image PluginIcon { get; }
        UserControl SidePanel { get; }
    }

    public interface IVVCardFormPlugin : IVVPlugin
    {
        IVVForm CreateVVForm(TreeNode pnode, IFirebirdTable table);
        Type FormType { get; }
    }

    /// <summary>
    /// A card-form plug-in whose forms take cards (they are IReceiveCard).
    /// </summary>
    public interface IVVReceivable : IVVCardFormPlugin
    {
    }

    public interface IVVUtility
    {
        Rectangle GetPictureRect(Rectangle rect, Size size);
        IEnumerable<T> EnumPlugins<T>();
        IEnumerable<T> EnumTarget<T>(TreeNode node, bool wholeTree);
        IVVForm AppendNewPluginForm(IFirebirdTable table, TreeNode parent, IVVCardFormPlugin plugin);
    }

    #endregion

    #region Forms

    [Flags]
    public enum EnableType
    {
        Save = 1,
        Print = 2
    }

    public interface IVVForm
    {
        bool EnablePrint { get; }
        bool EnableSave { get; }
        EnableType EnableMenus { get; }
        ToolStrip MainToolStrip { get; }
        void OnClickPrint();
        void OnClickSave(bool saveas);
        TreeNode ProjectNode { get; }
        StatusStrip StatusStrip { get; }
        ToolStrip SubToolStrip { get; }
    }

    public interface IReceiveCard
    {
        void ReceiveCard(int[] ids);
    }

    public enum UpdateType
    {
        AddCard,
        DeleteCard,
        UpdataCard
    }

    public interface INotifyUpdate
    {
        /// <summary>
        /// param[0] is the card's ID.
        /// </summary>
        void NotifyUpdate(UpdateType type, IFirebirdTable table, object[] param);
    }

    #endregion

    #region Database

    [Flags]
    public enum DBAttrType
    {
        Title = 1,
        Date = 2,
        EndDate = 4,
        Category = 8,
        Body = 16,
        Schedule = Title | Date | EndDate | Category
    }

    public class DBAttributedData
    {
        /// <summary>
        /// DateTime.MinValue where the column is empty or missing.
        /// </summary>
        public DateTime date1 = DateTime.MinValue, date2 = DateTime.MinValue;
        public string main;
    }

    /// <summary>
    /// One Hashtable per row, keyed by the column names that the server reports; NULL is null.
    /// </summary>
    public interface IFbResult : IEnumerable
    {
        void Close();
    }

    public interface IFirebird
    {
        IFbResult ExecCommand(string sql);
    }

    public interface IFirebirdTable
    {
        string TableName { get; }
        IFirebird IFirebird { get; }
        /// <summary>
        /// The column name of each asked attribute that the table has.
        /// </summary>
        Dictionary<DBAttrType, string> GetAttributedParts(DBAttrType flags);
        DBAttributedData GetAttributedValue(DBAttrType flags, int id);
    }

    #endregion
}
