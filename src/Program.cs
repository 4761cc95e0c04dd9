/*
 * Provides two custom-painted WinForms controls with rounded shapes, plus a self-test that
 * exercises OCR, the language policy, screen selection and the screenshot-to-translation flow of
 * the main form. Both controls fill a path from Theme.Round after clearing to the parent's back
 * color, so the corners outside the path blend into the surroundings. Run first does real OCR on
 * bitmaps rendered in code, then checks rejection, cancellation and selection geometry. It then
 * drives a MainForm wired to a fake OCR engine and a fake HTTP handler. Any failed check throws,
 * and the result file is written only after every check passes.
 */
using System.Net;
using System.Text.Json;

namespace TranslatorTool;

internal class ModernButton : Button
{
    private bool hovered;
    /// <summary>
    /// UserPaint lets OnPaint draw the whole button, and OptimizedDoubleBuffer keeps repaints from
    /// flickering on hover changes.
    /// </summary>
    public ModernButton() { SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true); }
    protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hovered = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Clears to the parent's color so the area outside the rounded path matches the parent, or
        // Theme.Background when there is no parent.
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Background);
        using var path = Theme.Round(new Rectangle(0, 0, Width - 1, Height - 1), 12);
        // The disabled color takes precedence over hover; when hovered, the fill comes from
        // FlatAppearance.MouseOverBackColor instead of BackColor.
        using var brush = new SolidBrush(Enabled ? (hovered ? FlatAppearance.MouseOverBackColor : BackColor) : Theme.Disabled);
        e.Graphics.FillPath(brush, path);
        if (Focused) using (var pen = new Pen(Theme.Accent, 2)) e.Graphics.DrawPath(pen, path);
        if (Image != null) e.Graphics.DrawImage(Image, 12, (Height - Image.Height) / 2);
        // With an image, the text area starts at x 40 to clear the image drawn at x 12; a 200-wide
        // button gives a 156-wide text area. Without an image, a 4-pixel margin is left on each
        // side.
        var rect = new Rectangle(Image == null ? 4 : 40, 0, Width - (Image == null ? 8 : 44), Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, rect, Enabled ? ForeColor : Theme.Muted, TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
    }
}

/// <summary>
/// Rounded card whose border takes the accent color while focus is anywhere inside it.
/// </summary>
internal sealed class SurfacePanel : Panel
{
    public SurfacePanel() { DoubleBuffered = true; Padding = new Padding(16); }
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Background);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var path = Theme.Round(new Rectangle(0, 0, Width - 1, Height - 1), 16);
        using var brush = new SolidBrush(BackColor);
        e.Graphics.FillPath(brush, path);
        // ContainsFocus is also true when a child control has focus, so the border lights up while
        // a nested text box is being edited.
        using var pen = new Pen(ContainsFocus ? Theme.Accent : Theme.Border);
        e.Graphics.DrawPath(pen, path);
    }
    /// <summary>
    /// Enter and Leave repaint the panel so the border color follows focus changes.
    /// </summary>
    protected override void OnEnter(EventArgs e) { base.OnEnter(e); Invalidate(); }
    protected override void OnLeave(EventArgs e) { base.OnLeave(e); Invalidate(); }
}

