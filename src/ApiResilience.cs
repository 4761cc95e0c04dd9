/*
 * Turns failed translation calls into a localized message for the user. A non-success response
 * travels as ApiFailure, which carries its HTTP status and provider code. Describe sorts any
 * exception into a category, using Category for status and code pairs. For quota, key, permission
 * and model it adds an _official or _custom suffix, because the advice depends on which service
 * failed. Text then looks the result up in Messages, and every category Describe can produce is a
 * key there.
 */
using System.Net.Http;

namespace TranslatorTool;

/// <summary>Retains API diagnostics so proxy and direct failures are not reduced
/// to generic local messages.</summary>
internal sealed class ApiFailure : HttpRequestException
{
    /// <summary>
    /// The message repeats the status and code so the exception text is informative on its own.
    /// Status 429 with code "rate_limit" reads "HTTP 429 · rate_limit", and with an empty code it
    /// is just "HTTP 429". Code is read through Length, so a null code throws here.
    /// </summary>
    public ApiFailure(int status, string code) : base($"HTTP {status}" + (code.Length > 0 ? " · " + code : "")) { Status = status; Code = code; }
    public int Status { get; }
    public string Code { get; }
}

/// <summary>Maps service failures onto localized user messages.</summary>
internal static class ServiceErrors
{
    /// <summary>
    /// Each entry holds three strings in the order Chinese, English, Thai, matching the indexes
    /// Text picks. Only quota, key, permission and model have _official and _custom variants, and
    /// they have no bare entry.
    /// </summary>
    private static readonly Dictionary<string, string[]> Messages = new()
    {
        ["quota_official"] = ["官方翻译服务额度不足，请联系开发者，或在设置中使用自定义接口。", "The official service has run out of quota. Contact the developer or use a custom service in Settings.", "โควตาบริการทางการหมดแล้ว ติดต่อผู้พัฒนาหรือใช้บริการกำหนดเองในการตั้งค่า"],
        ["quota_custom"] = ["自定义接口额度不足，请检查该密钥所属账户的余额和额度。", "Your custom service has run out of quota. Check the balance and quota of the account owning this API key.", "โควตาบริการกำหนดเองหมดแล้ว ตรวจสอบยอดคงเหลือและโควตาบัญชีเจ้าของคีย์ API"],
        ["key_official"] = ["官方服务的接口密钥不可用，请联系开发者，或切换自定义接口。", "The official service key is unavailable. Contact the developer or switch to a custom service.", "คีย์บริการทางการใช้ไม่ได้ ติดต่อผู้พัฒนาหรือเปลี่ยนไปใช้บริการกำหนดเอง"],
        ["key_custom"] = ["接口密钥无效或已失效，请在设置中检查 API Key。", "The API key is invalid or expired. Check your API Key in Settings.", "คีย์ API ไม่ถูกต้องหรือหมดอายุ ตรวจสอบ API Key ในการตั้งค่า"],
        ["permission_official"] = ["官方服务暂时没有访问此模型的权限，请联系开发者。", "The official service cannot access this model. Contact the developer.", "บริการทางการไม่มีสิทธิ์เข้าถึงโมเดลนี้ กรุณาติดต่อผู้พัฒนา"],
        ["permission_custom"] = ["当前密钥没有访问此模型的权限，请检查模型授权和账户分组。", "This key cannot access the model. Check model permissions and account group.", "คีย์นี้ไม่มีสิทธิ์เข้าถึงโมเดล ตรวจสอบสิทธิ์โมเดลและกลุ่มบัญชี"],
        ["model_official"] = ["官方翻译模型暂不可用，请稍后重试，或切换自定义接口。", "The official translation model is unavailable. Retry later or use a custom service.", "โมเดลแปลทางการใช้ไม่ได้ในขณะนี้ ลองภายหลังหรือใช้บริการกำหนดเอง"],
        ["model_custom"] = ["找不到模型或接口地址，请检查设置中的模型名称和接口地址。", "Model or endpoint not found. Check the model name and endpoint in Settings.", "ไม่พบโมเดลหรือที่อยู่บริการ ตรวจสอบชื่อโมเดลและที่อยู่ในการตั้งค่า"],
        ["timeout"] = ["翻译服务响应超时，请稍后重试；可在设置中调整接口超时时间。", "The translation service timed out. Retry later or adjust the API timeout in Settings.", "บริการแปลหมดเวลา ลองภายหลังหรือปรับเวลาหมดอายุ API ในการตั้งค่า"],
        ["network"] = ["暂时无法连接翻译服务，请检查网络后重试。", "Unable to connect to the translation service. Check your connection and retry.", "เชื่อมต่อบริการแปลไม่ได้ กรุณาตรวจสอบเครือข่ายแล้วลองใหม่"],
        ["rate"] = ["请求过于频繁或服务繁忙，请稍等片刻再试。", "Too many requests or the service is busy. Wait a moment and retry.", "คำขอถี่เกินไปหรือบริการไม่ว่าง รอสักครู่แล้วลองใหม่"],
        ["daily"] = ["本设备最近 24 小时的官方翻译次数已达上限，请稍后再试或使用自定义接口。", "This device has reached its official translation limit for the last 24 hours. Retry later or use a custom service.", "อุปกรณ์นี้ใช้บริการแปลทางการครบจำนวนใน 24 ชั่วโมงแล้ว ลองภายหลังหรือใช้บริการกำหนดเอง"],
        ["service"] = ["翻译服务暂时不可用，请稍后重试。", "The translation service is temporarily unavailable. Please retry later.", "บริการแปลใช้ไม่ได้ชั่วคราว กรุณาลองภายหลัง"],
        ["invalid"] = ["翻译服务返回了无法读取的结果，请重试或更换接口。", "The service returned an unreadable result. Retry or use another service.", "บริการส่งผลลัพธ์ที่อ่านไม่ได้ ลองใหม่หรือเปลี่ยนบริการ"],
        ["request"] = ["翻译请求未被接受，请检查输入文字及接口设置。", "The translation request was rejected. Check the input text and service settings.", "คำขอแปลถูกปฏิเสธ ตรวจสอบข้อความและการตั้งค่าบริการ"],
        ["content"] = ["服务未能处理这段内容，请调整原文或使用其他接口。", "The service could not process this content. Adjust the text or use another service.", "บริการประมวลผลเนื้อหานี้ไม่ได้ ปรับข้อความหรือใช้บริการอื่น"],
        ["version"] = ["此版本已停用，请升级到最新版本后再使用。", "This version is disabled. Update to the latest version.", "เวอร์ชันนี้ถูกปิดใช้งาน กรุณาอัปเดตเป็นเวอร์ชันล่าสุด"],
        ["disabled"] = ["官方翻译接口已暂停，请在设置中使用自定义接口。", "The official service is paused. Use a custom service in Settings.", "บริการแปลทางการถูกระงับ ใช้บริการกำหนดเองในการตั้งค่า"],
        ["config"] = ["接口设置不完整或无效，请检查地址、模型和密钥。", "Service settings are incomplete or invalid. Check the endpoint, model and key.", "การตั้งค่าบริการไม่ครบหรือไม่ถูกต้อง ตรวจสอบที่อยู่ โมเดล และคีย์"],
        ["none"] = ["没有可用的翻译接口，请在设置中启用官方接口或配置自定义接口。", "No translation service is available. Enable the official service or configure a custom service in Settings.", "ไม่มีบริการแปลที่ใช้งานได้ เปิดบริการทางการหรือตั้งค่าบริการกำหนดเอง"],
        ["label_official"] = ["官方接口", "Official service", "บริการทางการ"],
        ["label_custom"] = ["自定义接口", "Custom service", "บริการกำหนดเอง"]
    };

