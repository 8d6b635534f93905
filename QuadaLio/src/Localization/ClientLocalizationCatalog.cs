/*
 * Looks up interface text by key and returns it in Simplified Chinese, English or Traditional
 * Chinese. A key is either a code such as "L0006" or the Simplified Chinese text itself. The
 * static constructor runs the three registration methods in a fixed order. Each of them calls
 * Register, which fills two ordinal dictionaries that share the same keys; after that the tables
 * are only read. Translate resolves the key, picks a branch with NormalizeLanguage, and for
 * Traditional Chinese passes the simplified text to ToTraditional, which applies whole-phrase
 * replacements first and then a per-character map. An unknown key falls back to its own text, and
 * "{0}"-style placeholders are returned for the caller to fill.
 */
namespace QuadaLio.Localization;

/// <summary>
/// This is a process-wide catalog, filled once by the static constructor and only read afterwards
/// through Translate. Lookups are ordinal, so a key must match its registered code or Chinese text
/// exactly, character for character.
/// </summary>
public static class ClientLocalizationCatalog
{
    /// <summary>
    /// This holds two kinds of key mapped to the simplified text: codes such as "L0001", and the
    /// simplified text itself.
    /// </summary>
    private static readonly Dictionary<string, string> ZhHans = new(StringComparer.Ordinal);
    /// <summary>
    /// This uses the same keys as ZhHans. An entry here is what the "en" language returns for that
    /// key.
    /// </summary>
    private static readonly Dictionary<string, string> English = new(StringComparer.Ordinal);

