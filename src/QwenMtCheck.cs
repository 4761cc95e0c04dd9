/*
 * Checks offline the request shape that `TranslationService` sends for MT models. A stub handler
 * replaces the network. For each of 3 targets × 4 models, 12 calls in all, `Run` first stores the
 * expected language in `handler.Target`. The handler then parses each request body, throws if any
 * rule is broken, and returns a fixed reply.
 */
using System.Text;
using System.Text.Json;

namespace TranslatorTool;

static class QwenMtCheck
{
    public static async Task Run()
    {
        using Handler handler = new();
        using HttpClient client = new(handler);
        foreach (string target in new[] { "Thai", "Simplified Chinese", "English" })
        foreach (string model in new[] { "qwen-mt-lite", "qwen-mt-flash", "qwen-mt-plus", "qwen-mt-turbo" })
        {
            // The request is expected to name "Chinese" for the "Simplified Chinese" target; other
            // targets pass through unchanged.
            handler.Target = target == "Simplified Chinese" ? "Chinese" : target;
            await new TranslationService(client).Translate(new Settings { Endpoint = "https://dashscope.aliyuncs.com/compatible-mode/v1", Model = model, SpeakerRole = "female" }, "synthetic", "你好，谢谢。", target, CancellationToken.None);
        }
        Console.WriteLine("PASS: four MT models, single user message, auto source, Chinese/Thai/English targets, no thinking parameter");
    }

    sealed class Handler : HttpMessageHandler
    {
        /// <summary>
        /// Written by `Run` before each call and read by the next request check.
        /// </summary>
        public string Target = "";
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            using JsonDocument json = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(token));
            var root = json.RootElement; var messages = root.GetProperty("messages"); var options = root.GetProperty("translation_options");
            // Requires exactly one user message carrying the source text, source "auto", the
            // expected target, and no `enable_thinking` property.
            if (messages.GetArrayLength() != 1 || messages[0].GetProperty("role").GetString() != "user" || messages[0].GetProperty("content").GetString() != "你好，谢谢。" ||
                options.GetProperty("source_lang").GetString() != "auto" || options.GetProperty("target_lang").GetString() != Target || root.TryGetProperty("enable_thinking", out _))
                throw new Exception("Invalid MT request");
            // Smallest reply with `choices[0].message.content` for the service to read.
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("{\"choices\":[{\"message\":{\"content\":\"translation\"}}]}", Encoding.UTF8, "application/json") };
        }
    }
}
