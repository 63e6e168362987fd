using System.Windows.Forms;

namespace PointCloudConsole
{
    internal static class E
    {
        /// <summary>Appends the version to the caption BuildLayout set.</summary>
        internal static void A(Form form)
        {
            form.Text += StringPool.GetString226() + ConversionHelpers.Version;
        }
    }
}