    /// <summary>
    /// Each call registers a code key together with its simplified and English text. Entries keyed
    /// by Chinese text, rather than a code, make that same text both the key and the simplified
    /// value. Texts containing "{0}" or "{1}" are returned unformatted, so the caller fills the
    /// placeholders.
    /// </summary>
    private static void RegisterCatalogPart1()
    {
        // Each code-keyed call here creates two keys, the code and its Chinese text. So
        // Translate("L0001", "en") and Translate("180天", "en") both give "180 days". In
        // Traditional Chinese "180天" is unchanged: no phrase matches, the digits are copied, and
        // "天" is not in the character map.
        Register("L0001", "180天", "180 days"); Register("L0002", "30天", "30 days"); Register("L0003", "7天", "7 days"); Register("L0004", "90天", "90 days"); Register("L0005", "一比一", "1:1");
        // The phrase pass runs before the character pass. Translate("L0007", "zh-Hant") first
        // turns "下载" into "下載" through the phrase table, then maps "维" to "維" and "码" to "碼",
        // giving "下載二維碼". Translate("下载", "en") gives "Download" through the text key that
        // Register added for L0006.
        Register("L0006", "下载", "Download"); Register("L0007", "下载二维码", "Download QR code"); Register("L0008", "下载贴纸包", "Download sticker pack"); Register("L0009", "个人资料", "Profile"); Register("L0010", "个性签名", "Signature");
        // L0011 is a whole sentence, and its text key matches only that exact sentence, so a
        // caller's literal with different punctuation or spacing is an unknown key and comes back
        // as passed. Translate("L0012", "zh-Hant") maps only "题" to "題", giving "主題模式". For L0013
        // the phrase "加载中" becomes "載入中" and the characters "维" and "码" are mapped, giving
        // "二維碼載入中..." with the ASCII dots kept.
        Register("L0011", "为团队提供清晰、稳定、安全的跨平台即时沟通体验。消息、联系人与文件集中管理，让协作更高效。", "Clear, stable, and secure cross-platform messaging for teams. Messages, contacts, and files stay organized so collaboration flows faster."); Register("L0012", "主题模式", "Theme mode"); Register("L0013", "二维码加载中...", "Loading QR code..."); Register("L0014", "人数上限", "Member limit"); Register("L0015", "会话保留", "Session retention");
        // Traced for Traditional Chinese, L0017 has the phrase "消息" replaced by "訊息" and then "条"
        // mapped to "條", giving "你收到一條新訊息". L0018 "保存" is a phrase entry and becomes "儲存" rather
        // than staying as it would under character mapping alone.
        Register("L0016", "余额、冻结资金与资金流水", "Balance, frozen funds, and transaction records"); Register("L0017", "你收到一条新消息", "You have a new message"); Register("L0018", "保存", "Save"); Register("L0019", "修改登录密码", "Change login password"); Register("L0020", "修改群头像", "Change group avatar");
        // Translate("L0022", "zh-Hant") finds no phrase and maps "许" to "許" and "别" to "別", giving
        // "允許別人搜索到我". L0021 "储存空间" matches a phrase of its own and becomes "儲存空間".
        Register("L0021", "储存空间", "Storage"); Register("L0022", "允许别人搜索到我", "Allow others to find me"); Register("L0023", "允许成员邀请", "Allow member invites"); Register("L0024", "允许通过二维码加我", "Allow adding me by QR code"); Register("L0025", "允许通过用户ID加我", "Allow adding me by user ID");
        // L0028 goes through the character pass only: "现", "会", "后", "续" and "开" become "現", "會",
        // "後", "續" and "開", giving "充值和提現入口會在後續開放". L0027 "充值" contains no mapped character, so
        // all three languages other than English return "充值".
        Register("L0026", "允许通过用户名加我", "Allow adding me by username"); Register("L0027", "充值", "Top up"); Register("L0028", "充值和提现入口会在后续开放", "Top-up and withdrawal will be available later"); Register("L0029", "入群审批", "Join approval"); Register("L0030", "全员禁言", "Mute all members");
        // L0031 puts "全选" in both dictionaries as a text key with English "Select all". Part 2
        // registers "全选" again with the same English, so the value looks the same either way.
        // L0035 "关闭" is a phrase entry and becomes "關閉".
        Register("L0031", "全选", "Select all"); Register("L0032", "全部会话", "All chats"); Register("L0033", "全部成员", "All members"); Register("L0034", "全部表情", "All emoji"); Register("L0035", "关闭", "Close");
        // Traced for Traditional Chinese, L0036 has "消息" replaced by "訊息" and then "关闭" by "關閉",
        // both through phrases, and the character pass maps "预", "览", "时", "会", "显", "这" and "语".
        // The result is "關閉訊息預覽時，會顯示這句提示語".
        Register("L0036", "关闭消息预览时，会显示这句提示语", "This text is shown when message preview is turned off"); Register("L0037", "写一句介绍自己的话", "Write a short introduction"); Register("L0038", "写一句打招呼的话，对方通过后即可开始聊天", "Write a greeting. You can chat after the other person accepts."); Register("L0039", "准备下载", "Preparing download"); Register("L0040", "创建群聊", "Create group");
        // Translate("L0044", "zh-Hant") shows that a phrase can change the length. "刷新" becomes
        // the four-character "重新整理", and the character pass then maps "会" and "话", giving
        // "重新整理會話". L0041 "删除" has no phrase and becomes "刪除" by characters.
        Register("L0041", "删除", "Delete"); Register("L0042", "删除好友", "Delete friend"); Register("L0043", "刷新", "Refresh"); Register("L0044", "刷新会话", "Refresh chats"); Register("L0045", "刷新联系人", "Refresh contacts");
        // Spaces and digits are copied as they are. Translate("L0048", "zh-Hant") maps "进" to "進"
        // and gives "前進 5 秒". L0049 changes only "单" to "單", giving "加入黑名單".
        Register("L0046", "刷新账单", "Refresh bills"); Register("L0047", "刷新资料", "Refresh profile"); Register("L0048", "前进 5 秒", "Forward 5s"); Register("L0049", "加入黑名单", "Block"); Register("L0050", "加我好友时需要验证", "Require verification to add me");
        // "加载中" and "加载更多" each have their own phrase, giving "載入中" and "載入更多". L0053 "反选" has
        // none and becomes "反選" by characters. The key "加载中" is different from the part 1 key
        // "加载中...", because lookups are ordinal.
        Register("L0051", "加载中", "Loading"); Register("L0052", "加载更多", "Load more"); Register("L0053", "反选", "Invert selection"); Register("L0054", "发消息", "Message"); Register("L0055", "发送名片", "Send card");
        // L0056 shows a phrase and a character mapping in one string: "好友申请" becomes "好友申請", then
        // "发" becomes "發", giving "發送好友申請". L0058 "取消" maps to itself as a phrase and has no
        // mapped characters, so it stays "取消".
        Register("L0056", "发送好友申请", "Send friend request"); Register("L0057", "发送申请", "Send request"); Register("L0058", "取消", "Cancel"); Register("L0059", "取消发送", "Cancel send"); Register("L0060", "取消引用", "Cancel quote");
        // Translate("L0061", "zh-Hant") replaces the phrase "文件" with "檔案" and maps "键" to "鍵" and
        // "为" to "為", giving "右鍵可另存為或定位檔案". L0062 "同意" passes through unchanged.
        Register("L0061", "右键可另存为或定位文件", "Right-click to save as or locate file"); Register("L0062", "同意", "Accept"); Register("L0063", "名片", "Card"); Register("L0064", "后续功能会在这里继续补充", "More features will be added here"); Register("L0065", "后退 5 秒", "Back 5s");
        // For L0068 the phrase "图片" becomes "圖片", and the character pass turns "与" into "與" and
        // "档" into "檔", giving "圖片與文檔同步". Only the listed phrases are replaced, so "文档" is
        // converted character by character.
        Register("L0066", "启用群二维码", "Enable group QR code"); Register("L0067", "图片", "Image"); Register("L0068", "图片与文档同步", "Sync images and documents"); Register("L0069", "在这里查看消息、保持联系，也可以从联系人发起新的聊天。", "View messages, stay in touch, or start a new chat from Contacts."); Register("L0070", "填写群名称，并选择至少一位好友加入群聊", "Enter a group name and select at least one friend");
        // L0073 "备注" is a phrase and becomes "備註"; per character it would only have become "備注".
        // L0075 has no phrase and its characters "观" and "肤" map to "觀" and "膚", giving "外觀皮膚".
        Register("L0071", "声音提醒", "Sound alert"); Register("L0072", "声音管理", "Sound management"); Register("L0073", "备注", "Remark"); Register("L0074", "复制昵称", "Copy nickname"); Register("L0075", "外观皮肤", "Accent color");
        // The key "好友 ID" contains a space. An ordinal lookup of "好友ID" without the space misses
        // and returns "好友ID" itself in every language. In Traditional Chinese the Latin letters
        // and the space are copied, so L0080 stays "好友 ID".
        Register("L0076", "多端协作", "Multi-device collaboration"); Register("L0077", "夜间模式", "Dark mode"); Register("L0078", "大号", "Large"); Register("L0079", "好友", "Friends"); Register("L0080", "好友 ID", "Friend ID");
        // L0083 "好友申请" is a phrase and becomes "好友申請". Translate("L0085", "zh-Hant") maps only "体"
        // to "體", giving "字體大小".
        Register("L0081", "好友与申请", "Friends & requests"); Register("L0082", "好友标签", "Friend tags"); Register("L0083", "好友申请", "Friend requests"); Register("L0084", "媒体预览", "Media preview"); Register("L0085", "字体大小", "Font size");
        // L0090 "密码" has no phrase of its own, because the phrase table lists only "支付密码", "登录密码"
        // and "请输入密码". So "码" becomes "碼" through the character map, giving "密碼".
        Register("L0086", "安全连接", "Secure connection"); Register("L0087", "完成", "Done"); Register("L0088", "完成时间", "Completed at"); Register("L0089", "定期修改密码可以提升账号安全性", "Changing your password regularly improves account security"); Register("L0090", "密码", "Password");
        // Translate("L0092", "zh-Hant") maps "黄" to "黃" and "鸭" to "鴨", giving "小黃鴨". The long
        // hint texts in L0094 and L0095 have no phrase entries and are converted only character by
        // character.
        Register("L0091", "小号", "Small"); Register("L0092", "小黄鸭", "Little Duck"); Register("L0093", "常用", "Frequent"); Register("L0094", "开启后，其他用户可以通过搜索入口找到你的账号", "When enabled, other users can find your account through search"); Register("L0095", "开启后，别人可以扫描你的二维码添加你", "When enabled, others can scan your QR code to add you");
        // L0100 "当前密码" contains no listed phrase, so it becomes "當前密碼" through "当" and "码". L0099
        // "引用" has no mapped characters and stays the same.
        Register("L0096", "开启后，别人可以输入你的用户 ID 添加你", "When enabled, others can add you by entering your user ID"); Register("L0097", "开启后，别人可以通过你的用户名添加你", "When enabled, others can add you by username"); Register("L0098", "开启后，对方需要通过申请才能成为好友", "When enabled, requests must be approved before becoming friends"); Register("L0099", "引用", "Quote"); Register("L0100", "当前密码", "Current password");
        // L0102 changes only "发" and "财", giving "恭喜發財，大吉大利"; the full-width comma is copied.
        // L0105 "我的" is in the phrase table mapped to itself, so that step leaves it as it is.
        Register("L0101", "录音时下滑到 X 后取消", "Slide down to X while recording to cancel"); Register("L0102", "恭喜发财，大吉大利", "Best wishes and good luck"); Register("L0103", "成员资料", "Member profile"); Register("L0104", "成员预览", "Member preview"); Register("L0105", "我的", "Me");
        // L0108 "手机号" is the first phrase with distinct source and target after the two language
        // names, and it becomes "手機號". L0110 maps "绝" to "絕", giving "拒絕".
        Register("L0106", "我的身份", "My role"); Register("L0107", "我知道了", "Got it"); Register("L0108", "手机号", "Phone number"); Register("L0109", "打开系统设置", "Open system settings"); Register("L0110", "拒绝", "Reject");
        // Translate("L0113", "zh-Hant") gives "按住錄音", because only "录" is mapped. L0115 maps "说"
        // and "话", giving "按住說話".
        Register("L0111", "拖到输入框发送", "Drop into the input box to send"); Register("L0112", "拼手气", "Lucky"); Register("L0113", "按住录音", "Hold to record"); Register("L0114", "按住按钮开始录音", "Hold the button to start recording"); Register("L0115", "按住说话", "Hold to talk");
        // L0117 "提现" becomes "提現". L0116 is a full sentence key; a lookup succeeds only when the
        // caller passes exactly the code or exactly this text.
        Register("L0116", "按当前保留天数立即清理超期设备会话", "Clean up expired device sessions using the current retention period"); Register("L0117", "提现", "Withdraw"); Register("L0118", "提示语设置", "Prompt text"); Register("L0119", "提示音", "Notification sound"); Register("L0120", "搜索好友", "Search friends");
        // For L0121 two phrases apply in array order: "账号" becomes "帳號" and "昵称" becomes "暱稱",
        // giving "搜索好友暱稱、帳號或 ID". Through phrases "账号" gets "帳" rather than the "賬" that the
        // character map would give.
        Register("L0121", "搜索好友昵称、账号或 ID", "Search friend nickname, account, or ID"); Register("L0122", "搜索成员昵称、ID 或身份", "Search member nickname, ID, or role"); Register("L0123", "搜索昵称、群名或 ID", "Search nickname, group name, or ID"); Register("L0124", "搜索消息、联系人或群聊", "Search messages, contacts, or groups"); Register("L0125", "搜索联系人", "Search contacts");
        // L0126 uses three phrases: "手机号", "账号" and "昵称" become "手機號", "帳號" and "暱稱". The slashes,
        // spaces and "ID" are copied, giving "搜索帳號 / 手機號 / 暱稱 / ID".
        Register("L0126", "搜索账号 / 手机号 / 昵称 / ID", "Search account / phone / nickname / ID"); Register("L0127", "播放/暂停", "Play/Pause"); Register("L0128", "支付密码", "Payment password"); Register("L0129", "收到和发出的好友申请会在右侧展示", "Received and sent friend requests are shown on the right"); Register("L0130", "收藏", "Favorites");
        // L0132 "文件" is a phrase and becomes "檔案", not a per-character form. In L0133 the same
        // phrase applies first, then "传" becomes "傳", giving "檔案互傳".
        Register("L0131", "放大", "Zoom in"); Register("L0132", "文件", "File"); Register("L0133", "文件互传", "File transfer"); Register("L0134", "新密码", "New password"); Register("L0135", "旧设备清理", "Old device cleanup");
        // L0136 "昵称" becomes "暱稱" through its phrase. L0137 has none, and "显", "与" and "观" are
        // mapped, giving "顯示與外觀".
        Register("L0136", "昵称", "Nickname"); Register("L0137", "显示与外观", "Display & appearance"); Register("L0138", "显示成员数量", "Show member count"); Register("L0139", "显示未读角标", "Show unread badge"); Register("L0140", "显示消息预览", "Show message preview");
        // Translate("L0142", "zh-Hant") maps "暂", "无" and "请", giving "暫無可邀請的好友". Keys in this row
        // are all distinct texts, so each text key carries the English of its own code.
        Register("L0141", "普通", "Normal"); Register("L0142", "暂无可邀请的好友", "No friends available to invite"); Register("L0143", "暂无好友标签", "No friend tags"); Register("L0144", "暂无好友申请", "No friend requests"); Register("L0145", "暂无登录设备", "No login devices");
        // The empty-state texts here have no phrase of their own and are converted per character;
        // "暂" and "无" become "暫" and "無" wherever they appear.
        Register("L0146", "暂无账单记录", "No bills yet"); Register("L0147", "更新时间", "Updated at"); Register("L0148", "最大化预览窗口", "Maximize preview window"); Register("L0149", "最近活跃", "Last active"); Register("L0150", "最近登录", "Last login");
        // L0151 "有新消息" becomes "有新訊息" through the phrase "消息". L0152 "服务地址" is a whole phrase and
        // becomes "服務位址"; per character it would have been "服務地址".
        Register("L0151", "有新消息", "New messages"); Register("L0152", "服务地址", "Server address"); Register("L0153", "松开发送，下滑到 X 后取消", "Release to send, slide down to X to cancel"); Register("L0154", "松开后自动上传图片、视频或文件", "Release to upload images, videos, or files"); Register("L0155", "查看全部成员", "View all members");
        // L0157 "桃子" and L0159 "橙" contain no mapped characters, so they come out unchanged in
        // Traditional Chinese. Their text keys still resolve in English, for example
        // Translate("橙", "en") gives "Orange".
        Register("L0156", "标准", "Standard"); Register("L0157", "桃子", "Peach"); Register("L0158", "桌面原生体验", "Native desktop experience"); Register("L0159", "橙", "Orange"); Register("L0160", "欢迎使用 IMPC", "Welcome to IMPC");
        // L0161 traced: the phrase "下载" becomes "下載", then "贴" and "纸" map to "貼" and "紙", giving
        // "正在下載貼紙包". L0162 "正在保存文件" is registered again in part 2 with the same English.
        Register("L0161", "正在下载贴纸包", "Downloading sticker pack"); Register("L0162", "正在保存文件", "Saving file"); Register("L0163", "正在加载...", "Loading..."); Register("L0164", "正在加载好友", "Loading friends"); Register("L0165", "正在同步设备信息", "Syncing device info");
        // For L0170 the phrase "消息" is replaced first, so the later phrase entry "消息免打扰" no longer
        // matches. The character pass then maps "扰" to "擾", giving "訊息免打擾".
        Register("L0166", "正在同步钱包信息", "Syncing wallet info"); Register("L0167", "正在同步隐私设置", "Syncing privacy settings"); Register("L0168", "注册时间", "Registered at"); Register("L0169", "消息", "Messages"); Register("L0170", "消息免打扰", "Do Not Disturb");
        // L0175 contains none of the listed phrases, so "账" becomes "賬" through the character map,
        // and "转", "说" and "选" are mapped too, giving "添加轉賬說明（可選）". The full-width parentheses are
        // copied.
        Register("L0171", "消息通知", "Message notifications"); Register("L0172", "添加与搜索权限", "Add & search permissions"); Register("L0173", "添加好友", "Add friend"); Register("L0174", "添加群成员", "Add group members"); Register("L0175", "添加转账说明（可选）", "Add transfer note (optional)");
        // L0178 "用户 ID" is a phrase with target "使用者 ID", so the result is three characters longer
        // than the input. L0179 converts per character to "用頓號或逗號分隔標簽".
        Register("L0176", "清空聊天记录", "Clear chat history"); Register("L0177", "点击左侧账单查看资金流水", "Click Bills on the left to view transaction records"); Register("L0178", "用户 ID", "User ID"); Register("L0179", "用顿号或逗号分隔标签", "Separate tags with commas"); Register("L0180", "登录即表示你已阅读并同意服务协议与隐私政策。", "By signing in, you agree to the Terms of Service and Privacy Policy.");
        // L0182 "登录密码" matches its own phrase and becomes "登入密碼". Per character it would have been
        // "登錄密碼", because the map turns "录" into "錄".
        Register("L0181", "登录安全", "Login security"); Register("L0182", "登录密码", "Login password"); Register("L0183", "登录设备列表", "Login device list"); Register("L0184", "登录账号", "Sign in"); Register("L0185", "确认发红包", "Confirm red packet");
        // L0186 "确认新密码" becomes "確認新密碼". Part 3 registers the same text as a key again with the
        // same English, so Translate("确认新密码", "en") stays "Confirm new password".
        Register("L0186", "确认新密码", "Confirm new password"); Register("L0187", "确认转账", "Confirm transfer"); Register("L0188", "祝福语", "Greeting"); Register("L0189", "禁止成员互加好友", "Forbid members from adding each other"); Register("L0190", "移除", "Remove");
        // L0193 "简体中文" is the first entry of the phrase table and becomes "簡體中文". Because keys are
        // ordinal, Translate("L0193", "en") gives "Simplified Chinese", whatever language the
        // caller passes as the key text.
        Register("L0191", "移除群成员", "Remove group members"); Register("L0192", "签名", "Signature"); Register("L0193", "简体中文", "Simplified Chinese"); Register("L0194", "管理个人资料和账号信息", "Manage profile and account information"); Register("L0195", "管理客户端体验和通知提醒", "Manage client experience and notifications");
        // L0199 is stored already in Traditional characters. Its phrase maps it to itself, and "體"
        // is not a key of the character map, whose keys are simplified characters, so
        // Translate("L0199", "zh-Hant") returns "繁體中文" unchanged.
        Register("L0196", "粉", "Pink"); Register("L0197", "系统通知权限", "System notification permission"); Register("L0198", "紫", "Purple"); Register("L0199", "繁體中文", "Traditional Chinese"); Register("L0200", "红", "Red");
        // L0203 traced: "红", "发" and "败" map to "紅", "發" and "敗", giving "紅包發送失敗". L0201 gives
        // "紅包".
        Register("L0201", "红包", "Red packet"); Register("L0202", "红包份数", "Red packet count"); Register("L0203", "红包发送失败", "Red packet failed"); Register("L0204", "红包类型", "Red packet type"); Register("L0205", "绿", "Green");
        // L0207 "缓存占用" is a phrase and becomes "快取佔用", which the character map alone could not
        // produce, because "缓" would only become "緩".
        Register("L0206", "缓存包含图片、视频、文件、贴纸和本机聊天记录；清理后服务器消息不受影响。", "Cache includes images, videos, files, stickers, and local chat history. Server messages are not affected after cleanup."); Register("L0207", "缓存占用", "Cache usage"); Register("L0208", "编辑备注", "Edit remark"); Register("L0209", "编辑标签", "Edit tags"); Register("L0210", "编辑群公告", "Edit group notice");
        // Translate("L0214", "zh-Hant") maps "顶" to "頂", giving "置頂". L0215 "置顶会话" matches the
        // phrase of the same text and becomes "置頂會話".
        Register("L0211", "编辑群简介", "Edit group description"); Register("L0212", "编辑资料", "Edit profile"); Register("L0213", "缩小", "Zoom out"); Register("L0214", "置顶", "Pinned"); Register("L0215", "置顶会话", "Pin chat");
        // L0218 "群二维码" is a phrase whose target "群 QR Code" mixes Latin letters in. The later
        // character pass leaves those letters alone, so that is the final result. L0216 "群 ID"
        // contains no mapped character.
        Register("L0216", "群 ID", "Group ID"); Register("L0217", "群主 ID", "Owner ID"); Register("L0218", "群二维码", "Group QR code"); Register("L0219", "群公告", "Group notice"); Register("L0220", "群名称", "Group name");
        // L0223 registers the text key "群管理" with English "Group management". Part 2 later
        // registers "群管理" with "Admin", so Translate("群管理", "en") gives "Admin" while
        // Translate("L0223", "en") still gives "Group management".
        Register("L0221", "群简介", "Group description"); Register("L0222", "群简介（可选）", "Group description (optional)"); Register("L0223", "群管理", "Group management"); Register("L0224", "群类型", "Group type"); Register("L0225", "群聊", "Groups");
        // L0227 "联系人" is a phrase and becomes "聯絡人"; per character only "联" would change, giving
        // "聯系人".
        Register("L0226", "群聊资料", "Group profile"); Register("L0227", "联系人", "Contacts"); Register("L0228", "自动终止旧会话", "Auto terminate old sessions"); Register("L0229", "蓝", "Blue"); Register("L0230", "表情", "Emoji");
        // L0234 "设置" is a phrase and becomes "設定", while per character it would be "設置". This
        // phrase also rewrites any longer text containing "设置", such as L0241.
        Register("L0231", "视频", "Video"); Register("L0232", "设备名称", "Device name"); Register("L0233", "设备独立识别", "Device identification"); Register("L0234", "设置", "Settings"); Register("L0235", "试听", "Preview");
        // For L0240 the phrase "登录密码" is replaced first, then "请" and "输" are mapped, giving
        // "請再次輸入新登入密碼". L0238 "语言" matches its own phrase and becomes "語言".
        Register("L0236", "该设置项暂未开放", "This setting is not available yet"); Register("L0237", "详情", "Details"); Register("L0238", "语言", "Language"); Register("L0239", "语音", "Voice"); Register("L0240", "请再次输入新登录密码", "Enter the new login password again");
        // L0241 traced: the phrase "登录密码" becomes "登入密碼", then the phrase "设置" becomes "設定", and
        // the characters "请" and "个" are mapped. "6-32" is copied, giving "請設定 6-32 個字符的新登入密碼".
        Register("L0241", "请设置 6-32 个字符的新登录密码", "Set a new login password with 6-32 characters"); Register("L0242", "请输入备注", "Enter remark"); Register("L0243", "请输入密码", "Enter password"); Register("L0244", "请输入当前登录密码", "Enter current login password"); Register("L0245", "请输入手机号", "Enter phone number");
        // L0248 passes through the identity phrase "群公告" and the mapping of "请" and "输", giving
        // "請輸入群公告，支持多行輸入".
        Register("L0246", "请输入新登录密码", "Enter new login password"); Register("L0247", "请输入昵称", "Enter nickname"); Register("L0248", "请输入群公告，支持多行输入", "Enter group notice, multiple lines supported"); Register("L0249", "请输入群简介，支持多行输入", "Enter group description, multiple lines supported"); Register("L0250", "请输入账号", "Enter account");
        // L0251 "账单" and L0252 "账号" are both phrases and become "帳單" and "帳號". L0254 "账户余额" is
        // also a phrase and becomes "帳戶餘額".
        Register("L0251", "账单", "Bills"); Register("L0252", "账号", "Account"); Register("L0253", "账号信息", "Account info"); Register("L0254", "账户余额", "Balance"); Register("L0255", "资料加载中", "Loading profile");
        // Translate("L0257", "zh-Hant") maps "随" and "统", giving "跟隨系統". L0258 "转发" becomes "轉發".
        Register("L0256", "超大", "Extra large"); Register("L0257", "跟随系统", "Follow system"); Register("L0258", "转发", "Forward"); Register("L0259", "转账", "Transfer"); Register("L0260", "转账单号", "Transfer No.");
        // L0264 is matched only as the exact full sentence or by its code; a shortened sentence
        // from a caller is an unknown key and comes back untranslated.
        Register("L0261", "转账失败", "Transfer failed"); Register("L0262", "转账金额", "Transfer amount"); Register("L0263", "输入搜索内容后会自动显示结果", "Results appear automatically after you enter search text"); Register("L0264", "输入账号、手机号、昵称或 ID，实时搜索可添加的用户", "Enter account, phone, nickname, or ID to search users in real time"); Register("L0265", "返回", "Back");
        // L0267 and L0268 each match a phrase of the same text and become "還沒有加入群組" and "還沒有好友".
        Register("L0266", "还没有人领取这个红包", "No one has claimed this red packet yet"); Register("L0267", "还没有加入群组", "No groups yet"); Register("L0268", "还没有好友", "No friends yet"); Register("L0269", "这条聊天记录暂无可预览内容", "No preview available for this chat record"); Register("L0270", "连接企业服务，继续你的沟通协作", "Connect to the enterprise service and continue collaborating");
        // Translate("L0274", "en") gives "Select a friend to view profile". The same text used as
        // a key gives the same English, because Register added it by TryAdd and nothing later
        // replaced it.
        Register("L0271", "退出", "Log out"); Register("L0272", "选择一个标签查看好友", "Select a tag to view friends"); Register("L0273", "选择一个群组查看资料", "Select a group to view profile"); Register("L0274", "选择一位好友查看资料", "Select a friend to view profile"); Register("L0275", "选择好友或群聊名片发送到当前会话", "Choose a friend or group card to send to the current chat");
        // L0278 "钱包" becomes "錢包" through its phrase. L0279 "靓号" has no phrase and becomes "靚號" by
        // characters.
        Register("L0276", "选择转发", "Select to forward"); Register("L0277", "邀请", "Invite"); Register("L0278", "钱包", "Wallet"); Register("L0279", "靓号", "Vanity ID"); Register("L0280", "领取列表", "Claim list");
        // L0281 "黄" becomes "黃". Single-character keys work the same as longer ones;
        // Translate("黄", "en") gives "Yellow".
        Register("L0281", "黄", "Yellow"); Register("L0282", "允许普通成员撤回消息", "Allow regular members to revoke messages"); Register("L0283", "新成员可查看入群前历史消息", "New members can view history before joining"); Register("L0284", "邀请进群提示", "Invite prompt"); Register("L0285", "隐藏踢人提示", "Hide remove prompts");
        // L0290 traced: the phrase "文件" becomes "檔案", then "详" becomes "詳", giving "檔案詳情". The
        // long switch descriptions before it convert per character only.
        Register("L0286", "隐藏禁言提示", "Hide mute prompts"); Register("L0287", "开启后，群主或管理员邀请成员进群时，群聊内会显示提示。", "When on, the chat shows a prompt when the owner or an admin invites members."); Register("L0288", "开启后，群主或管理员移出成员时，群聊内不显示提示。", "When on, the chat does not show a prompt when the owner or an admin removes members."); Register("L0289", "开启后，群主或管理员禁言或解除禁言成员时，群聊内不显示提示。", "When on, the chat does not show a prompt when the owner or an admin mutes or unmutes members."); Register("L0290", "文件详情", "File Details");
        // L0295 ends with a single ellipsis character, so its text key differs from "正在下载文件" in
        // part 3. In Traditional Chinese the phrases "文件" and "下载" give "正在下載檔案…".
        Register("L0291", "未命名文件", "Unnamed file"); Register("L0292", "用其他应用打开", "Open with Another App"); Register("L0293", "下载文件", "Download File"); Register("L0294", "预览文件", "Preview File"); Register("L0295", "正在下载文件…", "Downloading file…");
        // L0296 "计算中" is also registered as its own key in part 2 with the same English. L0297
        // becomes "檔案下載完成" through two phrases.
        Register("L0296", "计算中", "Calculating"); Register("L0297", "文件下载完成", "File downloaded"); Register("L0298", "文件处理失败", "File operation failed"); Register("L0299", "办公文档", "Office Document"); Register("L0300", "电子书", "E-book");
        // The file category names convert by characters only: L0302 gives "位圖" and L0304 gives "相機
        // RAW", with the Latin word copied.
        Register("L0301", "纯文本", "Plain Text"); Register("L0302", "位图", "Bitmap Image"); Register("L0303", "矢量图", "Vector Image"); Register("L0304", "相机 RAW", "Camera RAW"); Register("L0305", "图标/光标", "Icon/Cursor");
        // L0308 "压缩包" becomes "壓縮包". L0309 "磁盘镜像" maps "盘" and "镜", giving "磁盤鏡像".
        Register("L0306", "音频", "Audio"); Register("L0307", "字幕", "Subtitle"); Register("L0308", "压缩包", "Archive"); Register("L0309", "磁盘镜像", "Disk Image"); Register("L0310", "Windows 程序", "Windows Program");
        // L0314 "源代码" becomes "源代碼". L0312 and L0315 contain no listed phrase and change only
        // characters that appear in the map.
        Register("L0311", "Linux/Mac 程序", "Linux/Mac Program"); Register("L0312", "移动端安装包", "Mobile Package"); Register("L0313", "Java 文件", "Java File"); Register("L0314", "源代码", "Source Code"); Register("L0315", "网页文件", "Web File");
        // L0316 "配置文件" becomes "配置檔案" through the phrase "文件". L0319 "数据库" maps all three
        // characters, giving "數據庫".
        Register("L0316", "配置文件", "Configuration"); Register("L0317", "表格数据", "Tabular Data"); Register("L0318", "日志/临时文件", "Log/Temporary File"); Register("L0319", "数据库", "Database"); Register("L0320", "字体", "Font");
        // L0325 traced: "证", "书" and "钥" map to "證", "書" and "鑰", and the slash is copied, giving
        // "證書/密鑰". L0321 "3D 模型" is unchanged.
        Register("L0321", "3D 模型", "3D Model"); Register("L0322", "工业 CAD", "Industrial CAD"); Register("L0323", "系统库/驱动", "System Library/Driver"); Register("L0324", "固件镜像", "Firmware Image"); Register("L0325", "证书/密钥", "Certificate/Key");
        // From "积分" on, keys are Chinese text rather than codes. Register then writes the text key
        // through the indexer, and its TryAdd calls find that key already present and change
        // nothing. Translate("积分", "zh-Hant") gives "積分".
        Register("L0326", "其他文件", "Other File"); Register("L0327", "查看详情", "View details"); Register("L0328", "官方", "Official"); Register("积分","积分","Points"); Register("我的积分","我的积分","My points");
        // These keys must match the caller's text exactly, including full-width punctuation such
        // as "、". Translate("签到日历", "en") gives "Check-in calendar".
        Register("积分明细","积分明细","Point details"); Register("签到、日历和积分兑换","签到、日历和积分兑换","Check-in, calendar, and point conversion"); Register("签到日历、近期记录和兑换配置","签到日历、近期记录和兑换配置","Check-in calendar, recent records, and conversion settings"); Register("签到日历","签到日历","Check-in calendar"); Register("近期签到","近期签到","Recent check-ins");
        // "条记录" has a lowercase English value, "records". Translate returns it as stored and does
        // not adjust case or spacing for surrounding text.
        Register("近期积分入账记录","近期积分入账记录","Recent point credits"); Register("签到记录","签到记录","Check-in records"); Register("点击左侧近期签到查看记录","点击左侧近期签到查看记录","Click Recent check-ins on the left to view records"); Register("暂无签到记录","暂无签到记录","No check-in records"); Register("条记录","条记录","records");
        // "加载中..." is a separate key from L0051 "加载中"; in Traditional Chinese its phrase gives
        // "載入中...". "今日已签到，明天继续" becomes "今日已簽到，明天繼續".
        Register("积分数据加载中...","积分数据加载中...","Loading point data..."); Register("加载中...","加载中...","Loading..."); Register("今日未签到，点按钮立即领取积分","今日未签到，点按钮立即领取积分","Not checked in today. Tap the button to claim points"); Register("今日已签到，明天继续","今日已签到，明天继续","Checked in today. Come back tomorrow"); Register("今日已签到，请明天再来","今日已签到，请明天再来","Already checked in today. Come back tomorrow");
        // Translate("签到成功，积分已到账", "zh-Hant") maps "签", "积" and "账", giving "簽到成功，積分已到賬", because
        // "到账" is not a listed phrase.
        Register("签到成功，积分已到账","签到成功，积分已到账","Check-in successful. Points credited"); Register("签到功能暂未开放","签到功能暂未开放","Check-in is not available yet"); Register("签到中...","签到中...","Checking in..."); Register("今日已签","今日已签","Checked in"); Register("立即签到","立即签到","Check in now");
        // The placeholders pass through unchanged. If a caller formats the English "Check in {0}
        // more days to earn {1} points" with string.Format using 3 and 50, the result is "Check in
        // 3 more days to earn 50 points".
        Register("连续签到","连续签到","Streak"); Register("累计签到","累计签到","Total check-ins"); Register("签到奖励","签到奖励","Check-in reward"); Register("已完成本轮连续签到奖励","已完成本轮连续签到奖励","All streak rewards completed"); Register("再连续签到{0}天，可得{1}积分奖励","再连续签到{0}天，可得{1}积分奖励","Check in {0} more days to earn {1} points");
        // Placeholders survive the Traditional conversion because braces and digits are not in the
        // map: "每 {0} 积分 = 1 元，点击兑换" becomes "每 {0} 積分 = 1 元，點擊兌換". Formatting the English with
        // 100 gives "Every 100 points = ¥1. Tap to convert".
        Register("积分兑换余额","积分兑换余额","Convert points to balance"); Register("积分兑换余额暂未开放","积分兑换余额暂未开放","Point conversion is not available yet"); Register("每 {0} 积分 = 1 元，点击兑换","每 {0} 积分 = 1 元，点击兑换","Every {0} points = ¥1. Tap to convert"); Register("请输入要兑换的积分（{0} 积分 = 1 元）","请输入要兑换的积分（{0} 积分 = 1 元）","Enter points to convert ({0} points = ¥1)"); Register("请输入积分数量","请输入积分数量","Enter point amount");
        // "兑换成功，到账 ¥{0}" keeps the currency sign and placeholder in all three languages;
        // formatting the English with "2.00" gives "Converted successfully. ¥2.00 credited".
        Register("立即兑换","立即兑换","Convert now"); Register("提交中...","提交中...","Submitting..."); Register("兑换成功","兑换成功","Converted successfully"); Register("兑换成功，到账 ¥{0}","兑换成功，到账 ¥{0}","Converted successfully. ¥{0} credited");
    }

