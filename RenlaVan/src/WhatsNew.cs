/*
 * Shows announcements in a resizable window that can switch between English and Chinese.
 * WhatsNewForm lays out a fixed header with language buttons, a scrolling column of labels and a
 * footer with one dismiss button. Render rebuilds every label from the stored updates in the
 * current language, and SetLanguage changes the language, reports it through a callback and
 * renders again. BuilderNewsTests drives BuilderNews and this form end to end in a temporary
 * directory, clicking the real buttons and returning 0 when every check passes and 1 otherwise.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class WhatsNewForm : Form {
    private readonly BuilderNewsItem[] updates;
    /// <summary>
    /// Called with "en" or "zh" on each button click, so the owner can save the choice. The tests
    /// expect it to reach preferences.json.
    /// </summary>
    private readonly Action<string> changeLanguage;
    private string language;

    /// <summary>
    /// Holds one label per line of text. It scrolls vertically, and wrapping is left to SizeLabels,
    /// not to the panel.
    /// </summary>
    private readonly FlowLayoutPanel content = new FlowLayoutPanel {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        Padding = new Padding(28, 20, 28, 20)
    };
    /// <summary>
    /// AccessibleName matches the caption so the tests can find the button with FindButton.
    /// </summary>
    private readonly Button english = new Button {
        Text = "English", AccessibleName = "English", AutoSize = true,
        FlatStyle = FlatStyle.Flat
    };
    private readonly Button chinese = new Button {
        Text = "中文", AccessibleName = "中文", AutoSize = true,
        FlatStyle = FlatStyle.Flat
    };
    /// <summary>
    /// Has no text here. Render sets its caption and AccessibleName for the current language.
    /// </summary>
    private readonly Button done = new Button {
        AutoSize = true, MinimumSize = new Size(100, 36), FlatStyle = FlatStyle.Flat
    };
    private readonly Label heading = new Label {
        AutoSize = true, Font = new Font("Segoe UI", 14F, FontStyle.Bold)
    };

    public WhatsNewForm(BuilderNewsItem[] updates, string language, Action<string> changed) {
        this.updates = updates;
        this.language = language;
        changeLanguage = changed;
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;
        ForeColor = Color.FromArgb(31, 35, 40);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(610, 650);
        MinimumSize = new Size(380, 360);
        MaximizeBox = false;
        ShowInTaskbar = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Leave a work-area margin so the announcement fits on the primary screen.
        Rectangle work = Screen.PrimaryScreen.WorkingArea;
        // Example: a 600-pixel-high work area caps the form at 560, while a 1040-pixel one leaves
        // the 650-pixel height unchanged.
        int maximumHeight = work.Height - 40;
        if (Height > maximumHeight) Height = maximumHeight;

        // Column 0 takes the remaining width for the heading, and column 1 shrinks to fit the
        // language buttons.
        TableLayoutPanel top = new TableLayoutPanel {
            Dock = DockStyle.Top, Height = 76, ColumnCount = 2,
            Padding = new Padding(28, 20, 24, 16)
        };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        FlowLayoutPanel languages = new FlowLayoutPanel {
            AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight,
            Dock = DockStyle.Right
        };
        languages.Controls.AddRange(new Control[] { english, chinese });
        top.Controls.Add(heading, 0, 0);
        top.Controls.Add(languages, 1, 0);

        FlowLayoutPanel footer = new FlowLayoutPanel {
            Dock = DockStyle.Bottom, Height = 68, Padding = new Padding(22, 12, 22, 12),
            FlowDirection = FlowDirection.RightToLeft
        };
        // Right-to-left flow pins the single Done button to the footer's right edge.
        footer.Controls.Add(done);
        done.BackColor = Color.FromArgb(9, 105, 218);
        done.ForeColor = Color.White;
        done.FlatAppearance.BorderSize = 0;
        // The Fill panel is added first so that the docked header and footer claim their space
        // before it, and it fills only what is left.
        Controls.Add(content);
        Controls.Add(top);
        Controls.Add(footer);
        english.Click += delegate { SetLanguage("en"); };
        chinese.Click += delegate { SetLanguage("zh"); };
        done.Click += delegate { Close(); };
        // Enter and Escape both close the form through the same button.
        AcceptButton = done;
        CancelButton = done;
        // Label widths depend on the panel width, so they are recalculated whenever it resizes.
        content.SizeChanged += delegate { SizeLabels(); };
        Render();
    }

    private void SetLanguage(string value) {
        language = value;
        changeLanguage(value);
        Render();
    }

    /// <summary>
    /// UseMnemonic is off so an ampersand in announcement text shows literally and is not treated
    /// as an access-key marker.
    /// </summary>
    private void AddText(string text, float size, bool bold, int top, int bottom, Color color) {
        Label label = new Label {
            Text = text,
            AutoSize = true,
            UseMnemonic = false,
            Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = color,
            Margin = new Padding(0, top, 0, bottom)
        };
        content.Controls.Add(label);
    }

    /// <summary>
    /// A zero maximum height leaves height unlimited, so the width cap alone makes AutoSize labels
    /// wrap. Example: a 594-pixel client width minus 56 of padding and a 17-pixel scrollbar gives
    /// 521; results below 200 are raised to 200.
    /// </summary>
    private void SizeLabels() {
        int width = Math.Max(200, content.ClientSize.Width - content.Padding.Horizontal
            - SystemInformation.VerticalScrollBarWidth);
        foreach (Control row in content.Controls) row.MaximumSize = new Size(width, 0);
    }

    private void Render() {
        bool zh = language == "zh";
        Text = heading.Text = zh ? "最新动态" : "What's new";
        done.Text = zh ? "知道了" : "Got it";
        done.AccessibleName = done.Text;
        // The active language's button is shown in bold, and the other is regular.
        english.Font = new Font(Font, zh ? FontStyle.Regular : FontStyle.Bold);
        chinese.Font = new Font(Font, zh ? FontStyle.Bold : FontStyle.Regular);
        content.SuspendLayout();
        while (content.Controls.Count > 0) content.Controls[0].Dispose();
        foreach (BuilderNewsItem update in updates) {
            // Per update, the order is date, title, then each section's title and body, then the
            // author.
            BuilderNewsCopy copy = zh ? update.zh : update.en;
            AddText(update.date, 9F, false, 0, 6, Color.FromArgb(87, 96, 106));
            AddText(copy.title, 17F, true, 0, 22, ForeColor);
            foreach (BuilderNewsSection section in copy.sections) {
                AddText(section.title, 10F, true, 0, 6, ForeColor);
                AddText(section.body, 10F, false, 0, 20, ForeColor);
            }
            AddText(update.author, 10F, true, 0, 24, ForeColor);
        }
        // New labels must get the width cap before layout resumes, or they would lay out
        // unwrapped.
        SizeLabels();
        content.ResumeLayout();
    }
}

/// <summary>
/// Console harness: each Check counts and prints a pass, and the first failure throws and ends the
/// run.
/// </summary>
static class BuilderNewsTests {
    private static int checks;
    private static void Check(bool value, string message) {
        if (!value) throw new Exception(message);
        checks++;
        Console.WriteLine("PASS: " + message);
    }
    /// <summary>
    /// Depth-first search by AccessibleName through nested panels. It returns null when no button
    /// matches.
    /// </summary>
    private static Button FindButton(Control root, string name) {
        foreach (Control child in root.Controls) {
            Button candidate = child as Button;
            if (candidate != null && candidate.AccessibleName == name) return candidate;
            Button nested = FindButton(child, name);
            if (nested != null) return nested;
        }
        return null;
    }
    public static int Run() {
        string root = Path.Combine(Path.GetTempPath(),
            "BuilderNewsTests-" + Guid.NewGuid().ToString("N"));
        try {
            Check(BuilderNews.Language("zh-CN") == "zh" && BuilderNews.Language("zh-TW") == "zh"
                && BuilderNews.Language("zh_HK") == "zh",
                "Chinese Windows locales select Chinese");
            Check(BuilderNews.Language("en-US") == "en"
                && BuilderNews.Language("de-DE") == "en",
                "Other Windows locales select English");
            BuilderNewsItem[] parsed = BuilderNews.Parse("{\"updates\":[{\"id\":"
                + "\"2026-11-02-engineering-marketplaces\",\"date\":\"2026-11-02\","
                + "\"author\":\"Avery\",\"en\":{\"title\":\"More tools for engineering\","
                + "\"sections\":[{\"title\":\"Chinese marketplaces and pricing\",\"body\":"
                + "\"Engineers can now use Taobao, Tmall, 1688 and JD to find products, "
                + "compare prices and review specifications. You can also search and work "
                + "with bills of materials (BOMs), supplier quotes and relevant company "
                + "pricing files.\"},{\"title\":\"Please leave your desktop on\",\"body\":"
                + "\"Everyone: please leave your desktop computer turned on at the end of the day. "
                + "Backups and updates run overnight.\"}]},\"zh\":{\"title\":\"工程工作新功能\",\"sections\":"
                + "[{\"title\":\"中国电商平台与价格查询\",\"body\":\"工程师现在可以使用淘宝、天猫、1688 和京东"
                + "查找产品、比较价格并查看规格。也可以搜索和处理物料清单（BOM）、供应商报价及相关的公司价格文件。\"},"
                + "{\"title\":\"下班后请保持电脑开机\",\"body\":\"请大家在下班后保持台式电脑开机。备份和更新会在夜间运行。\"}]}}]}");
            Check(parsed[0].author == "Avery" && parsed[0].en.sections.Length == 2
                && parsed[0].zh.sections.Length == 2,
                "Both translations include Avery and both announcements");
            bool malformedRefused = false;
            // An update without dates and translations must make Parse throw ArgumentException.
            try { BuilderNews.Parse("{\"updates\":[{\"id\":\"x\",\"author\":\"Avery\"}]}"); }
            catch (ArgumentException) { malformedRefused = true; }
            Check(malformedRefused, "Incomplete remote announcements are refused");

            using (Form owner = new Form()) {
                using (BuilderNews feature = new BuilderNews(owner, root)) {
                    // A fresh folder has no acknowledgment, so the announcement should be pending.
                    Check(feature.Pending, "A new announcement is pending for a fresh Windows user");
                    feature.Show();
                    Application.DoEvents();
                    WhatsNewForm popup = Application.OpenForms.OfType<WhatsNewForm>().Single();
                    // Clicks the actual button, so the SetLanguage path and its callback are
                    // covered, not just Render.
                    FindButton(popup, "中文").PerformClick();
                    Application.DoEvents();
                    Check(popup.Text == "最新动态" && FindButton(popup, "知道了") != null,
                        "The real language toggle updates the native title and dismiss button");
                    Check(File.ReadAllText(Path.Combine(root, "preferences.json"))
                        .Contains("\"language\":\"zh\""), "The selected language is saved for this Windows user");
                    // Dismissing through the localized Done button must clear Pending.
                    FindButton(popup, "知道了").PerformClick();
                    Application.DoEvents();
                    Check(!feature.Pending, "Closing the popup acknowledges the announcement");
                }
            }
            // A second instance on the same folder checks that both the acknowledgment and the
            // language choice were persisted.
            using (Form owner2 = new Form()) {
                using (BuilderNews reopened = new BuilderNews(owner2, root)) {
                    Check(!reopened.Pending, "A restart preserves the announcement acknowledgment");
                    reopened.Show();
                    Application.DoEvents();
                    WhatsNewForm popup = Application.OpenForms.OfType<WhatsNewForm>().Single();
                    Check(popup.Text == "最新动态", "Manual reopen preserves the chosen language");
                    FindButton(popup, "English").PerformClick();
                    Application.DoEvents();
                    Check(popup.Text == "What's new" && FindButton(popup, "Got it") != null,
                        "The popup can switch back to English");
                    popup.Close();
                }
            }
            Console.WriteLine("Native announcement checks passed: " + checks);
            return 0;
        } catch (Exception error) {
            Console.Error.WriteLine(error.ToString());
            return 1;
        } finally {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
