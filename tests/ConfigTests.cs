using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

// Drives the dialog as Main creates it; settings.toml is where the program looks.
public class ConfigTests {
    static readonly string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.toml");
    // Every key at its default, in the order Save inserts missing keys.
    const string Defaults = "show_fps = false\r\nworld_textures = true\r\nsharp_2d = true\r\nanisotropic_filtering = 8\r\n" +
        "renderer = \"d3d12\"\r\ncrt = 0\r\nsharpen = 0\r\nsmaa = true\r\nfxaa = false\r\nmsaa = \"msaa4\"\r\nfps_cap = 30\r\n" +
        "render_percent = 100\r\naspect = \"auto\"\r\ndisplay_mode = \"borderless\"\r\n";
    int boxes;

    static Form Open(string text) {
        if (text == null) File.Delete(path); else File.WriteAllText(path, text);
        var f = (Form)Activator.CreateInstance(Type.GetType("Config, Program"), true);
        f.Show();
        return f;
    }
    // Setting i in the order the dialog lists them; each follows its label.
    static T Ctl<T>(Form f, int i) where T : Control { return (T)f.Controls[2 + 2 * i]; }
    // Clicks a button and closes the message box it shows.
    void Press(Form f, string text) {
        using (var t = new Timer { Interval = 200 }) {
            t.Tick += (s, e) => { foreach (var box in Application.OpenForms.Cast<Form>().Where(o => o != f).ToList()) { boxes++; box.Close(); } };
            t.Start();
            f.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();
        }
    }

    [Fact]
    public void OpenShowsTopLevelValues() {
        var f = Open("fps_cap = 500\nsharp_2d = True\nmsaa = \"msaa2\"\n[quality]\nmsaa = msaa8\n");
        Assert.Equal(240, Ctl<NumericUpDown>(f, 3).Value);
        Assert.Equal("msaa2", Ctl<ComboBox>(f, 4).SelectedItem);
        Assert.False(Ctl<CheckBox>(f, 11).Checked);
        f.Close();
    }

    [Fact]
    public void SaveRewritesKeysAndKeepsTheRest() {
        var f = Open("# top\nfps_cap = 60 # cap\nname = \"a#b\" # keep\nmsaa = msaa2\n[quality]\nmsaa = off\n");
        Ctl<NumericUpDown>(f, 3).Value = 120;
        Ctl<ComboBox>(f, 4).SelectedItem = "msaa8";
        Press(f, "Save");
        string missing = Defaults.Replace("msaa = \"msaa4\"\r\nfps_cap = 30\r\n", "");
        var expected = Encoding.UTF8.GetBytes("# top\r\nfps_cap = 120 # cap\r\nname = \"a#b\" # keep\r\nmsaa = \"msaa8\"\r\n" + missing + "[quality]\r\nmsaa = off\r\n");
        Assert.Equal(expected, File.ReadAllBytes(path));
        Press(Open(Encoding.UTF8.GetString(expected)), "Save");
        Assert.Equal(expected, File.ReadAllBytes(path));
        Assert.Equal(2, boxes);
    }

    [Fact]
    public void SaveWithNoFileWritesDefaults() {
        Press(Open(null), "Save");
        Assert.Equal(Encoding.UTF8.GetBytes(Defaults), File.ReadAllBytes(path));
    }

    [Fact]
    public void CancelWritesNothing() {
        var f = Open("fps_cap = 60\n");
        Ctl<NumericUpDown>(f, 3).Value = 120;
        Press(f, "Cancel");
        Assert.Equal("fps_cap = 60\n", File.ReadAllText(path));
    }

    [Fact]
    public void SaveRefusedWhileGameRuns() {
        var f = Open("fps_cap = 60\n");
        Ctl<NumericUpDown>(f, 3).Value = 120;
        // Mono names a process it started after its start command, so the stand-in is started
        // from a shell that prints its id and reaps it once it is ended.
        string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/sh4.sh");
        var sh = Process.Start(new ProcessStartInfo("sh", "-c \"sh '" + stub + "' >/dev/null & echo $!; wait\"") { UseShellExecute = false, RedirectStandardOutput = true });
        int game = int.Parse(sh.StandardOutput.ReadLine());
        try {
            for (int i = 0; i < 100 && Process.GetProcessesByName("sh4").Length == 0; i++) System.Threading.Thread.Sleep(50);
            Press(f, "Save");
            Assert.Equal(1, boxes);
            Assert.False(f.IsDisposed);
            Assert.Equal("fps_cap = 60\n", File.ReadAllText(path));
        } finally {
            f.Close();
            Process.GetProcessById(game).Kill();
            sh.WaitForExit();
        }
    }
}