    /// <summary>
    /// Every entry here is keyed by its own Chinese text. Some texts repeat ones already
    /// registered, which only replaces the English value stored for that key.
    /// </summary>
    private static void RegisterCatalogPart2()
    {
        // Each key in this part is its own simplified text, so Translate(key, "zh-Hans") returns
        // the key unchanged, and registration matters only for English and for being found as a
        // known key. "朋友圈" has no mapped characters.
        Register("朋友圈", "朋友圈", "Moments");
        // Here the phrase "消息" is replaced before the phrase "消息与通知" is tried, so the longer one
        // no longer matches. The character pass then turns "与" into "與", giving "訊息與通知" all the
        // same.
        Register("消息与通知", "消息与通知", "Messages & notifications");
        Register("声音提醒、消息预览和系统通知", "声音提醒、消息预览和系统通知", "Sound alerts, message previews, and system notifications");
        Register("隐私与安全", "隐私与安全", "Privacy & security");
        Register("隐私权限、黑名单与安全策略", "隐私权限、黑名单与安全策略", "Privacy permissions, blacklist, and security policies");
        // "账号与安全" follows the same path: "账号" becomes "帳號" first, and "与" is then mapped by
        // character, giving "帳號與安全".
        Register("账号与安全", "账号与安全", "Account & security");
        Register("登录保护、密码与账号状态", "登录保护、密码与账号状态", "Login protection, password, and account status");
        // "黑名单" becomes "黑名單" by character. This text key is distinct from L0049 "加入黑名单"; ordinal
        // matching never treats one as part of the other.
        Register("黑名单", "黑名单", "Blacklist");
        Register("查看已加入黑名单的好友", "查看已加入黑名单的好友", "View blocked contacts");
        Register("黑名单信息会在这里显示", "黑名单信息会在这里显示", "Blacklist information appears here");
        Register("正在同步黑名单", "正在同步黑名单", "Syncing blacklist");
        Register("暂无黑名单", "暂无黑名单", "No blocked contacts");
        Register("加载更多黑名单", "加载更多黑名单", "Load more blocked contacts");
        // "设备" is a phrase and becomes "裝置" rather than the per-character "設備". Any later key
        // containing "设备" gets this replacement too.
        Register("设备", "设备", "Devices");
        Register("登录设备和当前客户端信息", "登录设备和当前客户端信息", "Login devices and current client information");
        // "通用" maps to itself in the phrase table and has no mapped characters, so every language
        // other than English returns "通用".
        Register("通用", "通用", "General");
        Register("聊天设置", "聊天设置", "Chat settings");
        Register("默认", "默认", "Default");
        Register("聊天背景", "聊天背景", "Chat background");
        Register("选择图片", "选择图片", "Choose picture");
        Register("入口设置", "入口设置", "Entry settings");
        Register("打开新实例", "打开新实例", "Open new instance");
        // Traced: "换", "节" and "点" map to "換", "節" and "點", giving "切換節點".
        Register("切换节点", "切换节点", "Switch node");
        Register("切换中", "切换中", "Switching");
        // The phrase "保存" becomes "儲存", and "检" and "测" are mapped; "并" is not in the map and
        // stays, giving "儲存并檢測".
        Register("保存并检测", "保存并检测", "Save and check");
        Register("正在检测...", "正在检测...", "Checking...");
        // "已添加为好友" becomes "已添加為好友", since only "为" is mapped.
        Register("已添加为好友", "已添加为好友", "Friend added");
        // Color names convert per character: "晴空蓝" becomes "晴空藍" and "薄荷绿" becomes "薄荷綠".
        Register("晴空蓝", "晴空蓝", "Sky blue");
        Register("薄荷绿", "薄荷绿", "Mint green");
        Register("丁香紫", "丁香紫", "Lilac");
        Register("暖阳橙", "暖阳橙", "Sunny orange");
        Register("语言、存储和跨平台通用体验", "语言、存储和跨平台通用体验", "Language, storage, and cross-platform experience");
        // "我的群组" is matched as a whole phrase before the later identity phrase "我的" is tried,
        // giving "我的群組".
        Register("我的群组", "我的群组", "My groups");
        // These single-color keys are distinct from the one-character keys "蓝", "红" and others
        // from part 1; "蓝色" and "蓝" each need their own entry.
        Register("蓝色", "蓝色", "Blue");
        Register("红色", "红色", "Red");
        Register("橙色", "橙色", "Orange");
        Register("紫色", "紫色", "Purple");
        Register("黄色", "黄色", "Yellow");
        Register("绿色", "绿色", "Green");
        Register("粉色", "粉色", "Pink");
        // "计算中" was already a text key from L0296. Registering it again writes the same values
        // through the indexer, so nothing changes.
        Register("计算中", "计算中", "Calculating");
        Register("计算缓存大小", "计算缓存大小", "Calculate cache size");
        Register("清理中", "清理中", "Cleaning");
        // "清理缓存" is a phrase and becomes "清理快取". It is registered again later in this part with
        // identical English.
        Register("清理缓存", "清理缓存", "Clear cache");
        Register("正在计算缓存占用", "正在计算缓存占用", "Calculating cache usage");
        Register("缓存占用已更新", "缓存占用已更新", "Cache usage updated");
        Register("缓存已清理", "缓存已清理", "Cache cleared");
        Register("正在清理缓存", "正在清理缓存", "Clearing cache");
        // Three phrases apply, "文件", "图片" and "视频", and then "资" is mapped, giving "圖片、影片、檔案等資源".
        Register("图片、视频、文件等资源", "图片、视频、文件等资源", "Images, videos, files, and resources");
        Register("本机聊天记录", "本机聊天记录", "Local chat history");
        // "未开启" becomes "未開啟". The English "Off" is also the value of "已关闭"; different keys can
        // share the same English.
        Register("未开启", "未开启", "Off");
        Register("正在加载", "正在加载", "Loading");
        Register("加载更多设备", "加载更多设备", "Load more devices");
        Register("处理中", "处理中", "Processing");
        Register("终止其他设备", "终止其他设备", "Terminate other devices");
        Register("清理旧会话", "清理旧会话", "Clean old sessions");
        Register("保留", "保留", "Keep");
        // The English "days of active devices" starts in lowercase, and Translate returns it
        // unchanged. In Traditional Chinese the phrase "设备" and the characters "内" and "跃" give
        // "天內活躍裝置".
        Register("天内活跃设备", "天内活跃设备", "days of active devices");
        Register("已选择", "已选择", "Selected");
        // "人" maps to "people" in English. A one-character key like this is matched only when the
        // whole key is exactly that character.
        Register("人", "人", "people");
        Register("转给", "转给", "Transfer to");
        // The English value "Group ID: " ends with a space that Translate keeps. This key, with a
        // full-width colon and no space, is a different key from L0216 "群 ID".
        Register("群ID：", "群ID：", "Group ID: ");
        Register("用户ID：", "用户ID：", "User ID: ");
        Register("正在转账", "正在转账", "Transferring");
        Register("已申请", "已申请", "Requested");
        // "申请加入群聊" becomes "申請加入群聊": the phrase "群聊" maps to itself and only "请" changes.
        Register("申请加入群聊", "申请加入群聊", "Request to join group");
        Register("好友资料", "好友资料", "Friend profile");
        Register("用户", "用户", "User");
        // "登录" alone is not in the phrase table, so the character map turns "录" into "錄", giving
        // "登錄". Inside "登录密码" the phrase gives "登入" instead.
        Register("登录", "登录", "Log in");
        Register("正在登录...", "正在登录...", "Logging in...");
        Register("可在系统设置中管理通知权限", "可在系统设置中管理通知权限", "Manage notification permissions in system settings");
        Register("当前系统暂不支持", "当前系统暂不支持", "Not supported on this system yet");
        Register("暂无分组", "暂无分组", "No groups");
        Register("取消置顶", "取消置顶", "Unpin");
        Register("取消免打扰", "取消免打扰", "Turn off Do Not Disturb");
        // "分组" becomes "分組" by character. Its English "Groups" is the same as the English of L0225
        // "群聊"; the keys stay separate.
        Register("分组", "分组", "Groups");
        Register("会话分组", "会话分组", "Chat group");
        Register("按分组整理聊天", "按分组整理聊天", "Organize chats by group");
        Register("按分组整理聊天，会话再多也能快速找到", "按分组整理聊天，会话再多也能快速找到", "Organize chats by group and find them quickly.");
        Register("分组会帮你把常用会话归类，打开聊天更快一步。", "分组会帮你把常用会话归类，打开聊天更快一步。", "Groups keep frequent chats organized and one step closer.");
        Register("选择左侧分组查看会话", "选择左侧分组查看会话", "Select a group on the left to view chats");
        Register("这些会话还没有加入任何分组", "这些会话还没有加入任何分组", "These chats are not in any group yet");
        Register("暂无未分组会话", "暂无未分组会话", "No ungrouped chats");
        Register("这个分组里还没有会话", "这个分组里还没有会话", "No chats in this group yet");
        Register("未分组", "未分组", "Ungrouped");
        // "个会话" returns the lowercase fragment "chats" in English, and "個會話" in Traditional
        // Chinese.
        Register("个会话", "个会话", "chats");
        Register("正在加载分组", "正在加载分组", "Loading groups");
        Register("暂无分组，点击右上角新建", "暂无分组，点击右上角新建", "No groups yet. Create one from the top right.");
        Register("分组加载失败，请稍后重试", "分组加载失败，请稍后重试", "Failed to load groups. Please try again later.");
        Register("正在加载会话", "正在加载会话", "Loading chats");
        Register("正在加载更多", "正在加载更多", "Loading more");
        Register("已全部加载完成", "已全部加载完成", "All chats loaded");
        Register("新建分组", "新建分组", "New group");
        Register("重命名分组", "重命名分组", "Rename group");
        Register("重命名", "重命名", "Rename");
        Register("给常用会话建立一个清晰的入口", "给常用会话建立一个清晰的入口", "Create a clean entry for frequent chats");
        Register("修改后会同步到当前账号的会话分组", "修改后会同步到当前账号的会话分组", "Changes sync to this account's chat groups");
        Register("输入分组名称", "输入分组名称", "Enter group name");
        // Traced: "个", "组", "会", "复" and "创" are mapped, giving "最多32個字符，同名分組不會重復創建".
        Register("最多32个字符，同名分组不会重复创建", "最多32个字符，同名分组不会重复创建", "Up to 32 characters. Duplicate names are not allowed.");
        Register("删除分组", "删除分组", "Delete group");
        // The English value holds escaped quotes around the placeholder. Formatting it with
        // string.Format and "Work" gives: Delete group "Work"? Chats will not be deleted.
        Register("确定删除“{0}”分组吗？会话不会被删除。", "确定删除“{0}”分组吗？会话不会被删除。", "Delete group \"{0}\"? Chats will not be deleted.");
        Register("删除会话", "删除会话", "Delete chat");
        Register("剪切", "剪切", "Cut");
        Register("复制", "复制", "Copy");
        Register("粘贴", "粘贴", "Paste");
        // "全选" already exists as a text key from L0031. This call overwrites both dictionaries
        // with the same texts, so the result does not change.
        Register("全选", "全选", "Select all");
        Register("复制图片", "复制图片", "Copy image");
        Register("另存为", "另存为", "Save as");
        Register("发送图片", "发送图片", "Send image");
        Register("发送视频", "发送视频", "Send video");
        Register("发送文件", "发送文件", "Send file");
        Register("截图", "截图", "Screenshot");
        Register("截图选项", "截图选项", "Screenshot options");
        Register("截图时隐藏当前窗口", "截图时隐藏当前窗口", "Hide this window while capturing");
        Register("截图编辑", "截图编辑", "Edit screenshot");
        Register("箭头", "箭头", "Arrow");
        Register("文字", "文字", "Text");
        Register("输入文字", "输入文字", "Enter text");
        Register("撤销", "撤销", "Undo");
        Register("清空", "清空", "Clear");
        // "取消" repeats the L0058 text key with the same English, so the last write leaves
        // "Cancel".
        Register("取消", "取消", "Cancel");
        Register("完成并发送", "完成并发送", "Done and send");
        // "红色", "黄色" and "蓝色" are registered a second time in this part with the same English, so
        // the last-write rule has no visible effect here.
        Register("红色", "红色", "Red");
        Register("黄色", "黄色", "Yellow");
        Register("蓝色", "蓝色", "Blue");
        Register("白色", "白色", "White");
        Register("当前系统暂不支持截图", "当前系统暂不支持截图", "Screenshots are not supported on this system");
        Register("无法启动系统截图工具", "无法启动系统截图工具", "Unable to start the system screenshot tool");
        Register("截图失败，请稍后重试", "截图失败，请稍后重试", "Screenshot failed. Please try again later");
        Register("无法截图，请在系统设置中允许屏幕录制权限", "无法截图，请在系统设置中允许屏幕录制权限", "Unable to capture the screen. Allow Screen Recording in System Settings.");
        Register("请允许IMPC使用屏幕录制权限，随后退出并重新打开应用再截图", "请允许IMPC使用屏幕录制权限，随后退出并重新打开应用再截图", "Allow IMPC to record the screen, then quit and reopen the app before taking a screenshot.");
        Register("添加本地表情", "添加本地表情", "Add local emoji");
        // Latin text before a phrase is copied: "PNG 图片" becomes "PNG 圖片" through the phrase "图片".
        Register("PNG 图片", "PNG 图片", "PNG image");
        Register("图片预览", "图片预览", "Image preview");
        Register("识别图中二维码", "识别图中二维码", "Recognize QR code");
        Register("滚轮缩放，拖动查看细节，右键可识别二维码或保存图片", "滚轮缩放，拖动查看细节，右键可识别二维码或保存图片", "Scroll to zoom, drag to inspect, or right-click to recognize the QR code or save the image");
        Register("二维码内容", "二维码内容", "QR code content");
        Register("识别到以下文本内容", "识别到以下文本内容", "The QR code contains the following text");
        Register("打开外部链接", "打开外部链接", "Open external link");
        // "即将前往 {0}" becomes "即將前往 {0}" in Traditional Chinese. The English "You are about to
        // visit {0}" is left for the caller to format.
        Register("即将前往 {0}", "即将前往 {0}", "You are about to visit {0}");
        Register("继续打开", "继续打开", "Continue");
        Register("正在验证二维码...", "正在验证二维码...", "Verifying QR code...");
        Register("二维码无法使用", "二维码无法使用", "QR code unavailable");
        Register("无法识别", "无法识别", "Unable to recognize");
        Register("无法打开链接", "无法打开链接", "Unable to open link");
        Register("资料已通过二维码验证", "资料已通过二维码验证", "Profile verified by QR code");
        Register("已加入群聊", "已加入群聊", "Joined group chat");
        Register("入群申请已发送", "入群申请已发送", "Group request sent");
        Register("暂不可加入", "暂不可加入", "Unable to join");
        Register("视频预览", "视频预览", "Video preview");
        Register("滚轮缩放，拖动查看细节，右键可另存为或定位文件", "滚轮缩放，拖动查看细节，右键可另存为或定位文件", "Scroll to zoom, drag to view details, right-click to save or locate the file");
        Register("正在加载图片...", "正在加载图片...", "Loading image...");
        Register("图片加载失败", "图片加载失败", "Failed to load image");
        Register("边播边加载，右键可另存为或定位文件", "边播边加载，右键可另存为或定位文件", "Stream while loading. Right-click to save or locate the file");
        Register("正在连接视频...", "正在连接视频...", "Connecting video...");
        Register("视频播放失败", "视频播放失败", "Video playback failed");
        Register("视频播放启动失败，请稍后重试", "视频播放启动失败，请稍后重试", "Failed to start video playback. Please try again later");
        Register("视频播放失败，请稍后重试", "视频播放失败，请稍后重试", "Video playback failed. Please try again later");
        Register("视频加载失败，请稍后重试", "视频加载失败，请稍后重试", "Failed to load video. Please try again later");
        Register("视频组件初始化失败，请检查 WebView2 运行环境", "视频组件初始化失败，请检查 WebView2 运行环境", "Video component failed to initialize. Please check the WebView2 runtime");
        Register("WebView 导航失败", "WebView 导航失败", "WebView navigation failed");
        Register("WebView 视频源播放失败：", "WebView 视频源播放失败：", "WebView video source failed: ");
        // The English "trying local cached playback" begins in lowercase. Translate returns it as
        // stored and adds no joining text.
        Register("尝试本地缓存播放", "尝试本地缓存播放", "trying local cached playback");
        Register("正在切换本地播放...", "正在切换本地播放...", "Switching to local playback...");
        Register("本地缓存播放切换失败", "本地缓存播放切换失败", "Failed to switch to local cached playback");
        Register("文件尚未缓存完成", "文件尚未缓存完成", "File cache is not ready yet");
        Register("在 Finder 中显示", "在 Finder 中显示", "Show in Finder");
        Register("在文件夹中显示", "在文件夹中显示", "Show in folder");
        // "正在保存文件" repeats the L0162 text key with the same English "Saving file".
        Register("正在保存文件", "正在保存文件", "Saving file");
        // "正在准备下载" is its own key; it is not the same as L0039 "准备下载", which gives "Preparing
        // download" for a shorter text.
        Register("正在准备下载", "正在准备下载", "Preparing download");
        Register("保存完成", "保存完成", "Saved");
        Register("文件已保存到你选择的位置", "文件已保存到你选择的位置", "File saved to the selected location");
        Register("保存失败", "保存失败", "Save failed");
        // "失败" becomes "失敗". The key is only these two characters, so longer texts that contain
        // it, such as "保存失败", need entries of their own.
        Register("失败", "失败", "Failed");
        Register("下载中", "下载中", "Downloading");
        Register("网络连接失败，请稍后重试", "网络连接失败，请稍后重试", "Network error. Please try again later");
        Register("下载超时，请稍后重试", "下载超时，请稍后重试", "Download timed out. Please try again later");
        Register("没有权限写入该位置", "没有权限写入该位置", "No permission to write to this location");
        Register("文件保存失败，请稍后重试", "文件保存失败，请稍后重试", "Failed to save file. Please try again later");
        Register("选择会话后再说话", "选择会话后再说话", "Select a chat before speaking");
        Register("先打开一个聊天窗口", "先打开一个聊天窗口", "Open a chat first");
        Register("选择会话后即可录音", "选择会话后即可录音", "Select a chat to record");
        Register("当前无法发送语音", "当前无法发送语音", "Voice messages unavailable");
        Register("当前会话暂不能发送语音", "当前会话暂不能发送语音", "Voice messages are not available in this chat");
        // "下滑到 X 后取消" is a different key from L0101, which starts with "录音时". In Traditional
        // Chinese "后" becomes "後", giving "下滑到 X 後取消".
        Register("下滑到 X 后取消", "下滑到 X 后取消", "Slide down to X to cancel");
        Register("正在录音", "正在录音", "Recording");
        Register("松手后取消发送", "松手后取消发送", "Release to cancel");
        Register("正在启动麦克风", "正在启动麦克风", "Starting microphone");
        Register("请允许麦克风权限", "请允许麦克风权限", "Please allow microphone access");
        Register("继续下滑到 X", "继续下滑到 X", "Keep sliding down to X");
        Register("录音已取消", "录音已取消", "Recording canceled");
        Register("没有开始录音", "没有开始录音", "Recording did not start");
        Register("录音失败", "录音失败", "Recording failed");
        Register("正在整理语音...", "正在整理语音...", "Preparing voice...");
        Register("正在取消...", "正在取消...", "Canceling...");
        // Translate("说话时间太短", "zh-Hant") maps "说", "话", "时" and "间", giving "說話時間太短".
        Register("说话时间太短", "说话时间太短", "Recording too short");
        Register("请按住说话后再松开", "请按住说话后再松开", "Hold to speak, then release");
        Register("没有发送", "没有发送", "Not sent");
        Register("当前聊天窗口不可用", "当前聊天窗口不可用", "Current chat is unavailable");
        Register("正在发送", "正在发送", "Sending");
        Register("语音上传中...", "语音上传中...", "Uploading voice...");
        Register("已发送", "已发送", "Sent");
        Register("请稍后再试", "请稍后再试", "Please try again later");
        Register("设置管理员", "设置管理员", "Set admin");
        Register("取消管理员", "取消管理员", "Remove admin");
        Register("解除禁言", "解除禁言", "Unmute");
        Register("禁言", "禁言", "Mute");
        Register("移除群聊", "移除群聊", "Remove from group");
        Register("引用消息", "引用消息", "Quote message");
        Register("编辑消息", "编辑消息", "Edit message");
        Register("撤回消息", "撤回消息", "Recall message");
        Register("举报消息", "举报消息", "Report message");
        Register("选择", "选择", "Select");
        Register("永久禁言", "永久禁言", "Mute permanently");
        // The duration keys convert by characters: "5分钟" becomes "5分鐘", "1个小时" becomes "1個小時", and
        // "24小时" becomes "24小時".
        Register("5分钟", "5分钟", "5 min");
        Register("10分钟", "10分钟", "10 min");
        Register("30分钟", "30分钟", "30 min");
        Register("1个小时", "1个小时", "1 hour");
        Register("3个小时", "3个小时", "3 hours");
        Register("6个小时", "6个小时", "6 hours");
        Register("24小时", "24小时", "24 hours");
        Register("3天", "3天", "3 days");
        Register("置顶消息", "置顶消息", "Pin message");
        Register("该消息类型暂不支持引用", "该消息类型暂不支持引用", "This message type cannot be quoted");
        Register("只能编辑自己发送的文本消息", "只能编辑自己发送的文本消息", "You can only edit your own text messages");
        Register("当前没有权限撤回这条消息", "当前没有权限撤回这条消息", "No permission to recall this message");
        Register("当前没有权限置顶这条消息", "当前没有权限置顶这条消息", "No permission to pin this message");
        Register("举报已提交", "举报已提交", "Report submitted");
        // Traced: the phrase "消息" becomes "訊息" and "该" becomes "該", giving "該訊息已撤回".
        Register("该消息已撤回", "该消息已撤回", "This message was recalled");
        Register("还没有聊天记录", "还没有聊天记录", "No chat history yet");
        Register("在这里查看和发送消息", "在这里查看和发送消息", "View and send messages here");
        Register("选择一个会话", "选择一个会话", "Select a chat");
        Register("暂无会话", "暂无会话", "No chats yet");
        Register("暂无好友", "暂无好友", "No friends yet");
        // The Latin word is copied: "输入消息，按 Enter 发送" becomes "輸入訊息，按 Enter 發送".
        Register("输入消息，按 Enter 发送", "输入消息，按 Enter 发送", "Type a message, press Enter to send");
        // "连接中" is registered again in part 3 with the same English "Connecting"; the later write
        // leaves it unchanged.
        Register("连接中", "连接中", "Connecting");
        Register("接收中", "接收中", "Receiving");
        Register("未连接", "未连接", "Not connected");
        Register("重试中", "重试中", "Retrying");
        // "在线" and "离线" are phrases and give "在線" and "離線".
        Register("在线", "在线", "Online");
        Register("离线", "离线", "Offline");
        Register("刚刚在线", "刚刚在线", "Online just now");
        // "最近上线于 {0}" becomes "最近上線於 {0}". Formatting the English "Last seen {0}" with a time
        // string fills the placeholder.
        Register("最近上线于 {0}", "最近上线于 {0}", "Last seen {0}");
        Register("状态同步中…", "状态同步中…", "Syncing status…");
        Register("普通红包", "普通红包", "Normal red packet");
        Register("拼手气红包", "拼手气红包", "Lucky red packet");
        Register("可领取", "可领取", "Available");
        Register("已领完", "已领完", "All claimed");
        Register("已过期", "已过期", "Expired");
        Register("待领取", "待领取", "Pending");
        Register("红包状态", "红包状态", "Red packet status");
        Register("剩余", "剩余", "Remaining");
        Register("已领取", "已领取", "Claimed");
        // "个" returns "items" in English. "条" gets the same English later in this part.
        Register("个", "个", "items");
        Register("转账给对方", "转账给对方", "Transfer to recipient");
        Register("收到转账", "收到转账", "Received transfer");
        Register("转账给", "转账给", "Transfer to");
        Register("收到", "收到", "Received");
        // "对方" is given "Recipient" here, but part 3 registers it again. Translate("对方", "en")
        // returns the part 3 value.
        Register("对方", "对方", "Recipient");
        Register("已收款", "已收款", "Received");
        // "待收款" gets "Pending" here; part 3 registers it again with "Pending receipt", and that
        // later value is the one returned.
        Register("待收款", "待收款", "Pending");
        Register("余额以服务端校验为准", "余额以服务端校验为准", "Balance will be verified by the server");
        Register("正在同步余额", "正在同步余额", "Syncing balance");
        Register("请先到钱包设置支付密码", "请先到钱包设置支付密码", "Set a payment password in Wallet first");
        Register("请输入 6 位数字支付密码", "请输入 6 位数字支付密码", "Enter the 6-digit payment password");
        Register("转账将实时进入对方钱包", "转账将实时进入对方钱包", "Transfer will reach the recipient wallet in real time");
        Register("请输入转账金额", "请输入转账金额", "Enter transfer amount");
        // Traced: "转", "账", "额", "须" and "于" map to "轉", "賬", "額", "須" and "於", giving "轉賬金額必須大於
        // 0".
        Register("转账金额必须大于 0", "转账金额必须大于 0", "Transfer amount must be greater than 0");
        Register("转账金额最多保留两位小数", "转账金额最多保留两位小数", "Transfer amount can have at most 2 decimals");
        Register("转账失败，请重试", "转账失败，请重试", "Transfer failed. Please retry");
        Register("转账失败，请稍后重试", "转账失败，请稍后重试", "Transfer failed. Please try again later");
        Register("文件传输助手不支持转账", "文件传输助手不支持转账", "File Transfer Assistant does not support transfers");
        Register("转账仅支持单聊会话", "转账仅支持单聊会话", "Transfers are only supported in one-to-one chats");
        Register("选择一个单聊会话后再转账", "选择一个单聊会话后再转账", "Select a one-to-one chat before transferring");
        Register("当前会话已变化，请重新转账", "当前会话已变化，请重新转账", "The current chat changed. Please transfer again");
        Register("红包总金额", "红包总金额", "Total red packet amount");
        Register("红包金额", "红包金额", "Red packet amount");
        Register("总额", "总额", "Total");
        Register("单个", "单个", "Single");
        Register("塞钱进红包", "塞钱进红包", "Put money in red packet");
        Register("塞钱进群红包", "塞钱进群红包", "Put money in group red packet");
        Register("群红包将发送到当前群聊", "群红包将发送到当前群聊", "Group red packet will be sent to this group");
        Register("单个红包将发送给当前好友", "单个红包将发送给当前好友", "Single red packet will be sent to this friend");
        Register("正在发送红包", "正在发送红包", "Sending red packet");
        Register("选择一个会话后再发送红包", "选择一个会话后再发送红包", "Select a chat before sending a red packet");
        Register("当前会话不支持发送红包", "当前会话不支持发送红包", "This chat does not support red packets");
        Register("红包发送失败，请稍后重试", "红包发送失败，请稍后重试", "Failed to send red packet. Please try again later");
        Register("请输入红包金额", "请输入红包金额", "Enter red packet amount");
        Register("红包金额必须大于 0", "红包金额必须大于 0", "Red packet amount must be greater than 0");
        Register("红包金额最多保留两位小数", "红包金额最多保留两位小数", "Red packet amount can have at most 2 decimals");
        Register("红包总金额不能小于红包份数", "红包总金额不能小于红包份数", "Total amount cannot be less than the number of packets");
        Register("普通红包金额需要能被份数均分", "普通红包金额需要能被份数均分", "Normal red packet amount must be evenly divisible");
        Register("请输入红包份数", "请输入红包份数", "Enter red packet count");
        // Digits and spaces are copied, and "红", "数", "须" and "间" are mapped, giving "群紅包份數必須在 1 到
        // 200 之間".
        Register("群红包份数必须在 1 到 200 之间", "群红包份数必须在 1 到 200 之间", "Group red packet count must be between 1 and 200");
        Register("支付密码错误或发送失败，请重试", "支付密码错误或发送失败，请重试", "Payment password is incorrect or sending failed. Please retry");
        Register("确认", "确认", "Confirm");
        Register("修改密码", "修改密码", "Change password");
        Register("已开启", "已开启", "On");
        // "已关闭" gets its second half from the phrase "关闭", giving "已關閉". "已开启" above has no phrase
        // and becomes "已開啟" by characters.
        Register("已关闭", "已关闭", "Off");
        Register("显示消息内容", "显示消息内容", "Show message content");
        Register("不显示角标", "不显示角标", "Hide badge");
        Register("显示总未读", "显示总未读", "Show total unread");
        Register("待计算", "待计算", "Not calculated");
        // These two keys repeat earlier ones in this part with the same English, so the stored
        // values stay as they were.
        Register("计算缓存大小", "计算缓存大小", "Calculate cache size");
        Register("清理缓存", "清理缓存", "Clear cache");
        Register("图片、视频、文件等资源：待计算", "图片、视频、文件等资源：待计算", "Images, videos, files and resources: not calculated");
        Register("本机聊天记录：待计算", "本机聊天记录：待计算", "Local chat history: not calculated");
        Register("将清理本机图片、视频、文件、贴纸缓存和本机聊天记录，不会删除服务器上的消息。", "将清理本机图片、视频、文件、贴纸缓存和本机聊天记录，不会删除服务器上的消息。", "This will clear local image, video, file, sticker cache and local chat history. Server messages will not be deleted.");
        Register("清理", "清理", "Clear");
        Register("群主", "群主", "Owner");
        // Registering "群管理" here overwrites the text key that L0223 created, so its English
        // becomes "Admin" from now on. The code key L0223 keeps "Group management".
        Register("群管理", "群管理", "Admin");
        Register("管理员", "管理员", "Admin");
        Register("群成员", "群成员", "Member");
        Register("成员", "成员", "Member");
        Register("公开群聊", "公开群聊", "Public group");
        Register("私密群聊", "私密群聊", "Private group");
        Register("暂无群简介", "暂无群简介", "No group description");
        Register("暂无群公告", "暂无群公告", "No group notice");
        Register("暂无可展示成员", "暂无可展示成员", "No members to show");
        Register("人数上限未设置", "人数上限未设置", "Member limit not set");
        Register("成员数未公开", "成员数未公开", "Member count hidden");
        Register("我是群主", "我是群主", "I am the owner");
        Register("我是群管理", "我是群管理", "I am an admin");
        Register("我是群成员", "我是群成员", "I am a member");
        Register("解散此群", "解散此群", "Dissolve group");
        Register("退出此群", "退出此群", "Leave group");
        Register("解散群聊", "解散群聊", "Dissolve group");
        Register("退出群聊", "退出群聊", "Leave group");
        // "暂无" maps to "None" and becomes "暫無" in Traditional Chinese. Longer keys beginning with
        // "暂无" are separate entries.
        Register("暂无", "暂无", "None");
        Register("暂无备注", "暂无备注", "No remark");
        Register("暂无昵称", "暂无昵称", "No nickname");
        Register("暂无登录信息", "暂无登录信息", "No login info");
        Register("暂无签名", "暂无签名", "No signature");
        Register("暂未设置标签", "暂未设置标签", "No tags set");
        Register("正常", "正常", "Normal");
        Register("未知", "未知", "Unknown");
        // "中国" becomes "中國" through the character map, because "国" is mapped.
        Register("中国", "中国", "China");
        Register("实时连接", "实时连接", "Realtime connection");
        Register("登录状态", "登录状态", "Login status");
        Register("连接", "连接", "Connection");
        Register("断开", "断开", "Disconnected");
        Register("尚未就绪", "尚未就绪", "Not ready");
        Register("超时", "超时", "Timeout");
        Register("消息加载中...", "消息加载中...", "Loading messages...");
        Register("消息加载失败", "消息加载失败", "Failed to load messages");
        Register("消息发送失败，请稍后重试", "消息发送失败，请稍后重试", "Failed to send message. Please try again later");
        Register("你已被禁言，暂时无法发言", "你已被禁言，暂时无法发言", "You are muted and cannot speak now");
        // "全员禁言中，只有群主和管理员可以发言" and the key a few lines below differ in wording but share one
        // English value; each is found only by its exact text.
        Register("全员禁言中，只有群主和管理员可以发言", "全员禁言中，只有群主和管理员可以发言", "All members are muted. Only owner and admins can speak");
        Register("禁止群内发送链接", "禁止群内发送链接", "Block links in group");
        Register("截屏通知", "截屏通知", "Screenshot notices");
        Register("本群已禁止发送链接", "本群已禁止发送链接", "Links are not allowed in this group");
        Register("全员禁言中，仅群主和管理员可发言", "全员禁言中，仅群主和管理员可发言", "All members are muted. Only owner and admins can speak");
        Register("不能发送", "不能发送", "Cannot send");
        Register("当前会话缺少必要信息", "当前会话缺少必要信息", "Current chat is missing required information");
        Register("聊天记录", "聊天记录", "Chat history");
        Register("转发聊天记录", "转发聊天记录", "Forward chat history");
        Register("选择接收对象", "选择接收对象", "Choose recipient");
        Register("选择要发送给谁", "选择要发送给谁", "Choose who to send to");
        Register("转发给", "转发给", "Forward to");
        // "已选择" was registered earlier in this part with the same English, so this call leaves
        // "Selected".
        Register("已选择", "已选择", "Selected");
        // "条" returns "items", the same English as "个", and "條" in Traditional Chinese.
        Register("条", "条", "items");
        Register("条聊天记录", "条聊天记录", "chat records");
        Register("正在发送...", "正在发送...", "Sending...");
        Register("暂无可转发的好友", "暂无可转发的好友", "No friends available to forward");
        Register("暂无可转发的群聊", "暂无可转发的群聊", "No groups available to forward");
        Register("没有匹配的对象", "没有匹配的对象", "No matching recipients");
        Register("该消息暂不支持转发", "该消息暂不支持转发", "This message cannot be forwarded");
        Register("该消息暂不支持选择转发", "该消息暂不支持选择转发", "This message cannot be selected for forwarding");
        Register("请选择要转发的消息", "请选择要转发的消息", "Select messages to forward");
        Register("请选择要转发的聊天记录", "请选择要转发的聊天记录", "Select chat records to forward");
        Register("当前会话不可转发", "当前会话不可转发", "Current chat cannot be forwarded");
        Register("未命名群聊", "未命名群聊", "Unnamed group");
        Register("个人资料名片", "个人资料名片", "Profile card");
        Register("群资料名片", "群资料名片", "Group card");
        Register("暂无可发送的好友名片", "暂无可发送的好友名片", "No friend cards available");
        Register("暂无可发送的群聊名片", "暂无可发送的群聊名片", "No group cards available");
        Register("没有匹配的名片", "没有匹配的名片", "No matching cards");
        Register("选择要发送的名片", "选择要发送的名片", "Choose a card to send");
        Register("个人资料已同步", "个人资料已同步", "Profile synced");
        Register("正在加载个人资料", "正在加载个人资料", "Loading profile");
        Register("资料已保存", "资料已保存", "Profile saved");
        Register("设置已更新", "设置已更新", "Settings updated");
        Register("我的账号", "我的账号", "My account");
        Register("我的二维码", "我的二维码", "My QR code");
        Register("向朋友展示二维码，快速添加好友", "向朋友展示二维码，快速添加好友", "Show this QR code to friends for quick adding");
        Register("扫码添加我为好友", "扫码添加我为好友", "Scan to add me as a friend");
        // The key and the stored text differ here. The key maps to the stored text, and Register's
        // TryAdd also adds the stored text as a second key, both with the same English.
        Register("使用app扫码，快速添加我为好友。", "使用 app 掃碼，快速新增我為好友。", "Scan with the app to add me as a friend quickly.");
        Register("保存我的二维码", "保存我的二维码", "Save my QR code");
        Register("账号中心", "账号中心", "Account center");
        Register("点击左侧我的二维码单元格查看", "点击左侧我的二维码单元格查看", "Click My QR code on the left to view");
        Register("二维码会在这里展开", "二维码会在这里展开", "The QR code will expand here");
        Register("修改头像", "修改头像", "Change avatar");
        Register("头像已更新", "头像已更新", "Avatar updated");
        Register("查看", "查看", "View");
        Register("编辑", "编辑", "Edit");
        Register("性别", "性别", "Gender");
        Register("男", "男", "Male");
        Register("女", "女", "Female");
        Register("其他", "其他", "Other");
        Register("未设置账号", "未设置账号", "Account not set");
        Register("未设置签名", "未设置签名", "Signature not set");
        Register("暂未拥有靓号", "暂未拥有靓号", "No vanity ID yet");
        Register("跟随系统设置", "跟随系统设置", "Follow system settings");
        // "{0} 天" differs from L0003 "7天" in both space and placeholder. Formatting the English
        // "{0} days" with 7 gives "7 days".
        Register("{0} 天", "{0} 天", "{0} days");
        Register("受限", "受限", "Restricted");
        // This is the last call of part 2, so only part 3 can still overwrite the keys registered
        // in this method.
        Register("这个人还没有填写签名", "这个人还没有填写签名", "This user has not set a signature");
    }

