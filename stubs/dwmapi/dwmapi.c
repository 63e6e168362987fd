/* Stand-in for Windows' dwmapi.dll (Desktop Window Manager), of which MainForm
   calls only DwmSetWindowAttribute to theme its title bar (attributes 20/19,
   immersive dark mode). Mono on Linux has no DWM: the X window manager draws
   the title bar, so there is nothing to set. Returns S_OK (0). Built by
   PointCloudConsole/PointCloudConsole.csproj into libdwmapi.so; mono maps
   "dwmapi.dll" to it through PointCloudConsole.exe.config (PointCloudConsole/App.config). */
int DwmSetWindowAttribute(void *hwnd, int attribute, const void *value, int size)
{
    (void)hwnd; (void)attribute; (void)value; (void)size;
    return 0;
}
