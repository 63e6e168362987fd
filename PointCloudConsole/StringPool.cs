namespace PointCloudConsole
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
        internal static string GetString73() { return "version"; }
        internal static string GetString74() { return "0.2.1.7"; }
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
        internal static string GetString88() { return "Elrivia.PointCloudConsole"; }
        internal static string GetString89() { return "theme.txt"; }
        internal static string GetString90() { return "VPC"; }
        internal static string GetString91() { return "AZ"; }
        internal static string GetString92() { return "X Y Z"; }
        internal static string GetString93() { return "X Y Z R G B"; }
        internal static string GetString94() { return "X Y Z 强度"; }
        internal static string GetString95() { return "X Y Z 强度 R G B"; }
        internal static string GetString96() { return "X Y Z R G B 强度"; }
        internal static string GetString97() { return "自动"; }
        internal static string GetString98() { return "米 (m)"; }
        internal static string GetString99() { return "毫米 (mm)"; }
        internal static string GetString100() { return "厘米 (cm)"; }
        internal static string GetString101() { return "英尺 (ft)"; }
        internal static string GetString102() { return "千米 (km)"; }
        internal static string GetString103() { return "英寸 (in)"; }
        internal static string GetString104() { return "美国测量英尺 (usft)"; }
        internal static string GetString105() { return "码 (yd)"; }
        internal static string GetString106() { return "英里 (mi)"; }
        internal static string GetString107() { return "1"; }
        internal static string GetString108() { return "允许属性降精度（超出 8 位的颜色或强度按所选范围映射）"; }
        internal static string GetString109() { return "合并全部输入为一个输出"; }
        internal static string GetString110() { return "merged"; }
        internal static string GetString111() { return "编号命名"; }
        internal static string GetString112() { return "保留 PTX 中坐标全为 0 的采样"; }
        internal static string GetString113() { return "0"; }
        internal static string GetString114() { return "东/北（经度/纬度）"; }
        internal static string GetString115() { return "北/东（纬度/经度）"; }
        internal static string GetString116() { return "输入高程为 EGM96 正高，转为椭球高"; }
        internal static string GetString117() { return "字节值 (0–255)"; }
        internal static string GetString118() { return "完整 16 位"; }
        internal static string GetString119() { return "开始转换"; }
        internal static string GetString120() { return "取消"; }
        internal static string GetString121() { return "就绪。添加点云文件后点击“开始转换”。"; }
        internal static string GetString122() { return "打开输出文件夹"; }
        internal static string GetString123() { return "日志"; }
        internal static string GetString124() { return "添加文件…"; }
        internal static string GetString125() { return "移除所选"; }
        internal static string GetString126() { return "清空"; }
        internal static string GetString127() { return "登录"; }
        internal static string GetString128() { return "检查更新"; }
        internal static string GetString129() { return "深色"; }
        internal static string GetString130() { return "VPC：逐节点写出，发布前逐点回读校验。"; }
        internal static string GetString131() { return "AZ：VPC 内容按节点压缩（QUAVOTIA），发布前逐点回读校验。"; }
        internal static string GetString132() { return "converted"; }
        internal static string GetString133() { return "请先添加至少一个输入文件。"; }
        internal static string GetString134() { return "请选择输出文件夹。"; }
        internal static string GetString135() { return "usft"; }
        internal static string GetString136() { return "正在准备转换…"; }
        internal static string GetString137() { return "本次转换允许属性降精度：超出 8 位的颜色或强度按所选范围映射。\r\n"; }
        internal static string GetString138() { return "\r\n"; }
        internal static string GetString139() { return "无法开始转换："; }
        internal static string GetString140() { return ""; }
        internal static string GetString141() { return "正在取消… "; }
        internal static string GetString142() { return " · "; }
        internal static string GetString143() { return "N0"; }
        internal static string GetString144() { return " 点 · "; }
        internal static string GetString145() { return "% · 用时 "; }
        internal static string GetString146() { return "hh\\:mm\\:ss"; }
        internal static string GetString147() { return "正在取消，请稍候…"; }
        internal static string GetString148() { return "正在取消转换，结束后关闭窗口…"; }
        internal static string GetString149() { return "转换出错，详情见日志。"; }
        internal static string GetString150() { return "输出："; }
        internal static string GetString151() { return "，点数 "; }
        internal static string GetString152() { return "，最大轴向误差 "; }
        internal static string GetString153() { return "0.000000' m'"; }
        internal static string GetString154() { return "警告："; }
        internal static string GetString155() { return "失败："; }
        internal static string GetString156() { return " — "; }
        internal static string GetString157() { return "转换结束，有输入失败"; }
        internal static string GetString158() { return "转换完成"; }
        internal static string GetString159() { return "已取消"; }
        internal static string GetString160() { return "：输出 "; }
        internal static string GetString161() { return " 个，失败 "; }
        internal static string GetString162() { return " 个，用时 "; }
        internal static string GetString163() { return "，共 "; }
        internal static string GetString164() { return "0.0"; }
        internal static string GetString165() { return " MB"; }
        internal static string GetString166() { return "转换已取消。\r\n"; }
        internal static string GetString167() { return "last-run.log"; }
        internal static string GetString168() { return "yyyy-MM-dd HH:mm:ss"; }
        internal static string GetString169() { return "无法写入运行日志："; }
        internal static string GetString170() { return "Microsoft YaHei UI"; }
        internal static string GetString171() { return "dark"; }
        internal static string GetString172() { return "light"; }
        internal static string GetString173() { return "浅色"; }
        internal static string GetString174() { return "切换到深色主题"; }
        internal static string GetString175() { return "切换到浅色主题"; }
        internal static string GetString176() { return "每个输入各得一个输出，沿用源文件名；已有同名文件时自动改名。"; }
        internal static string GetString177() { return "输出按名称前缀编号：名称-001、名称-002 …"; }
        internal static string GetString178() { return "全部输入合并为一个输出，使用下面的名称。"; }
        internal static string GetString179() { return "阿准点云工作台 · 独立格式转换"; }
        internal static string GetString180() { return "PointCloudConsole.app.ico"; }
        internal static string GetString181() { return "PointCloudConsole.logo.png"; }
        internal static string GetString182() { return "点云格式转换"; }
        internal static string GetString183() { return "把扫描点云转换为阿准点云工作台可直接打开的 VPC 或 AZ 文件。"; }
        internal static string GetString184() { return "themeButton"; }
        internal static string GetString185() { return "需要帮助？"; }
        internal static string GetString186() { return "linkHintLabel"; }
        internal static string GetString187() { return "websiteLink"; }
        internal static string GetString188() { return "访问官网"; }
        internal static string GetString189() { return "https://www.elrivia.com/"; }
        internal static string GetString190() { return "helpLink"; }
        internal static string GetString191() { return "帮助文档"; }
        internal static string GetString192() { return "源文件"; }
        internal static string GetString193() { return "支持 .xyz .txt .csv .pts .ptx .las .laz .ply .e57 .rcs .rcp .vpc .az；也可把文件拖到窗口里。"; }
        internal static string GetString194() { return "输出"; }
        internal static string GetString195() { return "VPC（.vpc）\n阿准点云工作台的原生点云格式，可直接打开浏览。"; }
        internal static string GetString196() { return "AZ（.az，QUAVOTIA）\n压缩的 VPC 容器，体积更小，便于传输和归档。"; }
        internal static string GetString197() { return "已存在的输出文件不会被覆盖。"; }
        internal static string GetString198() { return "浏览…"; }
        internal static string GetString199() { return "输出文件夹"; }
        internal static string GetString200() { return "源单位"; }
        internal static string GetString201() { return "ASCII 列顺序"; }
        internal static string GetString202() { return "按名称前缀编号输出，不沿用源文件名"; }
        internal static string GetString203() { return "更多选项 ▾"; }
        internal static string GetString204() { return "输出名称"; }
        internal static string GetString205() { return "坐标倍率"; }
        internal static string GetString206() { return "坐标先按源单位换算为米，再乘以倍率。"; }
        internal static string GetString207() { return "LAS 颜色范围"; }
        internal static string GetString208() { return "LAS 强度范围"; }
        internal static string GetString209() { return "源坐标系 EPSG（0 表示不转换）"; }
        internal static string GetString210() { return "目标坐标系 EPSG"; }
        internal static string GetString211() { return "输入前两列顺序"; }
        internal static string GetString212() { return "源与目标 EPSG 须同时填写；地理坐标输入以度为单位。"; }
        internal static string GetString213() { return "最小点间距（毫米，0 关闭）"; }
        internal static string GetString214() { return "孤点过滤半径（毫米，0 关闭）"; }
        internal static string GetString215() { return "恢复默认选项"; }
        internal static string GetString216() { return "显示日志"; }
        internal static string GetString217() { return "docs"; }
        internal static string GetString218() { return "help.txt"; }
        internal static string GetString219() { return "找不到帮助文档。"; }
        internal static string GetString220() { return "无法打开帮助文档："; }
        internal static string GetString221() { return "无法打开官网："; }
        internal static string GetString222() { return "选择点云文件"; }
        internal static string GetString223() { return "点云文件|*.xyz;*.txt;*.csv;*.pts;*.ptx;*.las;*.laz;*.ply;*.e57;*.rcs;*.rcp;*.vpc;*.az|所有文件|*.*"; }
        internal static string GetString224() { return "选择输出文件夹"; }
        internal static string GetString225() { return "PointCloudConsole"; }
        internal static string GetString226() { return " · v"; }
        internal static string GetString227() { return "收起选项 ▴"; }
    }
}