    /// <summary>
    /// The same keying as in part 2 applies here. Some keys, such as "我", "对方" and "复制", are
    /// registered again here, and because this part runs last, its English values are the ones that
    /// remain.
    /// </summary>
    private static void RegisterCatalogPart3()
    {
        // In Traditional Chinese the phrase "消息" and the characters "请", "缩", "后", "试", "输" and
        // "内" give "文字訊息最多5000字，請縮短後重試，輸入內容已保留".
        Register("文字消息最多5000字，请缩短后重试，输入内容已保留","文字消息最多5000字，请缩短后重试，输入内容已保留","Text messages can contain up to 5,000 characters. Shorten your message and try again; your input has been kept.");
        // "频道" becomes "頻道". "我在本群的昵称" uses the phrase "昵称" and becomes "我在本群的暱稱".
        Register("频道","频道","Channel"); Register("我在本群的昵称","我在本群的昵称","My group nickname"); Register("使用原昵称","使用原昵称","Use profile name");
        // Traced: the phrase "昵称" becomes "暱稱", then "个" and "复" are mapped, giving
        // "最多32個字符，留空恢復原暱稱".
        Register("最多32个字符，留空恢复原昵称","最多32个字符，留空恢复原昵称","Up to 32 characters; leave empty to use profile name");
        Register("群昵称最多32个字符","群昵称最多32个字符","Group nickname can be up to 32 characters"); Register("群昵称已更新","群昵称已更新","Group nickname updated");
        // "系统默认" becomes "系統默認" because both "统" and "认" are in the map.
        Register("字体管理","字体管理","Font family"); Register("系统默认","系统默认","System default"); Register("阿里巴巴普惠体","阿里巴巴普惠体","Alibaba PuHuiTi");
        // Two phrases apply: "手机号" becomes "手機號" and "设置" becomes "設定", giving "未設定手機號".
        Register("未设置手机号","未设置手机号","Phone not set"); Register("资料暂时不可用","资料暂时不可用","Profile unavailable"); Register("暂无消息","暂无消息","No messages"); Register("暂未开发","暂未开发","Not available yet"); Register("未设置","未设置","Not set");
        // Phrase order decides the path for "设置支付密码": "设置" comes earlier in the array and becomes
        // "設定", then "支付密码" becomes "支付密碼", giving "設定支付密碼".
        Register("设置支付密码","设置支付密码","Set payment password"); Register("修改支付密码","修改支付密码","Change payment password"); Register("找回支付密码","找回支付密码","Recover payment password");
        // "短信验证" becomes "短信驗證" through the characters "验" and "证".
        Register("短信验证","短信验证","SMS verification"); Register("通过短信验证码验证身份后，可重新设置支付密码","通过短信验证码验证身份后，可重新设置支付密码","Verify with an SMS code, then set a new payment password");
        // Traced: "设置" and "支付密码" are phrase replacements, then "请" and "数" are mapped, giving
        // "請設定6位數字支付密碼".
        Register("请设置6位数字支付密码","请设置6位数字支付密码","Set a 6-digit payment password"); Register("请输入6位数字支付密码","请输入6位数字支付密码","Enter a 6-digit payment password"); Register("请输入当前支付密码","请输入当前支付密码","Enter current payment password");
        // "确认新密码" is registered again here with the English it had from L0186, so the stored value
        // stays "Confirm new password".
        Register("设置密码","设置密码","Set password"); Register("确认密码","确认密码","Confirm password"); Register("设置新密码","设置新密码","Set new password"); Register("确认新密码","确认新密码","Confirm new password"); Register("请再次输入支付密码","请再次输入支付密码","Enter payment password again");
        Register("请设置新的6位数字支付密码","请设置新的6位数字支付密码","Set a new 6-digit payment password"); Register("请再次输入新的支付密码","请再次输入新的支付密码","Enter new payment password again");
        // "两次输入的支付密码不一致" and "两次输入的新支付密码不一致" are different keys with different English, even
        // though one contains most of the other.
        Register("两次输入的支付密码不一致","两次输入的支付密码不一致","Payment passwords do not match"); Register("两次输入的新支付密码不一致","两次输入的新支付密码不一致","New payment passwords do not match"); Register("新旧支付密码不能相同","新旧支付密码不能相同","New and old payment passwords cannot be the same");
        // "领取列表" repeats L0280 with the same English. "冻结" gives "Frozen" and becomes "凍結"; the
        // single character "开" gives "Open" and becomes "開".
        Register("正在验证","正在验证","Verifying"); Register("正在提交","正在提交","Submitting"); Register("正在发送验证码","正在发送验证码","Sending verification code"); Register("验证码已发送","验证码已发送","Verification code sent"); Register("验证码已发送，请填写验证码并设置新的支付密码","验证码已发送，请填写验证码并设置新的支付密码","Code sent. Enter it and set a new payment password"); Register("发送中...","发送中...","Sending..."); Register("获取验证码","获取验证码","Get code"); Register("请输入短信验证码","请输入短信验证码","Enter the SMS code"); Register("重置中...","重置中...","Resetting..."); Register("重置支付密码","重置支付密码","Reset payment password"); Register("正在重置支付密码","正在重置支付密码","Resetting payment password"); Register("支付密码已设置","支付密码已设置","Payment password set"); Register("支付密码已修改","支付密码已修改","Payment password changed"); Register("支付密码已重置","支付密码已重置","Payment password reset"); Register("资金流水","资金流水","Transactions"); Register("冻结","冻结","Frozen"); Register("领取列表","领取列表","Claim list"); Register("红包详情","红包详情","Red packet details"); Register("开","开","Open");
        // "已抢光" gives "All claimed", the same English as "已领完" from part 2. In Traditional Chinese
        // it becomes "已搶光".
        Register("已存入钱包","已存入钱包","Saved to wallet"); Register("红包已过期","红包已过期","Red packet expired"); Register("红包暂不可领取","红包暂不可领取","Red packet unavailable"); Register("红包已发出","红包已发出","Red packet sent"); Register("红包信息不完整，暂时无法打开","红包信息不完整，暂时无法打开","Red packet info is incomplete and cannot be opened"); Register("红包打开失败，请稍后重试","红包打开失败，请稍后重试","Failed to open red packet. Please try again later"); Register("领取红包失败，请稍后重试","领取红包失败，请稍后重试","Failed to claim red packet. Please try again later"); Register("红包领取记录加载失败，请稍后重试","红包领取记录加载失败，请稍后重试","Failed to load red packet claims. Please try again later"); Register("已抢光","已抢光","All claimed");
        // The single-character keys "看" and "转" give "View" and "Transfer". Translate("转",
        // "zh-Hant") gives "轉".
        Register("看","看","View"); Register("转账详情加载失败，请稍后重试","转账详情加载失败，请稍后重试","Failed to load transfer details. Please try again later"); Register("转账信息不完整，暂时无法打开","转账信息不完整，暂时无法打开","Transfer info is incomplete and cannot be opened"); Register("转账成功","转账成功","Transfer successful"); Register("转账处理中","转账处理中","Transfer processing"); Register("转账已关闭","转账已关闭","Transfer closed"); Register("转账已过期","转账已过期","Transfer expired"); Register("这笔转账已经关闭","这笔转账已经关闭","This transfer is closed"); Register("这笔转账已经过期","这笔转账已经过期","This transfer is expired"); Register("资金已存入你的钱包","资金已存入你的钱包","Funds have been added to your wallet"); Register("资金正在处理中","资金正在处理中","Funds are processing"); Register("对方已收款，资金已从你的钱包扣除","对方已收款，资金已从你的钱包扣除","Recipient has received it. Funds were deducted from your wallet"); Register("无备注","无备注","No note"); Register("转","转","Transfer");
        // Traced: the phrase "文件" becomes "檔案", then "为", "无" and "发" are mapped, giving "檔案大小為
        // 0，無法發送".
        Register("请选择有效的文件","请选择有效的文件","Select a valid file"); Register("文件大小为 0，无法发送","文件大小为 0，无法发送","File size is 0 and cannot be sent"); Register("图片文件为空，无法发送","图片文件为空，无法发送","Image file is empty and cannot be sent"); Register("视频文件为空，无法发送","视频文件为空，无法发送","Video file is empty and cannot be sent"); Register("视频时长无效，无法发送","视频时长无效，无法发送","Invalid video duration"); Register("语音文件为空，无法发送","语音文件为空，无法发送","Voice file is empty and cannot be sent"); Register("语音时长无效，无法发送","语音时长无效，无法发送","Invalid voice duration"); Register("选择一个会话后再发送消息","选择一个会话后再发送消息","Select a chat before sending"); Register("正在上传","正在上传","Uploading"); Register("正在压缩","正在压缩","Compressing"); Register("发送完成","发送完成","Sent"); Register("表情已添加","表情已添加","Emoji added"); Register("表情已删除","表情已删除","Emoji deleted"); Register("我的表情","我的表情","My emoji"); Register("正在上传语音","正在上传语音","Uploading voice"); Register("正在发送语音","正在发送语音","Sending voice");
        // The English of "撤回了一条消息" begins with a space, " recalled a message", and that space is
        // returned. "待收款" gets "Pending receipt" here, replacing the part 2 value.
        Register("[@消息]","[@消息]","[@ mention]"); Register("[图片]","[图片]","[Image]"); Register("[语音]","[语音]","[Voice]"); Register("[视频]","[视频]","[Video]"); Register("[文件]","[文件]","[File]"); Register("[红包]","[红包]","[Red packet]"); Register("[转账]","[转账]","[Transfer]"); Register("[名片]","[名片]","[Card]"); Register("[贴纸]","[贴纸]","[Sticker]"); Register("[骰子]","[骰子]","[Dice]"); Register("[石头剪刀布]","[石头剪刀布]","[Rock paper scissors]"); Register("[转发]","[转发]","[Forward]"); Register("[群消息]","[群消息]","[Group message]"); Register("[提示消息]","[提示消息]","[Notice]"); Register("[通话]","[通话]","[Call]"); Register("[消息]","[消息]","[Message]"); Register("[聊天记录]","[聊天记录]","[Chat history]"); Register("撤回了一条消息","撤回了一条消息"," recalled a message"); Register("未知文件","未知文件","Unknown file"); Register("暂不支持的消息类型","暂不支持的消息类型","Unsupported message type"); Register("已加载完所有历史消息","已加载完所有历史消息","All history loaded"); Register("待收款","待收款","Pending receipt");
        // "连接中" is re-registered with its earlier English. "不分组" and "未分组" both give "Ungrouped"
        // but are separate keys.
        Register("已退还","已退还","Refunded"); Register("个人名片","个人名片","Profile card"); Register("群名片","群名片","Group card"); Register("表情贴纸","表情贴纸","Sticker"); Register("文本","文本","Text"); Register("通话","通话","Call"); Register("贴纸","贴纸","Sticker"); Register("@消息","@消息","@ mention"); Register("入群时间未知","入群时间未知","Join time unknown"); Register("入群于","入群于","Joined at"); Register("上限","上限","Limit"); Register("免打扰","免打扰","Do Not Disturb"); Register("默认通知","默认通知","Default notifications"); Register("未命名群组","未命名群组","Unnamed group"); Register("不可用","不可用","Unavailable"); Register("暂无成员","暂无成员","No members"); Register("连接中","连接中","Connecting"); Register("[置顶消息]","[置顶消息]","[Pinned message]"); Register("iOS短信声","iOS短信声","iOS SMS"); Register("不分组","不分组","Ungrouped"); Register("两次输入的新密码不一致","两次输入的新密码不一致","The new passwords do not match");
        // "分" and "分钟" are distinct keys returning "m" and "min". "发出的红包" returns "'s red packet",
        // which begins with an apostrophe.
        Register("个文件","个文件","files"); Register("个文件发送给","个文件发送给","files to"); Register("个红包","个红包","red packets"); Register("个领取记录","个领取记录","claim records"); Register("主动挂断","主动挂断","Hung up"); Register("份","份","parts"); Register("位好友","位好友","friends"); Register("位成员移出群聊吗？","位成员移出群聊吗？","members from the group?"); Register("余额","余额","Balance"); Register("你已领取","你已领取","You claimed"); Register("你已领取过该红包","你已领取过该红包","You have already claimed this red packet"); Register("你撤回了一条消息","你撤回了一条消息","You recalled a message"); Register("使用手机扫码加入群聊，二维码有效期以服务端为准。","使用手机扫码加入群聊，二维码有效期以服务端为准。","Scan with your phone to join the group. QR code validity follows the server setting."); Register("保存群二维码","保存群二维码","Save group QR code"); Register("共","共","Total"); Register("冻结余额：","冻结余额：","Frozen balance: "); Register("分","分","m"); Register("分钟","分钟","min"); Register("剪刀","剪刀","Scissors"); Register("单聊","单聊","Private chat"); Register("发出的申请","发出的申请","Sent request"); Register("发出的红包","发出的红包","'s red packet"); Register("发到","发到","Send to"); Register("发来的红包","发来的红包"," sent you a red packet"); Register("发红包","发红包","Send red packet"); Register("发给","发给","Send to"); Register("发送","发送","Send"); Register("发送失败","发送失败","Send failed"); Register("发送失败，请重试","发送失败，请重试","Send failed. Please try again"); Register("可用余额","可用余额","Available balance"); Register("台","台","devices");
        // "小时" returns "h", and "将" returns "Send". A one-character key is matched only when the
        // whole key is exactly that character.
        Register("台旧设备","台旧设备","old devices"); Register("台设备","台设备","devices"); Register("吗？聊天记录不会被清空，重新发起聊天后仍可查看。","吗？聊天记录不会被清空，重新发起聊天后仍可查看。","? Chat history will not be cleared and can still be viewed when the chat is started again."); Register("呼叫中","呼叫中","Calling"); Register("图片、视频、文件等资源：","图片、视频、文件等资源：","Images, videos, files and other resources: "); Register("对方没有填写申请说明","对方没有填写申请说明","No request message provided"); Register("将","将","Send"); Register("将按照当前保留天数清理超期登录设备，不影响当前设备。","将按照当前保留天数清理超期登录设备，不影响当前设备。","Expired login devices will be cleaned according to the current retention period. The current device will not be affected."); Register("小时","小时","h"); Register("已加载","已加载","Loaded"); Register("已取消","已取消","Canceled"); Register("已同意","已同意","Accepted"); Register("已拒绝","已拒绝","Rejected");
        // "已收到" returns "Received from", which differs from "收到" in part 2, which returns
        // "Received".
        Register("已接通","已接通","Connected"); Register("已收到","已收到","Received from"); Register("已是好友","已是好友","Already friends"); Register("已清理","已清理","Cleaned"); Register("已登录","已登录","Signed in"); Register("已终止","已终止","Terminated"); Register("已结束","已结束","Ended"); Register("已设置为保留","已设置为保留","Set to keep"); Register("已转给","已转给","Transferred to"); Register("布","布","Paper"); Register("当前会话","当前会话","current chat"); Register("当前会话已变化，请重新发送红包","当前会话已变化，请重新发送红包","The current chat has changed. Please send the red packet again"); Register("当前密码长度必须在 6-32 个字符之间","当前密码长度必须在 6-32 个字符之间","Current password must be 6-32 characters"); Register("当前提示音：","当前提示音：","Current sound: "); Register("当前步骤","当前步骤","Step"); Register("当前没有正在录制的语音","当前没有正在录制的语音","No voice recording is in progress"); Register("当前系统暂不支持录音","当前系统暂不支持录音","Voice recording is not supported on this system"); Register("当前设备","当前设备","Current device");
        // These microphone error keys are separate, full-sentence texts; each is found only when
        // the caller passes exactly the same text.
        Register("录音停止超时，请重试","录音停止超时，请重试","Stopping recording timed out. Please try again"); Register("录音启动失败","录音启动失败","Recording failed to start"); Register("录音启动失败，请在 Windows 设置 > 隐私和安全性 > 麦克风 中允许桌面应用访问麦克风","录音启动失败，请在 Windows 设置 > 隐私和安全性 > 麦克风 中允许桌面应用访问麦克风","Recording failed. Allow desktop apps to access the microphone in Windows Settings > Privacy & security > Microphone"); Register("录音启动失败，请在系统设置中允许应用访问麦克风","录音启动失败，请在系统设置中允许应用访问麦克风","Recording failed. Allow microphone access in system settings"); Register("录音启动失败，请检查麦克风权限","录音启动失败，请检查麦克风权限","Recording failed. Check microphone permission"); Register("录音启动失败，请检查麦克风设备","录音启动失败，请检查麦克风设备","Recording failed. Check your microphone device"); Register("录音文件为空，请重新录制","录音文件为空，请重新录制","The recording is empty. Please record again");
        // "我" gets "Me" here and again later in this part with the same English, so the stored
        // value stays "Me".
        Register("待处理","待处理","Pending"); Register("成员状态返回异常，请稍后重试","成员状态返回异常，请稍后重试","Member status is invalid. Please try again later"); Register("我","我","Me"); Register("我领取了","我领取了","Claimed by me"); Register("我领取了，手气最佳","我领取了，手气最佳","Claimed by me, luckiest"); Register("手气最佳","手气最佳","Luckiest"); Register("拼手气红包，群成员领取金额随机","拼手气红包，群成员领取金额随机","Lucky red packet: members receive random amounts"); Register("掷出了","掷出了","Rolled"); Register("提示消息","提示消息","System notice"); Register("收到的申请","收到的申请","Received request"); Register("文件资源不可用","文件资源不可用","File resource is unavailable"); Register("新密码长度必须在 6-32 个字符之间","新密码长度必须在 6-32 个字符之间","New password must be 6-32 characters"); Register("新旧密码不能相同","新旧密码不能相同","New password cannot be the same as the old password"); Register("普通红包，每份金额相同","普通红包，每份金额相同","Normal red packet: each share has the same amount");
        // Translate("未知设备", "zh-Hant") is not among these, but "未命名用户" converts by characters to
        // "未命名用戶".
        Register("暂无可移除的成员","暂无可移除的成员","No removable members"); Register("更新于","更新于","Updated at"); Register("服务结束","服务结束","Service ended"); Register("未命名标签","未命名标签","Unnamed tag"); Register("未命名用户","未命名用户","Unnamed user"); Register("未找到录音组件，请重新安装应用后再试","未找到录音组件，请重新安装应用后再试","Recording component not found. Please reinstall the app and try again"); Register("未找到提示音文件","未找到提示音文件","No notification sound files found"); Register("未接听","未接听","Missed"); Register("未检测到可用麦克风，请检查输入设备","未检测到可用麦克风，请检查输入设备","No available microphone detected. Check your input device");
        // The full-width parentheses and placeholder are kept. "（{0}条未读消息）" becomes "（{0}條未讀訊息）",
        // and formatting the English with 3 gives "(3 unread messages)".
        Register("未知消息","未知消息","Unknown message"); Register("未知设备","未知设备","Unknown device"); Register("本机聊天记录：","本机聊天记录：","Local chat history: "); Register("条新消息","条新消息","new messages"); Register("条未读消息","条未读消息","unread messages"); Register("（{0}条未读消息）","（{0}条未读消息）","({0} unread messages)"); Register("条消息","条消息","messages"); Register("条账单","条账单","bills"); Register("查看转发的聊天记录","查看转发的聊天记录","View forwarded chat history"); Register("正在下载文件","正在下载文件","Downloading file"); Register("正在下载文件，等待服务器返回大小","正在下载文件，等待服务器返回大小","Downloading file, waiting for server size"); Register("正在修改","正在修改","Changing"); Register("正在修改登录密码","正在修改登录密码","Changing login password"); Register("正在写入本地文件","正在写入本地文件","Writing local file"); Register("正在加载群成员","正在加载群成员","Loading group members"); Register("正在加载群聊","正在加载群聊","Loading groups");
        // "点" returns "points" and becomes "點" in Traditional Chinese.
        Register("正在同步登录设备","正在同步登录设备","Syncing login devices"); Register("正在处理视频","正在处理视频","Processing video"); Register("正在读取群成员","正在读取群成员","Reading group members"); Register("没有其他在线设备需要终止","没有其他在线设备需要终止","No other online devices to terminate"); Register("没有匹配的好友","没有匹配的好友","No matching friends"); Register("没有匹配的成员","没有匹配的成员","No matching members"); Register("没有找到匹配的会话","没有找到匹配的会话","No matching chats found"); Register("没有需要清理的旧设备","没有需要清理的旧设备","No old devices to clean"); Register("添加","添加","Add"); Register("点","点","points"); Register("点击左侧“账单”查看资金流水","点击左侧“账单”查看资金流水","Click Bills on the left to view transaction records");
        // "秒" returns "s" and "等" returns "and". Both are returned exactly as stored, with no
        // spaces added.
        Register("点击计算缓存大小，查看本机占用","点击计算缓存大小，查看本机占用","Click Calculate cache size to view local usage"); Register("申请","申请","Apply"); Register("登录密码已修改，请重新登录","登录密码已修改，请重新登录","Login password changed. Please sign in again"); Register("的转账","的转账","'s transfer"); Register("石头","石头","Rock"); Register("石头剪刀布","石头剪刀布","Rock Paper Scissors"); Register("确定从消息列表删除","确定从消息列表删除","Remove from the chat list"); Register("确定将选中的","确定将选中的","Remove the selected"); Register("秒","秒","s"); Register("等","等","and"); Register("终止","终止","Terminate"); Register("群","群","Group"); Register("群红包","群红包","Group red packet");
        // "自己" returns "Me", the same as "我"; two keys can share one English value.
        Register("群聊消息","群聊消息","Group message"); Register("聊天记录快照","聊天记录快照","Chat history snapshot"); Register("自己","自己","Me"); Register("被抢光","被抢光","claimed"); Register("视频通话","视频通话","Video call"); Register("群视频通话","群视频通话","Group video call"); Register("[视频通话]","[视频通话]","[Video call]"); Register("[群视频通话]","[群视频通话]","[Group video call]"); Register("设备信息会在这里显示","设备信息会在这里显示","Device information will appear here"); Register("设备信息暂缺","设备信息暂缺","Device information unavailable"); Register("语音文件无效","语音文件无效","Invalid voice file");
        // "{0}等{1}人正在通话" has two placeholders. Formatting the English "{0} and {1} members are in
        // a call" with string.Format, "Host" and 3 gives "Host and 3 members are in a call".
        Register("语音通话","语音通话","Voice call"); Register("群语音通话","群语音通话","Group voice call"); Register("群通话已结束","群通话已结束","Group call ended"); Register("点击加入群通话","点击加入群通话","Tap to join group call"); Register("{0}正在通话","{0}正在通话","{0} are in a call"); Register("{0}等{1}人正在通话","{0}等{1}人正在通话","{0} and {1} members are in a call");
        // "请求失败，请稍后重试" becomes "請求失敗，請稍後重試" through "请", "败" and "后".
        Register("[语音通话]","[语音通话]","[Voice call]"); Register("[群语音通话]","[群语音通话]","[Group voice call]"); Register("请求失败，请稍后重试","请求失败，请稍后重试","Request failed. Please try again later"); Register("请输入当前密码，并设置新的登录密码","请输入当前密码，并设置新的登录密码","Enter your current password and set a new login password"); Register("请选择至少一位好友","请选择至少一位好友","Select at least one friend");
        // "这些文件" returns the lowercase "these files" in English and "這些檔案" in Traditional Chinese.
        Register("请选择至少一位群成员","请选择至少一位群成员","Select at least one group member"); Register("超时未接","超时未接","Timed out"); Register("输入支付密码后自动发送","输入支付密码后自动发送","Enter payment password to send automatically"); Register("输入账号、手机号、昵称或 ID 搜索用户","输入账号、手机号、昵称或 ID 搜索用户","Search by account, phone, nickname, or ID"); Register("这些文件","这些文件","these files"); Register("选择好友加入群聊","选择好友加入群聊","Select friends to add to the group"); Register("选择好友后创建群聊","选择好友后创建群聊","Select friends to create a group"); Register("选择需要移除的成员","选择需要移除的成员","Select members to remove"); Register("通话时长","通话时长","Call duration"); Register("钱包已冻结","钱包已冻结","Wallet frozen"); Register("钱包服务","钱包服务","Wallet services"); Register("钱包正常","钱包正常","Wallet normal");
        // "面骰" returns "sided dice" in English, starting in lowercase, and is returned as stored.
        Register("钱包账单","钱包账单","Wallet bill"); Register("钱包资金变动","钱包资金变动","Wallet balance change"); Register("除当前设备外，其他已登录设备会被退出登录。","除当前设备外，其他已登录设备会被退出登录。","All signed-in devices except the current one will be signed out."); Register("隐藏消息内容","隐藏消息内容","Hide message content"); Register("面骰","面骰","sided dice"); Register("验证旧密码","验证旧密码","Verify old password"); Register("骰子","骰子","Dice"); Register("骰子消息","骰子消息","Dice message"); Register("取消中","取消中","Canceling"); Register("已松开，录音取消","已松开，录音取消","Released, recording canceled"); Register("视频地址无效","视频地址无效","Invalid video URL"); Register("视频组件尚未初始化","视频组件尚未初始化","Video component is not initialized");
        // "五子棋" has no mapped characters and stays "五子棋" in Traditional Chinese.
        Register("五子棋","五子棋","Gomoku"); Register("[五子棋]","[五子棋]","[Gomoku]"); Register("查看棋局","查看棋局","View game"); Register("五子棋邀请","五子棋邀请","Gomoku invitation"); Register("五子棋对局进行中","五子棋对局进行中","Gomoku game in progress"); Register("五子棋对局已结束","五子棋对局已结束","Gomoku game finished"); Register("可查看完整棋谱","可查看完整棋谱","View the complete move history"); Register("查看邀请","查看邀请","View invitation"); Register("继续对局","继续对局","Continue game"); Register("邀请你一起下五子棋","邀请你一起下五子棋","Invited you to play Gomoku");
        // "对方" is registered here for the last time, so its English is "Peer". "我" is written
        // again with the same "Me".
        Register("对局进行中","对局进行中","Game in progress"); Register("执黑","执黑","Black"); Register("执白","执白","White"); Register("黑方获胜","黑方获胜","Black wins"); Register("白方获胜","白方获胜","White wins"); Register("本局已和棋","本局已和棋","Game drawn"); Register("已拒绝邀请","已拒绝邀请","Invitation declined"); Register("邀请已取消","邀请已取消","Invitation canceled"); Register("邀请已过期","邀请已过期","Invitation expired"); Register("对方","对方","Peer"); Register("我","我","Me"); Register("对方邀请你下五子棋","对方邀请你下五子棋","You were invited to play Gomoku");
        // "已落 {0} 手" keeps its placeholder in every language; formatting the English "{0} moves
        // played" with 12 gives "12 moves played".
        Register("等待对方接受邀请","等待对方接受邀请","Waiting for the other player to accept"); Register("等待接受","等待接受","Waiting"); Register("接受后由邀请方执黑先行","接受后由邀请方执黑先行","The inviter plays Black and moves first"); Register("邀请有效期内可随时取消","邀请有效期内可随时取消","You can cancel while the invitation is active"); Register("接受邀请","接受邀请","Accept invitation"); Register("取消邀请","取消邀请","Cancel invitation"); Register("轮到你落子","轮到你落子","Your turn"); Register("等待对方落子","等待对方落子","Waiting for the other player"); Register("已落 {0} 手","已落 {0} 手","{0} moves played");
        // "处理中..." with three ASCII dots is a different key from "处理中" in part 2, because lookups
        // are ordinal.
        Register("认输","认输","Resign"); Register("本局和棋","本局和棋","Draw"); Register("你赢了","你赢了","You won"); Register("对方获胜","对方获胜","The other player won"); Register("黑棋五子连珠","黑棋五子连珠","Black connected five"); Register("白棋五子连珠","白棋五子连珠","White connected five"); Register("本局已结束","本局已结束","Game over"); Register("处理中...","处理中...","Processing...");
        // "AI智能助手" contains no mapped character, so its Traditional form is the same text.
        Register("AI智能助手","AI智能助手","AI Assistant"); Register("斗地主","斗地主","Dou Dizhu"); Register("斗地主暂未开放，请稍后再试","斗地主暂未开放，请稍后再试","Dou Dizhu is not available yet. Please try again later"); Register("正在打开斗地主…","正在打开斗地主…","Opening Dou Dizhu..."); Register("游戏暂时无法加载，请点击重试","游戏暂时无法加载，请点击重试","Unable to load the game. Please retry"); Register("斗地主暂时无法打开，请稍后重试","斗地主暂时无法打开，请稍后重试","Unable to open Dou Dizhu. Please try again later");
        Register("深度思考","深度思考","Deep thinking"); Register("停止生成","停止生成","Stop"); Register("正在准备回答…","正在准备回答…","Preparing a response..."); Register("正在恢复回答…","正在恢复回答…","Restoring response..."); Register("正在思考…","正在思考…","Thinking..."); Register("正在生成回答…","正在生成回答…","Generating response..."); Register("正在停止…","正在停止…","Stopping..."); Register("回答已停止","回答已停止","Response stopped");
        // "联网搜索" becomes "聯網搜索" through "联" and "网".
        Register("联网搜索","联网搜索","Web search"); Register("参考来源","参考来源","Sources"); Register("暂无参考来源","暂无参考来源","No sources yet");
        // Traced: "内", "仅" and "参" are mapped, giving "內容由 AI 生成，僅供參考".
        Register("AI服务暂未开放","AI服务暂未开放","AI Assistant is not available"); Register("AI回答失败，请稍后重试","AI回答失败，请稍后重试","AI response failed. Please try again later"); Register("请先停止当前回答","请先停止当前回答","Stop the current response first"); Register("内容由 AI 生成，仅供参考","内容由 AI 生成，仅供参考","AI-generated content is for reference only"); Register("向 AI 智能助手提问","向 AI 智能助手提问","Ask the AI Assistant"); Register("AI 正在回答，可点击停止生成","AI 正在回答，可点击停止生成","AI is responding. You can stop generation");
        // This is the last Register call in the constructor's sequence. "复制" gets "Copy" here, the
        // same as in part 2, and "代码" becomes "代碼" in Traditional Chinese.
        Register("思考过程","思考过程","Reasoning"); Register("回答","回答","Answer"); Register("正在深度思考…","正在深度思考…","Thinking deeply..."); Register("已完成深度思考","已完成深度思考","Deep thinking complete"); Register("点击查看思考过程","点击查看思考过程","View reasoning"); Register("正在整理思考过程…","正在整理思考过程…","Organizing the reasoning..."); Register("代码","代码","Code"); Register("复制","复制","Copy"); Register("已复制","已复制","Copied");
    }

