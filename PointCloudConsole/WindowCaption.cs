using System.Windows.Forms;

namespace PointCloudConsole
{
    internal static class WindowCaption
    {
        /// <summary>Appends the version to the caption BuildLayout set.</summary>
        internal static void AppendVersion(Form form)
        {
            form.Text += StringPool.GetString226() + ConversionHelpers.Version;
        }
    }
}