    /// <summary>Localises a service message key using the current UI language.</summary>
    internal static string Text(Settings settings, string key) => Messages[key][
        settings.UiLanguage == "English" ? 1 : settings.UiLanguage == "ไทย" ? 2 : 0];

    /// <summary>Converts provider status/code pairs into stable retry categories.</summary>
    internal static string Category(int status, string code)
    {
        // Codes are compared lowercased, so "Rate_Limit" matches "rate_limit". Known provider
        // codes are checked before the status and win over it, except that status 426 on its own
        // also yields version.
        code = code.ToLowerInvariant();
        if (code is "quota_exhausted" or "insufficient_user_quota" or "insufficient_quota" or "insufficient_token_quota" or "quota_exceeded") return "quota";
        if (code is "invalid_api_key" or "invalid_token" or "token_expired") return "key";
        if (code == "version_disabled" || status == 426) return "version";
        if (code == "official_disabled") return "disabled";
        if (code == "daily_limit") return "daily";
        if (code == "rate_limit") return "rate";
        if (code == "upstream_timeout") return "timeout";
        if (code == "upstream_connection_failed") return "network";
        if (code == "permission_denied") return "permission";
        if (code is "model_unavailable" or "model_not_found" or "model_not_available" or "unsupported_model") return "model";
        if (code is "content_filtered" or "content_filter" or "content_policy_violation") return "content";
        if (code == "invalid_response") return "invalid";
        if (code == "upstream_rejected") return "request";
        if (code == "service_unavailable") return "service";
        // A code such as "upstream_503" carries the upstream status after its nine-character
        // prefix, and that number replaces the outer status. So status 502 with code
        // "upstream_429" ends as rate. A prefix with no parsable number leaves the status
        // unchanged.
        if (code.StartsWith("upstream_") && int.TryParse(code[9..], out var upstream)) status = upstream;
        // Status fallback: 504 and 408 map to timeout and other 5xx to service. 401, 402, 403, 404
        // and 429 map to key, quota, permission, model and rate, and remaining 4xx to request.
        // Anything below 400, including 0 or a 2xx with an unknown code, maps to network.
        return status is >= 500 and not 504 ? "service" : status == 504 ? "timeout" :
            status >= 400 ? status is 401 ? "key" : status is 402 ? "quota" : status is 403 ? "permission" :
            status is 404 ? "model" : status is 408 ? "timeout" : status is 429 ? "rate" : "request" : "network";
    }

    /// <summary>Creates a user-facing string containing both guidance and the
    /// exact HTTP/provider status when a specific service response is known.</summary>
    internal static string Describe(Settings settings, Exception error, bool official)
    {
        // ApiFailure is tested first because it is itself an HttpRequestException and would
        // otherwise fall into network. Cancellations count as timeout, parse and indexing errors
        // as invalid, and any other exception type as config.
        var category = error is ApiFailure api ? Category(api.Status, api.Code) :
            error is OperationCanceledException ? "timeout" :
            error is HttpRequestException ? "network" :
            error is System.Text.Json.JsonException or InvalidDataException or
                KeyNotFoundException or IndexOutOfRangeException ? "invalid" : "config";
        // Without this suffix the bare categories quota, key, permission and model have no entry
        // in Messages, and Text would throw KeyNotFoundException.
        if (category is "quota" or "key" or "permission" or "model") category += official ? "_official" : "_custom";
        var message = Text(settings, category);
        // Only ApiFailure gets the status appended, for example "(HTTP 401 · invalid_api_key)".
        // Other exceptions return the localized guidance alone.
        return error is ApiFailure failure
            ? message + $" (HTTP {failure.Status}" + (failure.Code.Length > 0 ? " · " + failure.Code : "") + ")"
            : message;
    }
}
