using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class BuilderNewsSection {
    public string title { get; set; }
    public string body { get; set; }
}

sealed class BuilderNewsCopy {
    public string title { get; set; }
    public BuilderNewsSection[] sections { get; set; }
}

sealed class BuilderNewsItem {
    public string id { get; set; }
    public string date { get; set; }
    public string author { get; set; }
    public BuilderNewsCopy en { get; set; }
    public BuilderNewsCopy zh { get; set; }
}

/// <summary>
/// The "What's new" announcements shipped beside the program (builder-news.json). They are
/// pending for a user until the popup was closed once; the acknowledgment and the chosen language
/// are kept in &lt;root&gt;\preferences.json.
/// </summary>
sealed class BuilderNews : IDisposable {
    const string FeedFile = "builder-news.json";
    private sealed class Preferences {
        public string language { get; set; }
        public string acknowledged { get; set; }
    }

    private readonly Form owner;
    private readonly string root;
    private readonly BuilderNewsItem[] updates;
    private Preferences preferences;
    private WhatsNewForm popup;

    public BuilderNews(Form owner, string root) {
        this.owner = owner;
        this.root = root;
        updates = Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FeedFile)));
        string saved = Path.Combine(root, "preferences.json");
        preferences = File.Exists(saved) ? new JavaScriptSerializer().Deserialize<Preferences>(File.ReadAllText(saved)) : null;
        if (preferences == null) preferences = new Preferences();
    }

    /// <summary>
    /// True while the newest announcement has not been acknowledged.
    /// </summary>
    public bool Pending { get { return updates.Length > 0 && preferences.acknowledged != updates[0].id; } }

    /// <summary>
    /// Chinese for every zh locale (zh-CN, zh-TW, zh_HK ...), English otherwise.
    /// </summary>
    public static string Language(string cultureName) {
        string name = cultureName ?? "";
        return name.StartsWith("zh", StringComparison.OrdinalIgnoreCase) && (name.Length == 2 || name[2] == '-' || name[2] == '_') ? "zh" : "en";
    }

    /// <summary>
    /// Reads {"updates":[...]}, newest first; every item needs an id, a date and both
    /// translations with a title and sections.
    /// </summary>
    public static BuilderNewsItem[] Parse(string json) {
        Dictionary<string, BuilderNewsItem[]> feed = new JavaScriptSerializer().Deserialize<Dictionary<string, BuilderNewsItem[]>>(json);
        BuilderNewsItem[] items;
        if (feed == null || !feed.TryGetValue("updates", out items) || items == null) throw new ArgumentException("The announcements have no updates");
        foreach (BuilderNewsItem item in items) {
            if (item == null || string.IsNullOrEmpty(item.id) || string.IsNullOrEmpty(item.date)) throw new ArgumentException("An announcement has no id or date");
            foreach (BuilderNewsCopy copy in new[] { item.en, item.zh })
                if (copy == null || string.IsNullOrEmpty(copy.title) || copy.sections == null || copy.sections.Length == 0 || copy.sections.Any(s => s == null || s.title == null || s.body == null))
                    throw new ArgumentException("An announcement lacks a translation");
        }
        return items;
    }

    /// <summary>
    /// Opens the popup (or brings the open one forward) without blocking the owner.
    /// </summary>
    public void Show() {
        if (popup != null && !popup.IsDisposed) { popup.Activate(); return; }
        string language = preferences.language ?? Language(System.Globalization.CultureInfo.CurrentUICulture.Name);
        popup = new WhatsNewForm(updates, language, delegate(string value) { preferences.language = value; Save(); });
        popup.FormClosed += delegate {
            if (updates.Length > 0) preferences.acknowledged = updates[0].id;
            Save();
            popup = null;
        };
        popup.Show(owner);
    }

    private void Save() {
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "preferences.json"), new JavaScriptSerializer().Serialize(preferences));
    }

    public void Dispose() {
        if (popup != null && !popup.IsDisposed) popup.Dispose();
        popup = null;
    }
}
