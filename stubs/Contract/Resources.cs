// Stand-in for the host program's string resources, which the plug-in reads: the host is not
// available here.
namespace EvreMex.Plugin.Properties
{
    public static class Resources
    {
        public static readonly string str_WebImageFilter = "Image files (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
        public static readonly string str_AllFilesFilter = "All files (*.*)|*.*";
        public static readonly string str_Information = "Information";
        public static readonly string str_Transfer = "Transfer to {0}";
        public static readonly string str_New = "New";
        public static readonly string str_DBForm = "Database";
    }
}
