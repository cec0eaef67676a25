using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.IO;

internal class Config : Form {
    const string FileName = "settings.toml";
    readonly string path;
    readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    readonly List<string> lines = new List<string>();

    Config() {
        if (ProcessRunning("sh4.exe")) {
            MessageBox.Show("Close sh4.exe first.\nThe game reads settings.toml only at launch and its in-game menu overwrites changes made while it runs.", "Silent Hill 4", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Environment.Exit(0);
        }
        path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
        Text = "Silent Hill 4: The Room - PC Settings";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        ClientSize = new System.Drawing.Size(470, 570);
        // With no file, lines stays empty, the defaults are shown, and Save writes every key into
        // a new file.
        if (File.Exists(path)) {
            bool inSection = false;
            foreach (string raw in File.ReadAllLines(path)) {
                lines.Add(raw);
                string l = raw.Trim();
                // Any line starting with "[" ends key parsing for the rest of the file, so only
                // top-level keys before the first section header are loaded. Everything from that
                // header on is kept in lines and written back untouched.
                if (l.StartsWith("[")) { inSection = true; continue; }
                if (inSection || l.Length == 0 || l[0] == '#') continue;
                int eq = l.IndexOf('=');
                if (eq < 0) continue;
                string key = l.Substring(0, eq).Trim();
                string val = StripComment(l.Substring(eq + 1).Trim());
                values[key] = val;
            }
        }
        int y = 20;
        Label note = new Label { Left = 20, Top = y, Width = 430, Text = "Edits settings.toml beside this exe. The game reads it at launch; close the game first.", ForeColor = System.Drawing.Color.DimGray };
        Controls.Add(note);
        y += 28;
        lbl("Display mode", y); combo("display_mode", new[] { "fullscreen", "borderless", "windowed" }, Get("display_mode", "borderless"), y); y += 30;
        lbl("Aspect", y); combo("aspect", new[] { "auto", "4:3", "16:9", "screen" }, Get("aspect", "auto"), y); y += 30;
        lbl("Render scale (%)", y); num("render_percent", GetInt("render_percent", 100), 50, 200, y); y += 30;
        lbl("Frame rate cap", y); num("fps_cap", GetInt("fps_cap", 30), 0, 240, y); y += 30;
        lbl("MSAA", y); combo("msaa", new[] { "off", "msaa2", "msaa4", "msaa8" }, Get("msaa", "msaa4"), y); y += 30;
        lbl("FXAA", y); combo("fxaa", new[] { "false", "true" }, Get("fxaa", "false"), y); y += 30;
        lbl("SMAA", y); combo("smaa", new[] { "false", "true" }, Get("smaa", "true"), y); y += 30;
        lbl("Sharpen (%)", y); num("sharpen", GetInt("sharpen", 0), 0, 100, y); y += 30;
        lbl("CRT effect (%)", y); num("crt", GetInt("crt", 0), 0, 100, y); y += 30;
        lbl("Renderer", y); combo("renderer", new[] { "d3d12", "d3d11" }, Get("renderer", "d3d12"), y); y += 30;
        lbl("Anisotropic filtering", y); num("anisotropic_filtering", GetInt("anisotropic_filtering", 8), 0, 16, y); y += 30;
        // Only the exact lowercase "true" checks the box.
        lbl("Sharp 2D / HUD", y); check("sharp_2d", Get("sharp_2d", "true") == "true", y); y += 30;
        lbl("Enhanced world textures", y); check("world_textures", Get("world_textures", "true") == "true", y); y += 30;
        lbl("Show FPS", y); check("show_fps", Get("show_fps", "false") == "true", y); y += 30;

        Button save = new Button { Text = "Save", Left = 215, Top = y + 12, Width = 100 };
        save.Click += (s, e) => { if (Save()) Close(); };
        Controls.Add(save);
        Button cancel = new Button { Text = "Cancel", Left = 325, Top = y + 12, Width = 90 };
        cancel.Click += (s, e) => Close();
        Controls.Add(cancel);
    }

    static bool ProcessRunning(string name) {
        // GetProcessesByName takes the name without ".exe".
        var running = System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name));
        foreach (var p in running) { p.Dispose(); return true; }
        return false;
    }

    string Get(string key, string fallback) {
        string v;
        return values.TryGetValue(key, out v) ? v : fallback;
    }
    int GetInt(string key, int fallback) {
        int v;
        // An unparseable stored value gives 0, not the fallback. num then clamps it, so "abc" for
        // render_percent shows as 50.
        int.TryParse(Get(key, fallback.ToString()), out v);
        return v;
    }
    static string StripComment(string s) {
        bool inStr = false;
        for (int i = 0; i < s.Length; i++) {
            // A "#" inside double quotes is not a comment. For example, "a#b" # x becomes "a#b".
            if (s[i] == '"') inStr = !inStr;
            else if (s[i] == '#' && !inStr) return s.Substring(0, i).Trim();
        }
        return s;
    }
    static string Quote(string item) {
        // TOML strings are written in quotes; the "true" and "false" items are booleans.
        return item == "true" || item == "false" ? item : "\"" + item + "\"";
    }
    Label lbl(string text, int y) {
        var l = new Label { Text = text, Left = 20, Top = y + 3, Width = 190 };
        Controls.Add(l);
        return l;
    }
    ComboBox combo(string key, string[] items, string current, int y) {
        var c = new ComboBox { Left = 215, Top = y, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
        c.Items.AddRange(items);
        // A quoted TOML string is matched without its quotes.
        current = current.Trim('"');
        c.SelectedItem = items.Contains(current) ? current : items[0];
        Controls.Add(c);
        // Every control seeds its key at creation, so Save writes every field, including unchanged
        // ones. An unknown stored value is replaced by the first item.
        values[key] = Quote(c.SelectedItem.ToString());
        c.SelectedIndexChanged += (s, e) => values[key] = Quote(c.SelectedItem.ToString());
        return c;
    }
    NumericUpDown num(string key, int val, int min, int max, int y) {
        // NumericUpDown throws if Value is outside Minimum..Maximum, so the stored value is
        // clamped first. For example, fps_cap = 500 becomes 240.
        var n = new NumericUpDown { Left = 215, Top = y, Width = 200, Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, val)) };
        Controls.Add(n);
        values[key] = ((int)n.Value).ToString();
        n.ValueChanged += (s, e) => values[key] = ((int)n.Value).ToString();
        return n;
    }
    CheckBox check(string key, bool val, int y) {
        var c = new CheckBox { Left = 215, Top = y + 2, Width = 200, Checked = val };
        Controls.Add(c);
        values[key] = val ? "true" : "false";
        c.CheckedChanged += (s, e) => values[key] = c.Checked ? "true" : "false";
        return c;
    }

    bool Save() {
        // Checked again because the game may have been started while this dialog was open.
        if (ProcessRunning("sh4.exe")) {
            MessageBox.Show("Close sh4.exe before saving settings.\nThe game reads settings.toml only at launch, and its in-game menu would overwrite these changes.", "Silent Hill 4", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        var output = new List<string>();
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool inSection = false;
        foreach (string raw in lines) {
            string t = raw.Trim();
            if (t.StartsWith("[")) { inSection = true; output.Add(raw); continue; }
            if (t.Length == 0 || t[0] == '#') { output.Add(raw); continue; }
            int eq = t.IndexOf('=');
            if (eq < 0 || inSection) { output.Add(raw); continue; }
            string key = t.Substring(0, eq).Trim();
            string val;
            if (values.TryGetValue(key, out val)) {
                string comment = "";
                string rest = t.Substring(eq + 1).Trim();
                // A trailing "#" comment from the original line is re-attached after the new
                // value, from where StripComment ends the value: a "#" inside quotes is not one.
                int h = rest.IndexOf('#', StripComment(rest).Length);
                if (h >= 0) comment = " " + rest.Substring(h).TrimEnd();
                output.Add(key + " = " + val + comment);
                written.Add(key);
            } else {
                output.Add(raw);
            }
        }
        foreach (var kv in values) {
            if (written.Contains(kv.Key) || kv.Key.Contains('.')) continue;
            // Missing keys go just before the first section header, which keeps them top-level.
            // Each insert uses the same index, so later keys land above earlier ones. Output
            // matches lines one-to-one up to that header, so the index from lines still applies.
            output.Insert(Math.Min(output.Count, FindInsertionPoint()), kv.Key + " = " + kv.Value);
        }
        // The full text goes to a temp file first, so a failed write leaves settings.toml as it
        // was.
        string tmp = path + ".tmp";
        // CRLF line endings, UTF-8 without a BOM.
        File.WriteAllText(tmp, string.Join("\r\n", output) + "\r\n", new System.Text.UTF8Encoding(false));
        File.Copy(tmp, path, true);
        File.Delete(tmp);
        MessageBox.Show("Saved settings.toml.\nStart sh4.exe to apply.", "Silent Hill 4", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    int FindInsertionPoint() {
        for (int i = 0; i < lines.Count; i++) if (lines[i].Trim().StartsWith("[")) return i;
        return lines.Count;
    }

    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Config());
    }
}
