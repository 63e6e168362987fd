using System;
using System.Runtime.InteropServices;

namespace Elrivia.PointCloud.Conversion
{
    // EPSG-to-EPSG transform over PROJ's C API ("proj", mapped for mono in Elrivia.PointCloud.Conversion.dll.config).
    // Coordinates go in and out in east/north (longitude/latitude) order, in each CRS's own axis units.
    internal sealed class ProjGeoreferenceTransform : IDisposable
    {
        internal sealed class Crs { internal ProjCrsKind Kind; internal double[] AxisToSi = new double[3]; internal int AxisCount; }
        internal readonly Crs Source, Target;
        internal string OperationName;
        IntPtr context, operation, geoid;

        internal ProjGeoreferenceTransform(string projDataDirectory, int sourceEpsg, int targetEpsg)
        {
            context = proj_context_create();
            try
            {
                proj_log_level(context, 0);
                proj_context_set_search_paths(context, 1, new[] { projDataDirectory });
                proj_context_set_enable_network(context, 0);
                IntPtr source = CreateCrs(sourceEpsg, out Source), target = IntPtr.Zero;
                try
                {
                    target = CreateCrs(targetEpsg, out Target);
                    IntPtr raw = Check(proj_create_crs_to_crs_from_pj(context, source, target, IntPtr.Zero, null), "EPSG:" + sourceEpsg + " → EPSG:" + targetEpsg);
                    operation = proj_normalize_for_visualization(context, raw);
                    proj_destroy(raw);
                    Check(operation, "EPSG:" + sourceEpsg + " → EPSG:" + targetEpsg);
                    OperationName = Marshal.PtrToStringAnsi(proj_get_name(operation));
                }
                finally { proj_destroy(source); proj_destroy(target); }
            }
            catch { Dispose(); throw; }
        }

        IntPtr CreateCrs(int epsg, out Crs crs)
        {
            IntPtr pj = Check(proj_create_from_database(context, "EPSG", epsg.ToString(), 3, 0, null), "EPSG:" + epsg), cs = IntPtr.Zero;
            try
            {
                crs = new Crs();
                int type = proj_get_type(pj);
                if (type == 10) crs.Kind = ProjCrsKind.Geocentric;
                else if (type >= 11 && type <= 13) crs.Kind = ProjCrsKind.Geographic;
                else if (type == 15) crs.Kind = ProjCrsKind.Projected;
                else throw new NotSupportedException("EPSG:" + epsg + " 不是地理、投影或地心坐标系。");
                cs = Check(proj_crs_get_coordinate_system(context, pj), "EPSG:" + epsg);
                crs.AxisCount = proj_cs_get_axis_count(context, cs);
                var unit = new double[] { 1, 1, 1 };
                bool northFirst = false;
                for (int axis = 0; axis < crs.AxisCount && axis < 3; axis++)
                {
                    if (proj_cs_get_axis_info(context, cs, axis, IntPtr.Zero, IntPtr.Zero, out IntPtr direction, out unit[axis], IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) == 0)
                        throw new InvalidOperationException(Error("EPSG:" + epsg));
                    string name = Marshal.PtrToStringAnsi(direction);
                    if (axis == 0) northFirst = name == "north" || name == "south";
                }
                crs.AxisToSi[0] = unit[northFirst ? 1 : 0]; crs.AxisToSi[1] = unit[northFirst ? 0 : 1]; crs.AxisToSi[2] = unit[2];
                return pj;
            }
            catch { proj_destroy(pj); throw; }
            finally { proj_destroy(cs); }
        }

        internal void Transform(ref double x, ref double y, ref double z)
        {
            Run(operation, ref x, ref y, ref z);
            if (string.IsNullOrEmpty(OperationName))
            {
                IntPtr used = proj_trans_get_last_used_operation(operation);
                if (used != IntPtr.Zero) { OperationName = Marshal.PtrToStringAnsi(proj_get_name(used)); proj_destroy(used); }
            }
        }

        internal double Egm96Undulation(double longitude, double latitude)
        {
            if (geoid == IntPtr.Zero)
                geoid = Check(proj_create(context, "+proj=pipeline +step +proj=unitconvert +xy_in=deg +xy_out=rad +step +proj=vgridshift +grids=us_nga_egm96_15.tif +multiplier=1"), "EGM96 us_nga_egm96_15.tif");
            double height = 0;
            Run(geoid, ref longitude, ref latitude, ref height);
            return height;
        }