    /// <summary>
    /// Static field initializers, including the dictionaries, the phrase array and the character
    /// map, run before this body, so Register always finds both dictionaries created. The parts run
    /// in this order, which decides which value wins when a key is repeated across parts.
    /// </summary>
    static ClientLocalizationCatalog() { RegisterCatalogPart1(); RegisterCatalogPart2(); RegisterCatalogPart3(); }

    /// <summary>
    /// For example, Translate("L0006", "en") gives "Download", Translate("L0006", "zh-Hant") gives
    /// "下載", and Translate("L0006", "fr") gives "下载".
    /// </summary>
    public static string Translate(string key, string language)
    {
        // Null, empty and whitespace-only keys all give an empty string, so the dictionaries are
        // never queried with a null key.
        if (string.IsNullOrWhiteSpace(key)) return string.Empty;
        // An unregistered key falls back to the key itself. Translate("abc", "en") gives "abc",
        // and Translate("下载", "zh-Hans") gives "下载" whether or not that text was registered.
        var source = ZhHans.TryGetValue(key, out var chinese) ? chinese : key;
        // English falls back to the simplified text when there is no English entry. Traditional
        // Chinese is never stored; it is always derived at call time from the simplified text, or
        // from the raw key if the key is unknown.
        var text = NormalizeLanguage(language) switch
        {
            "en" => English.TryGetValue(key, out var english) ? english : source,
            "zh-Hant" => ToTraditional(source),
            _ => source
        };
        // The result is never null: every branch returns either a stored string, the key, or
        // converted text.
        return text;
    }

