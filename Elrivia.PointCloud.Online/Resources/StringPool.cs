namespace Resources
{
    internal static class StringPool
    {
        internal static string GetString0() { return "Elrivia.PointCloud"; }
        internal static string GetString1() { return "elrivia-online-none-"; }
        internal static string GetString2() { return "N"; }
        internal static string GetString3() { return "usage"; }
        internal static string GetString4() { return "在线服务尚未初始化。"; }
        internal static string GetString5() { return "PointCloudConsole"; }
        internal static string GetString6() { return "account"; }
        internal static string GetString7() { return "session.bin"; }
        internal static string GetString8() { return "Elrivia.PointCloud.Online.json"; }
        internal static string GetString9() { return "PointCloudConverter"; }
        internal static string GetString10() { return "未知的产品名称。"; }
        internal static string GetString11() { return "版本号格式无效。"; }
        internal static string GetString12() { return "stable"; }
        internal static string GetString13() { return "brokerUrl"; }
        internal static string GetString14() { return "updates"; }
        internal static string GetString15() { return "manifestUrl"; }
        internal static string GetString16() { return "loopbackTest"; }
        internal static string GetString17() { return "True"; }
        internal static string GetString18() { return "testPublicKey"; }
        internal static string GetString19() { return "elrivia-update-2024"; }
        internal static string GetString20() { return "testKeyId"; }
        internal static string GetString21() { return "https"; }
        internal static string GetString22() { return "http"; }
        internal static string GetString23() { return "127.0.0.1"; }
        internal static string GetString24() { return "localhost"; }
        internal static string GetString25() { return "[::1]"; }
        internal static string GetString26() { return "服务地址无效：只接受 https 地址。"; }
        internal static string GetString27() { return "服务器返回的数据格式无效。"; }
        internal static string GetString28() { return ""; }
        internal static string GetString29() { return "服务器返回的数值无效。"; }
        internal static string GetString30() { return "操作已取消。"; }
        internal static string GetString31() { return "签名校验失败：更新信息不是由本产品的发布者签名的，已拒绝。"; }
        internal static string GetString32() { return "无法连接到服务器，请检查网络后重试。"; }
        internal static string GetString33() { return "Client"; }
        internal static string GetString34() { return "Elrivia.PointCloud.Online/"; }
        internal static string GetString35() { return "Bearer "; }
        internal static string GetString36() { return "application/json; charset=utf-8"; }
        internal static string GetString37() { return "服务器的响应无效。"; }
        internal static string GetString38() { return "服务器的响应超出允许的大小。"; }
        internal static string GetString39() { return "请求过于频繁，请稍后再试。"; }
        internal static string GetString40() { return "许可服务器拒绝了此请求。"; }
        internal static string GetString41() { return "许可服务器拒绝了此请求：登录无效或已过期。"; }
        internal static string GetString42() { return "网络请求失败。"; }
        internal static string GetString43() { return "未配置许可服务器地址。"; }
        internal static string GetString44() { return "POST"; }
        internal static string GetString45() { return "GET"; }
        internal static string GetString46() { return "."; }
        internal static string GetString47() { return ".tmp"; }
        internal static string GetString48() { return "updates"; }
        internal static string GetString49() { return ".revision"; }
        internal static string GetString50() { return "未配置更新服务器地址。"; }
        internal static string GetString51() { return "0.1.0.0"; }
        // The maker's update-signing public key is not in this project; this placeholder's modulus is SHA-512 of
        // "Elrivia update-signing key placeholder, no private key exists #0".."#3" (top and bottom bits set): nobody holds a private key for it.
        internal static string GetString52() { return "<RSAKeyValue><Modulus>2E0/PbHaGSt9qFF0P9ryLeEqwYLLjuPGfuoN9dClsJWKGPGCPychDdxDpA3ESUIFK3OmEUgph5+IM8C+bZdiP+37CmD1wnEJzUosSYuASL2EhAieyXaf63KN8rnpJcCpKDKBgmslU2MhSWACuY5OB54a/zeJ/ZH/dSTSd622UUgASnU8VZd2yYgKsPXWFFkFsJ2+bzw82sd7vJ4ggSIYXpa1wIVbt75Lgiyhcg3peL/oRv89qFDShorFqcaTLJtB/DNENyWUdcQ/0yw9DaNW0zvTuxm3+5aBU0Fkqs2yyQDjkiWs+7HrZXMv9yvwZvsZ9I++/KFc1DC8hBC+jas1BQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"; }
        internal static string GetString53() { return "format"; }
        internal static string GetString54() { return "keyId"; }
        internal static string GetString55() { return "更新信息的格式或签名密钥未知。"; }
        internal static string GetString56() { return "payload"; }
        internal static string GetString57() { return "signature"; }
        internal static string GetString58() { return "更新信息过大。"; }
        internal static string GetString59() { return "SHA256"; }
        internal static string GetString60() { return "product"; }
        internal static string GetString61() { return "platform"; }
        internal static string GetString62() { return "channel"; }
        internal static string GetString63() { return "version"; }
        internal static string GetString64() { return "url"; }
        internal static string GetString65() { return "sha256"; }
        internal static string GetString66() { return "size"; }
        internal static string GetString67() { return "packageType"; }
        internal static string GetString68() { return "revision"; }
        internal static string GetString69() { return "expiresUtc"; }
        internal static string GetString70() { return "notes"; }
        internal static string GetString71() { return "issuedUtc"; }
        internal static string GetString72() { return "windows-x64"; }
        internal static string GetString73() { return "^[0-9a-fA-F]{64}$"; }
        internal static string GetString74() { return "更新信息无效：产品、平台、渠道、版本、有效期或校验值不符。"; }
        internal static string GetString75() { return "zip"; }
        internal static string GetString76() { return "msi"; }
        internal static string GetString77() { return "更新信息中的安装包类型或下载地址无效。"; }
        internal static string GetString78() { return "保存的文件扩展名与安装包类型不符。"; }
        internal static string GetString79() { return "更新信息已过期，请重新检查更新。"; }
        internal static string GetString80() { return ".part"; }
        internal static string GetString81() { return "目标文件已存在。"; }
        internal static string GetString82() { return "-"; }
        internal static string GetString83() { return "下载的安装包大小或 SHA-256 校验值不符，已丢弃。"; }
        internal static string GetString84() { return "Elrivia.PointCloud.Online.Session"; }
        internal static string GetString85() { return "Elrivia.PointCloud.Online.Resources.app.ico"; }
        internal static string GetString86() { return "Microsoft YaHei UI"; }
        internal static string GetString87() { return ".usage.json"; }
        internal static string GetString88() { return "machineId"; }
        internal static string GetString89() { return "enabled"; }
        internal static string GetString90() { return "true"; }
        internal static string GetString91() { return "lastChecked"; }
        internal static string GetString92() { return "lastRenewed"; }
        internal static string GetString93() { return "previousChecked"; }
        internal static string GetString94() { return "previousRenewed"; }
        internal static string GetString95() { return "yyyy-MM-dd"; }
        internal static string GetString96() { return ".lock"; }
        internal static string GetString97() { return "LicenseCache"; }
        internal static string GetString98() { return "使用缓存文件已损坏。"; }
        internal static string GetString99() { return "/v1/usage/sync"; }
        internal static string GetString100() { return "schema"; }
        internal static string GetString101() { return "accepted"; }
        internal static string GetString102() { return "登录与激活"; }
        internal static string GetString103() { return "输入产品密钥并点击“激活”，然后填写显示名称，同意许可协议后点击“注册本机”。"; }
        internal static string GetString104() { return "产品密钥："; }
        internal static string GetString105() { return "显示名称："; }
        internal static string GetString106() { return "我已阅读并同意最终用户许可协议"; }
        internal static string GetString107() { return "token"; }
        internal static string GetString108() { return "已登录。许可证："; }
        internal static string GetString109() { return "license"; }
        internal static string GetString110() { return "在本机记录许可使用（使用缓存）"; }
        internal static string GetString111() { return "开启后，每次开始转换都会在本机记录日期，联网时在后台同步到许可服务器。"; }
        internal static string GetString112() { return "查看许可状态"; }
        internal static string GetString113() { return "退出登录"; }
        internal static string GetString114() { return "激活"; }
        internal static string GetString115() { return "注册本机"; }
        internal static string GetString116() { return "尚未登录。"; }
        internal static string GetString117() { return "关闭"; }
        internal static string GetString118() { return "正在激活…"; }
        internal static string GetString119() { return "请先阅读并同意最终用户许可协议。"; }
        internal static string GetString120() { return "请先输入产品密钥并点击“激活”。"; }
        internal static string GetString121() { return "正在连接许可服务器…"; }
        internal static string GetString122() { return "产品密钥已激活，请填写显示名称后点击“注册本机”。"; }
        internal static string GetString123() { return "注册成功。许可证："; }
        internal static string GetString124() { return "登录"; }
        internal static string GetString125() { return "软件更新"; }
        internal static string GetString126() { return "当前版本："; }
        internal static string GetString127() { return "可用的新版本："; }
        internal static string GetString128() { return "安装包大小（字节）："; }
        internal static string GetString129() { return "更新说明："; }
        internal static string GetString130() { return "保存安装包…"; }
        internal static string GetString131() { return "以后再说"; }
        internal static string GetString132() { return "\n请稍后重试。"; }
        internal static string GetString133() { return "\n请稍后再次检查更新，或从官方网站下载最新版本。"; }
        internal static string GetString134() { return "当前已是最新版本。"; }
        internal static string GetString135() { return "更新服务器提供的版本 "; }
        internal static string GetString136() { return " 低于当前版本，已忽略。"; }
        internal static string GetString137() { return "\n\n"; }
        internal static string GetString138() { return "检查更新"; }
        internal static string GetString139() { return "无法更改使用缓存设置，请稍后重试。"; }
        internal static string GetString140() { return "使用缓存"; }
        internal static string GetString141() { return "已在本机退出登录，正在通知许可服务器…"; }
        internal static string GetString142() { return "/v1/license/status"; }
        internal static string GetString143() { return "许可状态："; }
        internal static string GetString144() { return "/v1/license/deactivate"; }
        internal static string GetString145() { return "/v1/license/activate"; }
        internal static string GetString146() { return "productKey"; }
        internal static string GetString147() { return "activationToken"; }
        internal static string GetString148() { return "/v1/license/register"; }
        internal static string GetString149() { return "displayName"; }
        internal static string GetString150() { return "许可服务器没有返回登录凭据。"; }
        internal static string GetString151() { return "Windows 安装程序 (*.msi)|*.msi"; }
        internal static string GetString152() { return "ZIP 压缩包 (*.zip)|*.zip"; }
        internal static string GetString153() { return "Elrivia-"; }
        internal static string GetString154() { return "正在下载安装包…"; }
        internal static string GetString155() { return "安装包已保存，大小和 SHA-256 校验一致。"; }
        internal static string GetString156() { return "打开所在文件夹"; }
        internal static string GetString157() { return "explorer.exe"; }
        internal static string GetString158() { return "/select,\""; }
        internal static string GetString159() { return "\""; }
    }
}