        unsafe void Run(IntPtr pj, ref double x, ref double y, ref double z)
        {
            proj_errno_reset(pj);
            fixed (double* px = &x, py = &y, pz = &z)
                proj_trans_generic(pj, 1, px, (IntPtr)8, (IntPtr)1, py, (IntPtr)8, (IntPtr)1, pz, (IntPtr)8, (IntPtr)1, null, IntPtr.Zero, IntPtr.Zero);
            int error = proj_errno(pj);
            if (error != 0 || double.IsInfinity(x) || double.IsInfinity(y) || double.IsInfinity(z))
                throw new InvalidOperationException(Marshal.PtrToStringAnsi(proj_context_errno_string(context, error)) ?? "PROJ");
        }

        IntPtr Check(IntPtr pj, string what)
        {
            if (pj == IntPtr.Zero) throw new InvalidOperationException(Error(what));
            return pj;
        }

        string Error(string what)
        {
            return what + "：PROJ无法创建（" + Marshal.PtrToStringAnsi(proj_context_errno_string(context, proj_context_errno(context))) + "）";
        }

        public void Dispose()
        {
            proj_destroy(operation); proj_destroy(geoid); operation = geoid = IntPtr.Zero;
            if (context != IntPtr.Zero) proj_context_destroy(context);
            context = IntPtr.Zero;
        }

        const string Proj = "proj";
        [DllImport(Proj)] static extern IntPtr proj_context_create();
        [DllImport(Proj)] static extern void proj_context_destroy(IntPtr ctx);
        [DllImport(Proj)] static extern int proj_log_level(IntPtr ctx, int level);
        [DllImport(Proj)] static extern int proj_context_set_enable_network(IntPtr ctx, int enable);
        [DllImport(Proj)] static extern void proj_context_set_search_paths(IntPtr ctx, int count, string[] paths);
        [DllImport(Proj)] static extern IntPtr proj_create(IntPtr ctx, string definition);
        [DllImport(Proj)] static extern IntPtr proj_create_from_database(IntPtr ctx, string auth, string code, int category, int usePROJAlternativeGridNames, string[] options);
        [DllImport(Proj)] static extern IntPtr proj_create_crs_to_crs_from_pj(IntPtr ctx, IntPtr source, IntPtr target, IntPtr area, string[] options);
        [DllImport(Proj)] static extern IntPtr proj_normalize_for_visualization(IntPtr ctx, IntPtr obj);
        [DllImport(Proj)] static extern void proj_destroy(IntPtr obj);
        [DllImport(Proj)] static extern int proj_get_type(IntPtr obj);
        [DllImport(Proj)] static extern IntPtr proj_get_name(IntPtr obj);
        [DllImport(Proj)] static extern IntPtr proj_crs_get_coordinate_system(IntPtr ctx, IntPtr crs);
        [DllImport(Proj)] static extern int proj_cs_get_axis_count(IntPtr ctx, IntPtr cs);
        [DllImport(Proj)] static extern int proj_cs_get_axis_info(IntPtr ctx, IntPtr cs, int index, IntPtr name, IntPtr abbreviation,
            out IntPtr direction, out double unitToSi, IntPtr unitName, IntPtr unitAuthority, IntPtr unitCode);
        [DllImport(Proj)] static extern unsafe IntPtr proj_trans_generic(IntPtr pj, int direction, double* x, IntPtr sx, IntPtr nx,
            double* y, IntPtr sy, IntPtr ny, double* z, IntPtr sz, IntPtr nz, double* t, IntPtr st, IntPtr nt);
        [DllImport(Proj)] static extern IntPtr proj_trans_get_last_used_operation(IntPtr pj);
        [DllImport(Proj)] static extern int proj_errno(IntPtr pj);
        [DllImport(Proj)] static extern int proj_errno_reset(IntPtr pj);
        [DllImport(Proj)] static extern int proj_context_errno(IntPtr ctx);
        [DllImport(Proj)] static extern IntPtr proj_context_errno_string(IntPtr ctx, int error);
    }
}
