using System;

namespace Elrivia.PointCloud.Conversion
{
    internal sealed class ProjGeoreferenceTransform : IDisposable
    {
        internal sealed class Crs { internal ProjCrsKind Kind; internal double[] AxisToSi = new double[3]; internal int AxisCount; }
        internal readonly Crs Source, Target;
        internal string OperationName;
        internal ProjGeoreferenceTransform(string projDataDirectory, int sourceEpsg, int targetEpsg) { throw new NotImplementedException(); } // TODO(proj)
        internal void Transform(ref double x, ref double y, ref double z) { throw new NotImplementedException(); } // TODO(proj)
        internal double Egm96Undulation(double longitude, double latitude) { throw new NotImplementedException(); } // TODO(proj)
        public void Dispose() { }
    }
}