    /// <summary>
    /// Both dictionaries are written together, so any key present in ZhHans also has an English
    /// value.
    /// </summary>
    private static void Register(string key, string zhHans, string english)
    {
        // The indexer overwrites, so when the same key is registered again, the last call wins in
        // both dictionaries. For example, "对方" is registered twice with different English, and
        // Translate("对方", "en") returns the later value, "Peer".
        ZhHans[key] = zhHans; English[key] = english;
        // The Chinese text also becomes a key, so callers can pass either "L0006" or "下载". TryAdd
        // keeps the first entry registered for a given text. Once "全选" is added from "L0031", the
        // later Register("全选", ...) does not change that text key through this line. It still
        // overwrites it through the indexer line above, because there the text is also the key.
        ZhHans.TryAdd(zhHans, zhHans); English.TryAdd(zhHans, english);
    }

    /// <summary>
    /// Matching is exact and case-sensitive. "EN", "zh-TW", null and any other value all fall back
    /// to Simplified Chinese.
    /// </summary>
    private static string NormalizeLanguage(string language) => language switch
    {
        "zh-Hant" => "zh-Hant",
        "en" => "en",
        _ => "zh-Hans"
    };

    /// <summary>
    /// These are whole-phrase overrides for wording that per-character mapping would not produce,
    /// such as "账号" becoming "帳號" rather than the per-character "賬號", or "视频" becoming "影片".
    /// Entries whose source and target are identical leave the text unchanged at this step.
    /// </summary>
    private static readonly (string Source, string Target)[] TraditionalPhrases =
    [
        ("简体中文", "簡體中文"), ("繁體中文", "繁體中文"), ("用户 ID", "使用者 ID"), ("手机号", "手機號"),
        ("账号", "帳號"), ("账号信息", "帳號資訊"), ("登录账号", "登入帳號"), ("登录密码", "登入密碼"), ("登录安全", "登入安全"),
        ("登录设备列表", "登入裝置列表"), ("修改登录密码", "修改登入密碼"), ("请输入账号", "請輸入帳號"), ("请输入密码", "請輸入密碼"),
        ("服务地址", "服務位址"), ("消息", "訊息"), ("消息与通知", "訊息與通知"), ("消息通知", "訊息通知"),
        ("消息免打扰", "訊息免打擾"), ("全部会话", "全部會話"), ("置顶会话", "置頂會話"), ("会话保留", "會話保留"),
        ("好友申请", "好友申請"), ("好友标签", "好友標籤"), ("我的群组", "我的群組"), ("群聊", "群聊"), ("群聊资料", "群聊資料"),
        ("群名称", "群名稱"), ("群简介", "群簡介"), ("群公告", "群公告"), ("群管理", "群管理"), ("群类型", "群類型"),
        ("群二维码", "群 QR Code"), ("群主 ID", "群主 ID"), ("联系人", "聯絡人"), ("设置", "設定"), ("通用", "通用"),
        ("语言", "語言"), ("储存空间", "儲存空間"), ("缓存占用", "快取佔用"), ("清理缓存", "清理快取"), ("钱包", "錢包"),
        ("账户余额", "帳戶餘額"), ("账单", "帳單"), ("支付密码", "支付密碼"), ("我的", "我的"), ("个人资料", "個人資料"),
        ("昵称", "暱稱"), ("性别", "性別"), ("男", "男"), ("女", "女"), ("其他", "其他"), ("备注", "備註"), ("签名", "簽名"),
        ("个性签名", "個性簽名"), ("在线", "在線"), ("离线", "離線"), ("文件", "檔案"), ("图片", "圖片"), ("视频", "影片"),
        ("语音", "語音"), ("表情", "表情"), ("下载", "下載"), ("关闭", "關閉"), ("取消", "取消"), ("保存", "儲存"), ("刷新", "重新整理"),
        ("加载中", "載入中"), ("加载更多", "載入更多"), ("暂无登录设备", "暫無登入裝置"), ("暂无账单记录", "暫無帳單紀錄"),
        ("暂无好友申请", "暫無好友申請"), ("暂无好友标签", "暫無好友標籤"), ("还没有好友", "還沒有好友"), ("还没有加入群组", "還沒有加入群組"),
        ("隐私与安全", "隱私與安全"), ("账号与安全", "帳號與安全"), ("设备", "裝置"), ("登录设备和当前客户端信息", "登入裝置與目前用戶端資訊"),
        ("语言、存储和跨平台通用体验", "語言、儲存與跨平台通用體驗"), ("声音提醒、消息预览和系统通知", "聲音提醒、訊息預覽和系統通知"),
        ("隐私权限、黑名单与安全策略", "隱私權限、黑名單與安全策略"), ("登录保护、密码与账号状态", "登入保護、密碼與帳號狀態")
    ];

