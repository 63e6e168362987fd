namespace ca
{
    internal static class StringPool
    {
        internal static string GetString0() { return "native"; }
        internal static string GetString1() { return "elrivia_e57.dll"; }
        internal static string GetString2() { return "proj"; }
        internal static string GetString3() { return "data"; }
        internal static string GetString4() { return "ElriviaPointCloudConsole"; }
        internal static string GetString5() { return "必须是有限的"; }
        internal static string GetString6() { return "正数。"; }
        internal static string GetString7() { return "非负数。"; }
        internal static string GetString8() { return "EPSG 必须是非负整数。"; }
        internal static string GetString9() { return "无效的选项值："; }
        internal static string GetString10() { return "；可选值："; }
        internal static string GetString11() { return ", "; }
        internal static string GetString12() { return "m"; }
        internal static string GetString13() { return "mm"; }
        internal static string GetString14() { return "cm"; }
        internal static string GetString15() { return "ft"; }
        internal static string GetString16() { return "in"; }
        internal static string GetString17() { return "km"; }
        internal static string GetString18() { return "usft"; }
        internal static string GetString19() { return "yd"; }
        internal static string GetString20() { return "mi"; }
        internal static string GetString21() { return "源单位无效；可选：m、mm、cm、ft、in、km、usft、yd、mi。"; }
        internal static string GetString22() { return "xyz"; }
        internal static string GetString23() { return "xyzrgb"; }
        internal static string GetString24() { return "xyzi"; }
        internal static string GetString25() { return "xyzirgb"; }
        internal static string GetString26() { return "xyzrgbi"; }
        internal static string GetString27() { return "auto"; }
        internal static string GetString28() { return "byte"; }
        internal static string GetString29() { return "16bit"; }
        internal static string GetString30() { return "en"; }
        internal static string GetString31() { return "ne"; }
        internal static string GetString32() { return "--help"; }
        internal static string GetString33() { return "--allow-attribute-reduction"; }
        internal static string GetString34() { return "--combine"; }
        internal static string GetString35() { return "--egm96"; }
        internal static string GetString36() { return "--keep-ptx-zero"; }
        internal static string GetString37() { return "--numbered"; }
        internal static string GetString38() { return "--input"; }
        internal static string GetString39() { return "选项重复："; }
        internal static string GetString40() { return "--"; }
        internal static string GetString41() { return "选项缺少值："; }
        internal static string GetString42() { return "--output"; }
        internal static string GetString43() { return "--format"; }
        internal static string GetString44() { return "--ascii-layout"; }
        internal static string GetString45() { return "--unit"; }
        internal static string GetString46() { return "--multiplier"; }
        internal static string GetString47() { return "--name"; }
        internal static string GetString48() { return "--source-epsg"; }
        internal static string GetString49() { return "--target-epsg"; }
        internal static string GetString50() { return "--axis-order"; }
        internal static string GetString51() { return "--spacing"; }
        internal static string GetString52() { return "--noise-radius"; }
        internal static string GetString53() { return "--las-color-range"; }
        internal static string GetString54() { return "--las-intensity-range"; }
        internal static string GetString55() { return "--result-json"; }
        internal static string GetString56() { return "az"; }
        internal static string GetString57() { return "vpc"; }
        internal static string GetString58() { return "vpc17"; }
        internal static string GetString59() { return "输出格式只能是 vpc 或 az。"; }
        internal static string GetString60() { return "输入倍率"; }
        internal static string GetString61() { return "最小点间距"; }
        internal static string GetString62() { return "孤点半径"; }
        internal static string GetString63() { return "未知选项："; }
        internal static string GetString64() { return "。使用 --help 查看用法。"; }
        internal static string GetString65() { return "至少需要一个 --input 和 --output。"; }
        internal static string GetString66() { return "allowAttributeReduction"; }
        internal static string GetString67() { return "outputFormat"; }
        internal static string GetString68() { return "提示：已允许属性降精度，超出 8 位的颜色或强度会按所选范围映射，并记入警告。"; }
        internal static string GetString69() { return "本次转换允许属性降精度：超出 8 位的颜色或强度按所选范围映射。"; }
        internal static string GetString70() { return "schemaVersion"; }
        internal static string GetString71() { return "elapsedMilliseconds"; }
        internal static string GetString72() { return "stages"; }
        internal static string GetString73() { return "tool"; }
        internal static string GetString74() { return "PointCloudConsole"; }
        internal static string GetString75() { return "finishedUtc"; }
        internal static string GetString76() { return "yyyy-MM-dd'T'HH:mm:ss.fff'Z'"; }
        internal static string GetString77() { return "exitCode"; }
        internal static string GetString78() { return "error"; }
        internal static string GetString79() { return "outputs"; }
        internal static string GetString80() { return "failures"; }
        internal static string GetString81() { return "warnings"; }
        internal static string GetString82() { return "cancelled"; }
        internal static string GetString83() { return "totalPoints"; }
        internal static string GetString84() { return "maximumAxisErrorMetres"; }
        internal static string GetString85() { return "runtime"; }
        internal static string GetString86() { return "无法写出结果 JSON："; }
        internal static string GetString87() { return "用法：PointCloudConsole.exe --input <文件> [--input <文件> ...] --output <文件夹> [选项]\n不带参数启动时打开窗口；带参数时在命令行转换，并在标准输出打印一行 JSON 结果。\n输入：.xyz .txt .csv .pts .ptx .las .laz .ply .e57 .rcs .rcp .vpc .az\n  --input <文件>                 待转换文件，可重复\n  --output <文件夹>              输出文件夹\n  --format vpc|az                输出格式（默认 vpc；vpc17 同 vpc）\n  --ascii-layout <列顺序>        xyz、xyzrgb、xyzi、xyzirgb、xyzrgbi、auto（默认 xyzrgbi）\n  --unit <单位>                  源单位：m、mm、cm、ft、in、km、usft、yd、mi（默认 m）\n  --multiplier <倍率>            输入坐标倍率，正数（默认 1）\n  --combine                      合并全部输入为一个输出\n  --name <名称>                  合并输出的名称，或编号输出的名称前缀\n  --numbered                     按 --name 前缀编号命名输出（名称-001 ...），不沿用源文件名\n  --keep-ptx-zero                保留 PTX 中坐标全为 0 的采样\n  --allow-attribute-reduction    允许属性降精度（默认已允许）\n  --source-epsg <代码>           源坐标系 EPSG\n  --target-epsg <代码>           目标坐标系 EPSG（与源 EPSG 同时填写）\n  --axis-order en|ne             输入前两列顺序：东/北（经/纬）或北/东（纬/经）\n  --egm96                        输入高程为 EGM96 正高，转为椭球高\n  --spacing <米>                 最小点间距过滤，0 表示关闭\n  --noise-radius <米>            孤点过滤半径，0 表示关闭\n  --las-color-range byte|16bit|auto       LAS 颜色范围（默认 auto）\n  --las-intensity-range byte|16bit|auto   LAS 强度范围（默认 auto）\n  --result-json <文件>           另存结果 JSON（文件不得已存在）\n  --help                         显示本帮助\n退出码：0 完成；2 有输入失败或已取消；1 参数或运行错误。\n示例：PointCloudConsole.exe --input scan.xyz --output out --format vpc"; }
    }
}
