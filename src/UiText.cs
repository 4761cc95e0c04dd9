using System.Globalization;

namespace TranslatorTool;

/// <summary>The window's texts in the three UI languages; 中文 is the fallback for any other name.</summary>
internal static class UiText
{
    // Indexed by the numbers MainForm reads; slots nothing reads stay empty.
    public static readonly Dictionary<string, string[]> Texts = new()
    {
        ["中文"] = ["AI翻译", "界面语言", "", "", "", "", "", "原文", "译文", "翻译", "", "复制译文", "", "就绪", "正在翻译…", "已复制", "设置已保存",
            "请输入文字，并在设置中启用可用的接口", "{0} 秒后发送，请切换到聊天窗口…", "焦点已改变，已停止发送", "已发送", "已取消", "错误：", "翻译完成", "请输入目标语言"],
        ["English"] = ["AI翻译", "Interface language", "", "", "", "", "", "Source text", "Translation", "Translate", "", "Copy translation", "", "Ready", "Translating…", "Copied", "Settings saved",
            "Enter text and enable a usable API in Settings", "Sending in {0}s. Switch to the chat window…", "Focus changed, so sending stopped", "Sent", "Cancelled", "Error: ", "Translated", "Enter a target language"],
        ["ไทย"] = ["AI翻译", "ภาษาของหน้าจอ", "", "", "", "", "", "ข้อความต้นฉบับ", "คำแปล", "แปล", "", "คัดลอกคำแปล", "", "พร้อม", "กำลังแปล…", "คัดลอกแล้ว", "บันทึกการตั้งค่าแล้ว",
            "กรุณาพิมพ์ข้อความและเปิดใช้ API ที่ใช้ได้ในการตั้งค่า", "จะส่งใน {0} วินาที สลับไปที่หน้าต่างแชท…", "โฟกัสเปลี่ยน จึงหยุดการส่ง", "ส่งแล้ว", "ยกเลิกแล้ว", "ข้อผิดพลาด: ", "แปลเสร็จแล้ว", "กรุณาระบุภาษาปลายทาง"],
    };

    public static string Get(Settings settings, int index) => (Texts.TryGetValue(settings.UiLanguage, out var texts) ? texts : Texts["中文"])[index];

    public static string Choose(Settings settings, string zh, string en, string th) => settings.UiLanguage switch { "English" => en, "ไทย" => th, _ => zh };
}

internal static class ServiceLocalization
{
    /// <summary>Chinese is the program's first language, so every system language but English and Thai gets it.</summary>
    public static string Detect() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch { "en" => "English", "th" => "ไทย", _ => "中文" };
}