    /// <summary>
    /// This maps single UTF-16 chars from simplified to traditional. Only chars listed here are
    /// changed. Duplicate keys in this initializer would throw when the type initializes, so each
    /// simplified character may appear only once.
    /// </summary>
    private static readonly Dictionary<char, char> TraditionalChars = new()
    {
        ['与']='與',['专']='專',['业']='業',['个']='個',['为']='為',['书']='書',['买']='買',['乱']='亂',['争']='爭',['于']='於',
        ['云']='雲',['产']='產',['亲']='親',['仅']='僅',['从']='從',['们']='們',['价']='價',['众']='眾',['优']='優',['会']='會',
        ['传']='傳',['伤']='傷',['伪']='偽',['体']='體',['余']='餘',['侣']='侶',['侠']='俠',['侧']='側',['倾']='傾',['偿']='償',
        ['储']='儲',['儿']='兒',['兑']='兌',['兰']='蘭',['关']='關',['兴']='興',['养']='養',['内']='內',['冈']='岡',['册']='冊',
        ['写']='寫',['军']='軍',['农']='農',['冲']='衝',['决']='決',['况']='況',['冻']='凍',['净']='淨',['凉']='涼',['减']='減',
        ['几']='幾',['凤']='鳳',['凭']='憑',['击']='擊',['划']='劃',['刘']='劉',['则']='則',['刚']='剛',['创']='創',['删']='刪',
        ['别']='別',['剂']='劑',['剑']='劍',['剧']='劇',['劝']='勸',['办']='辦',['务']='務',['动']='動',['劳']='勞',['势']='勢',
        ['区']='區',['医']='醫',['华']='華',['协']='協',['单']='單',['卖']='賣',['卫']='衛',['却']='卻',['厂']='廠',['厅']='廳',
        ['历']='歷',['压']='壓',['厌']='厭',['县']='縣',['参']='參',['双']='雙',['发']='發',['变']='變',['叹']='嘆',['后']='後',
        ['号']='號',['听']='聽',['启']='啟',['员']='員',['响']='響',['唤']='喚',['喷']='噴',['团']='團',['园']='園',['围']='圍',
        ['国']='國',['图']='圖',['圆']='圓',['场']='場',['坏']='壞',['块']='塊',['坚']='堅',['坛']='壇',['垫']='墊',['墙']='牆',
        ['声']='聲',['处']='處',['备']='備',['复']='復',['头']='頭',['夹']='夾',['夺']='奪',['奋']='奮',['奖']='獎',['妇']='婦',
        ['妈']='媽',['娱']='娛',['娴']='嫻',['婴']='嬰',['婶']='嬸',['孙']='孫',['学']='學',['宁']='寧',['宝']='寶',['实']='實',
        ['宠']='寵',['审']='審',['宽']='寬',['宾']='賓',['对']='對',['寻']='尋',['导']='導',['寿']='壽',['将']='將',['尔']='爾',
        ['尝']='嘗',['尽']='盡',['层']='層',['届']='屆',['属']='屬',['岁']='歲',['岗']='崗',['岛']='島',['岭']='嶺',['峡']='峽',
        ['币']='幣',['帅']='帥',['师']='師',['帐']='帳',['带']='帶',['帮']='幫',['广']='廣',['庆']='慶',['库']='庫',['应']='應',
        ['庙']='廟',['废']='廢',['开']='開',['异']='異',['张']='張',['弹']='彈',['强']='強',['归']='歸',['当']='當',['录']='錄',
        ['彻']='徹',['径']='徑',['忆']='憶',['忧']='憂',['怀']='懷',['态']='態',['怜']='憐',['总']='總',['恋']='戀',['恶']='惡',
        ['恳']='懇',['恼']='惱',['悦']='悅',['悬']='懸',['惊']='驚',['惧']='懼',['惨']='慘',['惩']='懲',['惭']='慚',['惯']='慣',
        ['愤']='憤',['愿']='願',['戏']='戲',['户']='戶',['扑']='撲',['执']='執',['扩']='擴',['扫']='掃',['扬']='揚',['扰']='擾',
        ['抚']='撫',['抛']='拋',['抢']='搶',['护']='護',['报']='報',['担']='擔',['拟']='擬',['拢']='攏',['拣']='揀',['拥']='擁',
        ['拦']='攔',['拨']='撥',['择']='擇',['挚']='摯',['挠']='撓',['挡']='擋',['挣']='掙',['挤']='擠',['挥']='揮',['捞']='撈',
        ['损']='損',['捡']='撿',['换']='換',['据']='據',['掷']='擲',['掺']='摻',['揽']='攬',['搁']='擱',['搂']='摟',['搅']='攪',
        ['携']='攜',['摄']='攝',['摆']='擺',['摇']='搖',['撑']='撐',['敌']='敵',['数']='數',['斩']='斬',['断']='斷',['无']='無',
        ['旧']='舊',['时']='時',['显']='顯',['晒']='曬',['晓']='曉',['晕']='暈',['暂']='暫',['术']='術',['机']='機',['杀']='殺',
        ['杂']='雜',['权']='權',['条']='條',['来']='來',['极']='極',['构']='構',['枪']='槍',['枫']='楓',['柜']='櫃',['标']='標',
        ['栈']='棧',['栋']='棟',['栏']='欄',['树']='樹',['样']='樣',['档']='檔',['桥']='橋',['检']='檢',['楼']='樓',['欢']='歡',
        ['欧']='歐',['残']='殘',['毁']='毀',['毕']='畢',['气']='氣',['汇']='匯',['汉']='漢',['汤']='湯',['沟']='溝',['没']='沒',
        ['沪']='滬',['泪']='淚',['泼']='潑',['泽']='澤',['洁']='潔',['洒']='灑',['浅']='淺',['浆']='漿',['浇']='澆',['浊']='濁',
        ['测']='測',['济']='濟',['浏']='瀏',['浑']='渾',['浓']='濃',['涛']='濤',['涟']='漣',['涡']='渦',['润']='潤',['涨']='漲',
        ['涩']='澀',['渊']='淵',['渐']='漸',['渔']='漁',['温']='溫',['湾']='灣',['湿']='濕',['满']='滿',['滤']='濾',['滥']='濫',
        ['滨']='濱',['滩']='灘',['潇']='瀟',['潜']='潛',['澜']='瀾',['灭']='滅',['灯']='燈',['灵']='靈',['灾']='災',['点']='點',
        ['炼']='煉',['烂']='爛',['烦']='煩',['烧']='燒',['烫']='燙',['热']='熱',['爱']='愛',['爷']='爺',['牵']='牽',['状']='狀',
        ['犹']='猶',['独']='獨',['狭']='狹',['狮']='獅',['狱']='獄',['猎']='獵',['猪']='豬',['猫']='貓',['献']='獻',['玛']='瑪',
        ['环']='環',['现']='現',['玺']='璽',['琐']='瑣',['琼']='瓊',['电']='電',['画']='畫',['畅']='暢',['疗']='療',['疮']='瘡',
        ['疯']='瘋',['痒']='癢',['痪']='瘓',['瘫']='癱',['皱']='皺',['盐']='鹽',['监']='監',['盖']='蓋',['盗']='盜',['盘']='盤',
        ['睁']='睜',['瞩']='矚',['矫']='矯',['码']='碼',['砖']='磚',['确']='確',['碍']='礙',['礼']='禮',['祷']='禱',['祸']='禍',
        ['禄']='祿',['离']='離',['秆']='稈',['种']='種',['积']='積',['称']='稱',['税']='稅',['稳']='穩',['穷']='窮',['窍']='竅',
        ['窝']='窩',['窥']='窺',['竖']='豎',['竞']='競',['笔']='筆',['筛']='篩',['筹']='籌',['签']='簽',['简']='簡',['篮']='籃',
        ['类']='類',['紧']='緊',['红']='紅',['约']='約',['级']='級',['纪']='紀',['纬']='緯',['纯']='純',['纱']='紗',['纲']='綱',
        ['纳']='納',['纵']='縱',['纷']='紛',['纸']='紙',['纹']='紋',['线']='線',['练']='練',['组']='組',['细']='細',['织']='織',
        ['终']='終',['绍']='紹',['经']='經',['绑']='綁',['结']='結',['绕']='繞',['绘']='繪',['给']='給',['绝']='絕',['统']='統',
        ['继']='繼',['绩']='績',['绪']='緒',['续']='續',['绳']='繩',['维']='維',['绵']='綿',['综']='綜',['绿']='綠',['缀']='綴',
        ['缅']='緬',['缆']='纜',['辑']='輯',['缓']='緩',['编']='編',['缘']='緣',['缚']='縛',['缝']='縫',['缩']='縮',['缴']='繳',
        ['网']='網',['罗']='羅',['罚']='罰',['罢']='罷',['翘']='翹',['耸']='聳',['耻']='恥',['职']='職',['联']='聯',['聪']='聰',
        ['肃']='肅',['肠']='腸',['肤']='膚',['肾']='腎',['肿']='腫',['胀']='脹',['胆']='膽',['胜']='勝',['脑']='腦',['脚']='腳',
        ['脸']='臉',['腻']='膩',['腾']='騰',['舆']='輿',['舰']='艦',['舱']='艙',['艰']='艱',['艳']='豔',['艺']='藝',['节']='節',
        ['苏']='蘇',['苹']='蘋',['茎']='莖',['荐']='薦',['荚']='莢',['荡']='蕩',['荣']='榮',['荤']='葷',['药']='藥',['莱']='萊',
        ['莲']='蓮',['获']='獲',['营']='營',['蓝']='藍',['虑']='慮',['虚']='虛',['虫']='蟲',['虽']='雖',['蚀']='蝕',['蚁']='蟻',
        ['蚂']='螞',['蚕']='蠶',['蛮']='蠻',['蝇']='蠅',['蝉']='蟬',['补']='補',['衬']='襯',['装']='裝',['裤']='褲',['见']='見',
        ['观']='觀',['规']='規',['视']='視',['览']='覽',['觉']='覺',['触']='觸',['誉']='譽',['计']='計',['订']='訂',['认']='認',
        ['讨']='討',['让']='讓',['训']='訓',['议']='議',['讯']='訊',['记']='記',['讲']='講',['许']='許',['论']='論',['讽']='諷',
        ['设']='設',['访']='訪',['证']='證',['评']='評',['识']='識',['诉']='訴',['词']='詞',['译']='譯',['试']='試',['诗']='詩',
        ['诚']='誠',['话']='話',['诞']='誕',['该']='該',['详']='詳',['语']='語',['误']='誤',['诱']='誘',['说']='說',['请']='請',
        ['诸']='諸',['诺']='諾',['读']='讀',['课']='課',['调']='調',['谅']='諒',['谈']='談',['谋']='謀',['谓']='謂',['谢']='謝',
        ['谨']='謹',['谱']='譜',['谷']='穀',['贝']='貝',['负']='負',['财']='財',['责']='責',['贤']='賢',['败']='敗',['账']='賬',
        ['货']='貨',['质']='質',['购']='購',['贫']='貧',['贯']='貫',['贴']='貼',['贵']='貴',['贷']='貸',['费']='費',['贺']='賀',
        ['贼']='賊',['贾']='賈',['贿']='賄',['资']='資',['赋']='賦',['赌']='賭',['赔']='賠',['赖']='賴',['赚']='賺',['赛']='賽',
        ['赞']='讚',['赠']='贈',['赢']='贏',['赶']='趕',['趋']='趨',['跃']='躍',['践']='踐',['踊']='踴',['踪']='蹤',['车']='車',
        ['轨']='軌',['转']='轉',['轮']='輪',['软']='軟',['轰']='轟',['轻']='輕',['载']='載',['较']='較',['辅']='輔',['辆']='輛',
        ['辉']='輝',['输']='輸',['辕']='轅',['辖']='轄',['辙']='轍',['辞']='辭',['辩']='辯',['边']='邊',['辽']='遼',['达']='達',
        ['迁']='遷',['过']='過',['运']='運',['还']='還',['这']='這',['进']='進',['远']='遠',['连']='連',['迟']='遲',['选']='選',
        ['逊']='遜',['递']='遞',['遗']='遺',['遥']='遙',['邮']='郵',['邻']='鄰',['郑']='鄭',['酿']='釀',['释']='釋',['里']='裡',
        ['鉴']='鑒',['针']='針',['钉']='釘',['钟']='鐘',['钢']='鋼',['钥']='鑰',['钱']='錢',['钻']='鑽',['铁']='鐵',['铃']='鈴',
        ['铅']='鉛',['铆']='鉚',['铐']='銬',['铝']='鋁',['铭']='銘',['铜']='銅',['银']='銀',['铺']='鋪',['销']='銷',['锁']='鎖',
        ['锅']='鍋',['锋']='鋒',['错']='錯',['锡']='錫',['锣']='鑼',['锦']='錦',['键']='鍵',['镇']='鎮',['镜']='鏡',['长']='長',
        ['门']='門',['闭']='閉',['问']='問',['闯']='闖',['间']='間',['闹']='鬧',['闻']='聞',['阅']='閱',['阔']='闊',['队']='隊',
        ['阳']='陽',['阴']='陰',['阵']='陣',['阶']='階',['际']='際',['陆']='陸',['陈']='陳',['险']='險',['随']='隨',['隐']='隱',
        ['难']='難',['雾']='霧',['霉']='黴',['靓']='靚',['静']='靜',['韵']='韻',['页']='頁',['顶']='頂',['项']='項',['顺']='順',
        ['须']='須',['顾']='顧',['顿']='頓',['预']='預',['领']='領',['颈']='頸',['频']='頻',['题']='題',['颜']='顏',['额']='額',
        ['风']='風',['飘']='飄',['飞']='飛',['饭']='飯',['饮']='飲',['饰']='飾',['饱']='飽',['饼']='餅',['馆']='館',['馒']='饅',
        ['马']='馬',['驮']='馱',['驰']='馳',['驱']='驅',['驻']='駐',['驼']='駝',['驾']='駕',['验']='驗',['骏']='駿',['骑']='騎',
        ['骗']='騙',['骚']='騷',['鱼']='魚',['鲁']='魯',['鲜']='鮮',['鸟']='鳥',['鸡']='雞',['鸣']='鳴',['鸭']='鴨',['鹅']='鵝',
        ['鹤']='鶴',['鹰']='鷹',['麦']='麥',['黄']='黃',['齐']='齊',['齿']='齒',['龄']='齡',['龙']='龍'
    };

