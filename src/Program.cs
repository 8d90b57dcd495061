/*
 * Walks one window through accepting an invitation link, confirming the server key, installing and
 * configuring RustDesk, and sharing the device ID. Start drives the flow. It parses the link into
 * the origin and token fields, calls Api for "info", and then runs Install and Run on a worker
 * thread to configure RustDesk and read its ID. After a second consent it calls Api "join". The
 * returned ping value feeds a 30-second timer that keeps calling Api "ping". A non-null ping also
 * tells Start's finally block to leave the inputs disabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class Setup : Form
{
    const string address = "203.0.113.10";
    /// <summary>
    /// Serves as the installed-check in Install and as the executable for the config and ID
    /// commands.
    /// </summary>
    static string rustdesk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RustDesk", "rustdesk.exe");
    TextBox link = new TextBox { Width = 510 };
    Label state = new Label { Width = 510, Height = 90 };
    Button next = new Button { Text = "Проверить приглашение", AutoSize = true };
    /// <summary>
    /// origin and token are set from the matched link before any Api call; ping stays null until
    /// join succeeds.
    /// </summary>
    string origin, token, ping;

    Setup()
    {
        Text = "Family Support"; ClientSize = new System.Drawing.Size(560, 320); StartPosition = FormStartPosition.CenterScreen;
        Font = new System.Drawing.Font("Segoe UI", 11); AutoScaleMode = AutoScaleMode.Dpi;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        panel.Controls.Add(new Label { Text = "Подключение к семейной поддержке", AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Bold) });
        panel.Controls.Add(new Label { Text = "Вставьте ссылку от знакомого администратора. Не используйте приглашения от незнакомых людей.", Width = 510, Height = 58 });
        panel.Controls.Add(link); panel.Controls.Add(next); panel.Controls.Add(state); Controls.Add(panel);
        next.Click += Start;
    }

    [STAThread] static void Main() { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; Application.EnableVisualStyles(); Application.Run(new Setup()); }

    /// <summary>
    /// With admin true the process starts through the shell with the runas verb, so output cannot
    /// be redirected and an empty string is returned. Otherwise stdout is captured and trimmed. A
    /// wait longer than 600000 ms (ten minutes) or a nonzero exit code throws, and Start shows the
    /// message in the state label.
    /// </summary>
    static string Run(string path, string args, bool admin = false)
    {
        var info = new ProcessStartInfo(path, args) { UseShellExecute = admin, RedirectStandardOutput = !admin, CreateNoWindow = !admin };
        if (admin) info.Verb = "runas";
        using (var p = Process.Start(info)) { if (!p.WaitForExit(600000)) throw new Exception("Время ожидания истекло."); if (p.ExitCode != 0) throw new Exception("Операция прервана. Код " + p.ExitCode); return admin ? "" : p.StandardOutput.ReadToEnd().Trim(); }
    }
    /// <summary>
    /// Posts JSON with token, rd and platform fields to origin plus "/api/" plus action, and parses
    /// the reply as a flat string map. Start indexes that map directly, so a missing field throws
    /// KeyNotFoundException.
    /// </summary>
    Dictionary<string, string> Api(string action, string code, string id = "")
    {
        using (var client = new WebClient()) { client.Headers["Content-Type"] = "application/json"; client.Headers["Origin"] = origin; client.Encoding = System.Text.Encoding.UTF8; var serializer = new JavaScriptSerializer(); return serializer.Deserialize<Dictionary<string, string>>(client.UploadString(origin + "/api/" + action, serializer.Serialize(new { token = code, rd = id, platform = "Windows" }))); }
    }
    static void Install()
    {
        // An existing executable skips the download entirely. Otherwise the MSI goes into a fresh
        // GUID-named temp folder.
        if (File.Exists(rustdesk)) return; var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory); var package = Path.Combine(directory, "RustDesk.msi");
        // The digest is compared as lowercase hex without dashes, and a mismatch throws before
        // msiexec runs. msiexec itself runs elevated.
        try { using (var client = new WebClient()) client.DownloadFile("https://github.com/rustdesk/rustdesk/releases/download/1.5.5/rustdesk-1.5.5-x86_64.msi", package); using (var sha = SHA256.Create()) using (var stream = File.OpenRead(package)) if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != "ce62a2b8a9071c295eb7a8661854005caeca502a27d99fee377ebc5e775efa8b") throw new Exception("Ошибка проверки MSI."); Run(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/i \"" + package + "\" /norestart", true); }
        finally { File.Delete(package); Directory.Delete(directory); }
        // Turns an install that exited with code 0 but left no executable at the expected path
        // into an error.
        if (!File.Exists(rustdesk)) throw new Exception("RustDesk не найден в Program Files.");
    }
    async void Start(object sender, EventArgs e)
    {
        // Blocks a second run while awaits are pending; finally re-enables the inputs only while
        // ping is still null, including after a declined dialog returns.
        next.Enabled = link.Enabled = false;
        try
        {
            // Group 1 is the fixed origin and group 2 the 43-character token after '#'. The
            // anchors reject any extra text, so a 42-character token fails.
            var match = Regex.Match(link.Text.Trim(), @"^(https://panel\.example)\/join#([A-Za-z0-9_-]{43})$");
            if (!match.Success) throw new Exception("Нужна полная ссылка https://panel.example/join#…");
            origin = match.Groups[1].Value; token = match.Groups[2].Value; state.Text = "Проверяем приглашение…";
            var info = await Task.Run(() => Api("info", token)); var key = info["key"];
            // 43 base64 characters plus one '=' make 44 characters, the length of 32 encoded
            // bytes.
            if (!Regex.IsMatch(key, "^[A-Za-z0-9+/]{43}=$")) throw new Exception("Неверный ключ сервера.");
            if (MessageBox.Show("Доверяете администратору " + origin + "?\n\nИмя устройства: " + info["name"] + "\nУстановить RustDesk, если его ещё нет, и изменить сервер на 203.0.113.10? Прежние параметры сети будут заменены. Проверьте ключ у администратора:\n" + key + "\n\nДоступ подтверждается в RustDesk. Мастер не задаёт пароль.", "Family Support", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            state.Text = "Следуйте инструкциям установщика и подтвердите изменение сервера в Windows.";
            // Polls --get-id up to 10 times with 1200 ms pauses, about 12 seconds plus run time.
            // Only output of 6 to 16 digits is accepted.
            var id = await Task.Run(delegate { Install(); Run(rustdesk, "--config host=" + address + ",key=" + key + ",relay=" + address + ":21117,", true); for (int i = 0; i < 10; i++) { Thread.Sleep(1200); var value = Run(rustdesk, "--get-id", false); if (Regex.IsMatch(value, @"^[0-9]{6,16}$")) return value; } throw new Exception("Не удалось получить ID. Откройте RustDesk и введите ID на странице приглашения."); });
            state.Text = "Ваш ID: " + id;
            if (MessageBox.Show("Передать ID " + id + " администратору " + origin + "? Пока это окно открыто, панель видит сигнал активности.", "Подтверждение регистрации", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            ping = (await Task.Run(() => Api("join", token, id)))["ping"]; link.Clear(); next.Visible = false; state.Text = "Готово. Ваш ID: " + id + ". Окно можно закрыть. Для прекращения доступа остановите службу RustDesk и смените постоянный пароль, если он задан.";
            // Each tick stops the timer so requests never overlap. It restarts only while the form
            // is undisposed, and a failed ping leaves it stopped.
            var timer = new System.Windows.Forms.Timer { Interval = 30000 }; timer.Tick += async delegate { timer.Stop(); try { await Task.Run(() => Api("ping", ping)); if (!IsDisposed) timer.Start(); } catch { state.Text = "Сигнал активности прерван. Проверьте связь с панелью."; } }; timer.Start();
        }
        catch (Exception error) { state.Text = error.Message; }
        finally { if (ping == null) next.Enabled = link.Enabled = true; }
    }
}