internal static class OcrSelfTest
{
    /// <summary>
    /// Text and Failure are public so the test can change the outcome between clicks; cancellation
    /// is checked before either outcome.
    /// </summary>
    private sealed class FakeOcr : ILocalOcr
    {
        public string Text = "recognized text";
        public Exception? Failure;
        public Task<string> Recognize(Bitmap image, string languages, CancellationToken token)
        { token.ThrowIfCancellationRequested(); return Failure == null ? Task.FromResult(Text) : Task.FromException<string>(Failure); }
    }
    /// <summary>
    /// Captures the text sent to the API and answers with a fixed chat-completion body under a
    /// configurable status code.
    /// </summary>
    private sealed class TestHandler : HttpMessageHandler
    {
        public HttpStatusCode Status = HttpStatusCode.OK;
        public string? Input;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            using var doc = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(token));
            // Reads the content of the second entry in the request's messages array, so a request
            // with fewer entries makes GetProperty or the indexer throw.
            Input = doc.RootElement.GetProperty("messages")[1].GetProperty("content").GetString();
            // The same body is sent for every status, so setting Status to Unauthorized turns the
            // identical reply into an error response.
            return new HttpResponseMessage(Status){Content=new StringContent("{\"choices\":[{\"message\":{\"content\":\"OCR translation\"}}]}")};
        }
    }
    /// <summary>
    /// Searches all nested controls by name; Single throws if the name matches zero or several
    /// controls.
    /// </summary>
    private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();
    public static void Run()
    {
        var realOutputs = new List<string>();
        // Each tuple holds the text to render, the OCR language string and the font used to draw
        // it.
        foreach (var sample in new[]{ ("Hello world. This is an English screenshot translation test.", "eng", "Segoe UI"), ("中文翻译测试。请框选清晰的文字区域，识别完成后自动翻译。", "chi_sim+eng", "Microsoft YaHei") })
        {
            using Bitmap image = new(1600, 220); using (Graphics g = Graphics.FromImage(image))
            { g.Clear(Color.White); using Font font = new(sample.Item3, 32, GraphicsUnit.Pixel); g.DrawString(sample.Item1, font, Brushes.Black, new RectangleF(20, 20, 1560, 180)); }
            image.Save(Path.Combine(AppContext.BaseDirectory, "ocr-sample-" + sample.Item2 + ".png"));
            string result = new LocalOcr().Recognize(image, sample.Item2, CancellationToken.None).GetAwaiter().GetResult();
            // Spaces are removed from both sides and newlines from the result, so line wrapping in
            // the OCR output does not break the substring match.
            if (!result.Replace(" ", "").Replace("\n", "").Contains(sample.Item1.Replace(" ", ""))) throw new Exception("Real OCR failed (" + sample.Item2 + "): " + result);
            realOutputs.Add(sample.Item2 + ": " + result);
            // The same image must also be read correctly with the combined Chinese-and-English
            // setting.
            string mixed = new LocalOcr().Recognize(image, "chi_sim+eng", CancellationToken.None).GetAwaiter().GetResult();
            if (!mixed.Replace(" ", "").Replace("\n", "").Contains(sample.Item1.Replace(" ", ""))) throw new Exception("Multilingual OCR failed (" + sample.Item2 + "): " + mixed);
        }
        foreach (string shortText in new[]{"Hi","OK","SUV","Hello","你好","谢谢","多少钱"})
        {
            using Bitmap image=new(320,90);using(Graphics g=Graphics.FromImage(image)){g.Clear(Color.White);using Font f=new("Microsoft YaHei",28,GraphicsUnit.Pixel);g.DrawString(shortText,f,Brushes.Black,8,8);}
            string got=new LocalOcr().Recognize(image,"chi_sim+eng",CancellationToken.None).GetAwaiter().GetResult();
            // Short words are matched case-insensitively after removing spaces, so an output of
            // "ok" passes for "OK".
            if(!got.Replace(" ","").Contains(shortText,StringComparison.OrdinalIgnoreCase)) throw new Exception("Short OCR failed: "+shortText+" => "+got);
        }
        // Success here means the OCR call throws UnsupportedOcrLanguageException; a returned
        // result reaches the throw and fails the test.
        using (Bitmap thai = new(1000, 160)) { using (Graphics g = Graphics.FromImage(thai)) { g.Clear(Color.White); using Font f = new("Leelawadee UI", 24, GraphicsUnit.Pixel); g.DrawString("เรียนผู้พักอาศัยทุกท่าน ท่านใดต้องการแลกเหรียญสำหรับซักผ้า สามารถติดต่อสำนักงาน", f, Brushes.Black, new RectangleF(10, 10, 980, 140)); } try { new LocalOcr().Recognize(thai, "chi_sim+eng", CancellationToken.None).GetAwaiter().GetResult(); throw new Exception("Thai image accepted"); } catch (UnsupportedOcrLanguageException) { } }
        // Validate must reject Thai, Japanese, Korean and French text.
        foreach (string unsupported in new[] { "สวัสดี", "こんにちは", "안녕하세요", "Bonjour tout le monde, ceci est un texte en français." })
        { try { OcrLanguagePolicy.Validate(unsupported); throw new Exception("Unsupported text accepted"); } catch (UnsupportedOcrLanguageException) { } }
        // The token is cancelled before the call, so OCR must raise OperationCanceledException
        // rather than return.
        using (Bitmap image = new(100, 100)) { using CancellationTokenSource cancel = new(); cancel.Cancel(); try { new LocalOcr().Recognize(image, "eng", cancel.Token).GetAwaiter().GetResult(); throw new Exception("OCR cancellation ignored"); } catch (OperationCanceledException) { } }
        // A drag from (90,80) to (-10,-20) within a 100x100 area is normalized and clipped to the
        // rectangle (0,0,90,80).
        if (ScreenSelectionForm.Selection(new Point(90, 80), new Point(-10, -20), new Size(100, 100)) != new Rectangle(0, 0, 90, 80)) throw new Exception("Reverse/clipped selection incorrect");
        // The capture bounds begin at x -200, as for a monitor to the left of the primary one; the
        // form must take those exact bounds.
        using (Bitmap capture=new Bitmap(200,120)) using (ScreenSelectionForm selectionForm=new ScreenSelectionForm(capture,new Rectangle(-200,0,200,120),new Settings()))
        {
            selectionForm.Show(); Application.DoEvents(); if(selectionForm.Bounds!=new Rectangle(-200,0,200,120)) throw new Exception("Capture coordinates incorrect");
            // Reflection calls the protected mouse handlers directly. A press at (80,60) and a
            // release at (20,10) must produce a 60x50 selection.
            var method=typeof(ScreenSelectionForm).GetMethod("OnMouseDown",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!;
            method.Invoke(selectionForm,new object[]{new MouseEventArgs(MouseButtons.Left,1,80,60,0)});
            var up=typeof(ScreenSelectionForm).GetMethod("OnMouseUp",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!;
            up.Invoke(selectionForm,new object[]{new MouseEventArgs(MouseButtons.Left,1,20,10,0)});
            using Bitmap selected=selectionForm.TakeSelection(); if(selected?.Size!=new Size(60,50)) throw new Exception("Selected image dimensions incorrect"); selectionForm.Hide();
        }
        var ocr = new FakeOcr();
        var handler = new TestHandler();
        bool cancelCapture = false;
        var startupSettings = new Settings { Model = "test" };
        // The capture delegate returns null while cancelCapture is set, which simulates the user
        // cancelling the capture.
        MainForm form = new MainForm(startupSettings, new HttpClient(handler), null, null, ocr,
            _ => Task.FromResult<Bitmap?>(cancelCapture ? null : new Bitmap(100, 60)));
        try
        {
            // DoEvents pumps the message queue so work queued by each click can run before the
            // assertions.
            form.Show(); Application.DoEvents();
            var input = Find<TextBox>(form, "input"); var output = Find<TextBox>(form, "output"); var button = Find<Button>(form, "screenshot");
            input.Text = "old input";
            button.PerformClick(); Application.DoEvents();
            // On success the input holds the OCR text, the API receives that text, the reply
            // appears in the output and the execute button has focus.
            if (input.Text != ocr.Text || handler.Input != ocr.Text || output.Text != "OCR translation" || !Find<Button>(form, "execute").Focused) throw new Exception("Screenshot pipeline failed");
            cancelCapture = true; button.PerformClick(); Application.DoEvents();
            if (input.Text != ocr.Text || !form.Visible) throw new Exception("Capture cancellation lost data or window");
            cancelCapture = false;
            // The input must still hold "recognized text" from the first run, because an empty OCR
            // result must not overwrite it.
            ocr.Text = ""; button.PerformClick(); Application.DoEvents();
            if (input.Text != "recognized text") throw new Exception("Empty OCR replaced previous input");
            // With an Unauthorized response, the new OCR text must stay in the input and the check
            // requires the execute button to be disabled afterwards.
            ocr.Text = "new recognized text"; handler.Status = HttpStatusCode.Unauthorized;
            button.PerformClick(); Application.DoEvents();
            if (input.Text != ocr.Text || Find<Button>(form, "execute").Enabled) throw new Exception("Failed translation did not preserve OCR input");
            // A Thai OCR result must never reach the handler, and the previous input must remain.
            handler.Input = null; ocr.Text = "สวัสดี"; button.PerformClick(); Application.DoEvents();
            if (handler.Input != null || input.Text != "new recognized text") throw new Exception("Unsupported screenshot sent to API");
            // An OCR exception must leave the window visible and the input unchanged.
            ocr.Failure = new InvalidOperationException("OCR error"); button.PerformClick(); Application.DoEvents();
            if (!form.Visible || input.Text != "new recognized text") throw new Exception("OCR error lost data or window");
            form.Hide(); File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "ocr-test-result.txt"), realOutputs.Append("PASS: real English/Chinese OCR, Thai image rejection, unsupported-language API blocking, cancellation, selection coordinates, screenshot-to-translation pipeline, empty/error/cancel recovery. No real desktop content captured or messages sent."));
        }
        finally { form?.Dispose(); }
    }
}