    /// <summary>
    /// The conversion is one-to-one and has no context. Example: "下载" is first matched as a phrase
    /// and becomes "下載". "删除" has no phrase entry, so it goes character by character: "删" becomes
    /// "刪" and "除" stays, giving "刪除".
    /// </summary>
    private static string ToTraditional(string text)
    {
        // An empty input returns empty before any replacement, so blank text is never passed
        // through the phrase loop.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // The phrase loop rewrites this local, not the input, so the stored dictionary value is
        // never modified. Traced for L0171 "消息通知": "消息" becomes "訊息" first, and the later entry
        // "消息通知" then finds nothing, giving "訊息通知".
        var converted = text;
        // Phrases are applied in array order, and each replacement runs on the output of the ones
        // before it. A longer phrase that contains an earlier, shorter source therefore sees the
        // already replaced text. Reordering the array can change the results.
        foreach (var phrase in TraditionalPhrases)
            converted = converted.Replace(phrase.Source, phrase.Target, StringComparison.Ordinal);
        // Every mapping replaces one char with one char, so the converted length is known in
        // advance and used as the builder capacity.
        var builder = new System.Text.StringBuilder(converted.Length);
        // The character pass runs after the phrase pass, so characters produced by a phrase
        // (already Traditional) pass through this map unchanged. Any character that is not in the
        // map, including punctuation, Latin letters and the "{0}" placeholders, is copied as is.
        foreach (var character in converted)
            builder.Append(TraditionalChars.TryGetValue(character, out var target) ? target : character);
        // The output has the same length as converted, which may differ from the input when a
        // phrase such as "刷新" becomes "重新整理". For "删除" the result is "刪除".
        return builder.ToString();
    }
}
