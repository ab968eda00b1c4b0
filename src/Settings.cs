/*
 * Binds every setting of the mod to a BepInEx ConfigFile and keeps each entry in a public static
 * field that the rest of the code reads through its Value. Bind must run before any field is used,
 * and it finishes by running a one-time migration that needs MinPercent and StatusMinPercent to be
 * bound already. That migration keeps its done marker in a second cfg file apart from the settings
 * file. Parse turns the hex colour strings into Unity colours, and Add is the single path through
 * which every entry gets its description and optional value constraint.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace DamageTracker;

/// <summary>
/// All the settings. They are shown and editable in the
/// BepInEx Configuration Manager, and saved to the mod's cfg file.
/// </summary>
internal static class Settings
{
    // Sections are named 1-6 so the sidebar keeps this order.
    private const string General = "1 General";
    /// <summary>
    /// Each section string is part of the entry's identity in the cfg file, so renaming one binds
    /// its entries under a new section. Values saved under the old name are then not read back, and
    /// the defaults apply.
    /// </summary>
    private const string Layout = "2 Layout";
    private const string Columns = "3 Columns";
    private const string Text = "4 Text";
    private const string Status = "5 Status";
    private const string History = "6 History";

    /// <summary>
    /// Every field here stays null until Bind has run, so reading one earlier throws
    /// NullReferenceException on .Value.
    /// </summary>
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<bool> HideWhenPaused;
    public static ConfigEntry<bool> ShowInShop;
    public static ConfigEntry<bool> DebugLog;
    public static ConfigEntry<bool> DebugOverlay;
    /// <summary>
    /// This is a key name kept as a string, limited in Bind to the eleven names in its
    /// AcceptableValueList.
    /// </summary>
    public static ConfigEntry<string> ReviewKey;

    // Layout
    public static ConfigEntry<float> AnchorX;
    public static ConfigEntry<float> AnchorY;
    public static ConfigEntry<float> Scale;
    public static ConfigEntry<float> Opacity;
    public static ConfigEntry<float> BackgroundOpacity;
    public static ConfigEntry<float> MinPercent;
    public static ConfigEntry<int> PanelWidth;
    public static ConfigEntry<int> BarHeight;
    public static ConfigEntry<int> RowGap;
    public static ConfigEntry<int> MaxRows;
    /// <summary>
    /// Bound under the cfg key "SortOrder", so the field name and the key shown to users differ.
    /// </summary>
    public static ConfigEntry<string> SortBy;
    public static ConfigEntry<string> BarBasis;
    public static ConfigEntry<bool> Locked;

    // Columns
    public static ConfigEntry<bool> ShowIcons;
    public static ConfigEntry<bool> ShowHeader;
    public static ConfigEntry<bool> ShowTotal;
    public static ConfigEntry<bool> ShowDps;
    public static ConfigEntry<bool> ShowPercent;
    public static ConfigEntry<bool> ShowCrit;
    public static ConfigEntry<bool> ShowSummary;

    // Text
    public static ConfigEntry<int> BodySize;
    public static ConfigEntry<int> NumberSize;
    public static ConfigEntry<int> HeaderSize;
    public static ConfigEntry<int> EffectThickness;
    public static ConfigEntry<string> TextEffect;
    public static ConfigEntry<string> BodyColor;
    public static ConfigEntry<string> NumberColor;
    public static ConfigEntry<string> HeaderColor;

    // Status panel
    public static ConfigEntry<bool> ShowStatus;
    public static ConfigEntry<bool> ShowStatusHeader;
    public static ConfigEntry<bool> ShowStatusRate;
    public static ConfigEntry<bool> ShowStatusTotal;
    public static ConfigEntry<bool> ShowStatusPercent;
    public static ConfigEntry<bool> ShowStatusIcons;
    public static ConfigEntry<int> StatusRows;
    public static ConfigEntry<float> StatusMinPercent;
    public static ConfigEntry<string> StatusSortBy;
    public static ConfigEntry<string> StatusBarBasis;

    // History
    public static ConfigEntry<bool> SaveRuns;
    public static ConfigEntry<bool> AutoOpenReview;
    public static ConfigEntry<bool> ShowReviewIcons;
    public static ConfigEntry<bool> SmoothLines;
    public static ConfigEntry<bool> HideEmptySources;
    public static ConfigEntry<int> KeepRuns;
    public static ConfigEntry<int> SampleSeconds;

    /// <summary>
    /// Each Add call registers one entry, and the returned ConfigEntry is stored for later reads.
    /// The migration call has to stay last, because it reads two of the entries bound above.
    /// </summary>
    public static void Bind(ConfigFile c)
    {
        Enabled = Add(c, General, "Enabled", true,
            "Shows the damage meter during a dive.");
        HideWhenPaused = Add(c, General, "HideWhenPaused", false,
            "Hides the meter while the game is paused.");
        ShowInShop = Add(c, General, "ShowInShop", true,
            "Shows the meter in the shop between Depths as well, so your numbers are there while you pick upgrades.");
        // The AcceptableValueList limits this entry to these key names, so Configuration Manager
        // offers them as a fixed choice.
        ReviewKey = Add(c, General, "ReviewKey", "F8",
            "Key that opens the Run Review from the main menu or the end screen.",
            new AcceptableValueList<string>("F6", "F7", "F8", "F9", "F10", "F11", "F12",
                "Home", "End", "Insert", "Delete"));
        DebugLog = Add(c, General, "DebugLog", false,
            "Writes extra detail to the BepInEx log (LogOutput.log). Turn this on when sending a bug report.");
        DebugOverlay = Add(c, General, "DebugOverlay", false,
            "Shows frame timing in the top right corner: FPS, how much of each frame the mod uses, hooks per frame, hitches and memory.");

        AnchorX = Add(c, Layout, "AnchorX", 0.015f,
            "Horizontal position of the meter. 0 is the left edge of the screen and 1 is the right. Dragging the meter while paused also sets this.",
            new AcceptableValueRange<float>(0f, 1f));
        AnchorY = Add(c, Layout, "AnchorY", 0.26f,
            "Vertical position of the meter. 0 is the top edge of the screen and 1 is the bottom. Dragging the meter while paused also sets this.",
            new AcceptableValueRange<float>(0f, 1f));
        Locked = Add(c, Layout, "Locked", false,
            "Locks the meter so it cannot be repositioned by dragging. The lock in the meter header while paused or in the shop does the same.");
        Scale = Add(c, Layout, "Scale", 1f,
            "Scales the size of the whole meter.",
            new AcceptableValueRange<float>(0.5f, 3f));
        PanelWidth = Add(c, Layout, "PanelWidth", 440,
            "Width of the meter in pixels, before Scale is applied.",
            new AcceptableValueRange<int>(240, 900));
        BarHeight = Add(c, Layout, "BarHeight", 24,
            "Height of each bar in pixels.",
            new AcceptableValueRange<int>(14, 48));
        RowGap = Add(c, Layout, "RowGap", 2,
            "Space between bars in pixels.",
            new AcceptableValueRange<int>(0, 12));
        MaxRows = Add(c, Layout, "MaxRows", 10,
            "The most damage sources shown at once.",
            new AcceptableValueRange<int>(1, 24));
        // MinPercent is a percent on a 0 to 20 scale, not a fraction, so 5 means five percent of
        // all damage.
        MinPercent = Add(c, Layout, "MinPercent", 0f,
            "Hides damage sources below this percent of all damage. At 0, every source shows until MaxRows is reached.",
            new AcceptableValueRange<float>(0f, 20f));
        Opacity = Add(c, Layout, "Opacity", 1f,
            "Opacity of the whole meter: bars, text, icons and background.",
            new AcceptableValueRange<float>(0.1f, 1f));
        BackgroundOpacity = Add(c, Layout, "BackgroundOpacity", 0.35f,
            "How dark the background behind the meter is. At 1 it is solid.",
            new AcceptableValueRange<float>(0f, 1f));

        // The key is "SortOrder" rather than "SortBy", and the stored value is exactly "DPS" or
        // "Total".
        SortBy = Add(c, Layout, "SortOrder", "DPS",
            "Sorts the damage bars by DPS or by total damage.",
            new AcceptableValueList<string>("DPS", "Total"));
        // The stored value is one of these two exact strings, spaces included, rather than an
        // enum.
        BarBasis = Add(c, Layout, "BarBasis", "Top source",
            "Top source scales every bar against the biggest source. Share of total scales each bar to its share of all damage.",
            new AcceptableValueList<string>("Top source", "Share of total"));

        ShowIcons = Add(c, Columns, "ShowIcons", true,
            "Shows the damage type icon in front of each source.");
        ShowHeader = Add(c, Columns, "ShowHeader", true,
            "Shows the column names above the bars.");
        ShowTotal = Add(c, Columns, "ShowTotal", true,
            "Shows the total damage of each source.");
        ShowDps = Add(c, Columns, "ShowDps", true,
            "Shows the DPS of each source.");
        ShowPercent = Add(c, Columns, "ShowPercent", true,
            "Shows each source's share of all damage.");
        ShowCrit = Add(c, Columns, "ShowCrit", true,
            "Shows each weapon's real Critical Hit rate.");
        ShowSummary = Add(c, Columns, "ShowSummary", true,
            "Shows the Critical Hit, Multi Crit, Threat and Depth chips under the header.");

        BodySize = Add(c, Text, "BodySize", 16,
            "Text size of the source names.",
            new AcceptableValueRange<int>(8, 40));
        NumberSize = Add(c, Text, "NumberSize", 16,
            "Text size of the numbers and column names.",
            new AcceptableValueRange<int>(8, 40));
        HeaderSize = Add(c, Text, "HeaderSize", 20,
            "Text size of the headers.",
            new AcceptableValueRange<int>(8, 48));
        TextEffect = Add(c, Text, "TextEffect", "Shadow",
            "Edge drawn behind the text. Shadow is soft and Outline is hard.",
            new AcceptableValueList<string>("None", "Shadow", "Outline"));
        EffectThickness = Add(c, Text, "EffectThickness", 2,
            "Size of the text shadow or outline in pixels.",
            new AcceptableValueRange<int>(1, 3));
        // The colour strings are not checked here, so a bad hex code is stored as typed and only
        // caught later by Parse's fallback.
        BodyColor = Add(c, Text, "BodyColor", "#FFFFFF",
            "Color of the source names, as a hex code.");
        NumberColor = Add(c, Text, "NumberColor", "#FFE08A",
            "Color of the numbers, as a hex code.");
        HeaderColor = Add(c, Text, "HeaderColor", "#FFB000",
            "Color of the column names, as a hex code.");

        // Several keys in this section repeat names from other sections, such as "ShowHeader",
        // "ShowTotal" and "MinPercent". They do not clash, because an entry is identified by its
        // section and key together.
        ShowStatus = Add(c, Status, "ShowStatus", true,
            "Shows the status panel under the damage bars, with which sources applied which status and how often.");
        ShowStatusHeader = Add(c, Status, "ShowHeader", true,
            "Shows the column names above the status bars.");
        ShowStatusRate = Add(c, Status, "ShowRate", true,
            "Shows each source's status applications per second (APS).");
        ShowStatusTotal = Add(c, Status, "ShowTotal", true,
            "Shows each source's total status applications.");
        ShowStatusPercent = Add(c, Status, "ShowPercent", true,
            "Shows each source's share of all status applications.");
        ShowStatusIcons = Add(c, Status, "ShowIcons", true,
            "Shows the damage type icon in front of each source in the status panel.");
        StatusRows = Add(c, Status, "StatusRows", 6,
            "The most status sources shown at once.",
            new AcceptableValueRange<int>(1, 12));
        StatusMinPercent = Add(c, Status, "MinPercent", 0f,
            "Hides sources below this percent of all status applications, unless they applied at least this percent of one status. At 0, every source shows until StatusRows is reached.",
            new AcceptableValueRange<float>(0f, 20f));
        StatusSortBy = Add(c, Status, "SortOrder", "Rate",
            "Sorts the status bars by applications per second or by total applications.",
            new AcceptableValueList<string>("Rate", "Total"));
        StatusBarBasis = Add(c, Status, "BarBasis", "Top source",
            "Top source scales every bar against the biggest source. Share of total scales each bar to its share of all status applications.",
            new AcceptableValueList<string>("Top source", "Share of total"));

        SaveRuns = Add(c, History, "SaveRuns", true,
            "Saves a small file for every finished run, which the Run Review reads.");
        AutoOpenReview = Add(c, History, "AutoOpenReview", true,
            "Opens the Run Review on the end screen. The review key still works when this is off.");
        // The range keeps at least 5 saved runs, so the review always has some history to read.
        KeepRuns = Add(c, History, "KeepRuns", 50,
            "How many saved runs to keep. The oldest are deleted first.",
            new AcceptableValueRange<int>(5, 200));
        // SampleSeconds is a whole number of seconds from 1 to 10, and the default of 2 gives one
        // timeline point per two seconds of a run.
        SampleSeconds = Add(c, History, "SampleSeconds", 2,
            "Seconds between timeline points in saved runs. Lower gives more detail and bigger files.",
            new AcceptableValueRange<int>(1, 10));
        ShowReviewIcons = Add(c, History, "ShowIcons", true,
            "Shows damage type icons on the source chips in the Run Review.");
        HideEmptySources = Add(c, History, "HideEmptySources", true,
            "Leaves sources that dealt no damage and applied no status out of the Run Review.");
        SmoothLines = Add(c, History, "SmoothLines", true,
            "Draws the Run Review graphs with smooth lines. Turn this off if the lines look broken.");

        // This must run after MinPercent and StatusMinPercent are bound, because it reads and may
        // rewrite both.
        MoveOffOldDefaults();
    }

    /// <summary>
    /// Moves MinPercent and StatusMinPercent off an old default of 0.5, once.
    /// Whether this was done is kept in a separate state file.
    /// </summary>
    private static void MoveOffOldDefaults()
    {
        // Any failure here, such as the state file being unreadable, is only logged. The settings
        // keep their bound values, and because the marker was never set to 1, the next Bind tries
        // again.
        try
        {
            // Building the ConfigFile with saveOnInit true writes the state file right away if it
            // is missing. A fresh file starts at 0, so the checks below run on first launch. The
            // marker lives outside c, so it never appears among the editable settings.
            ConfigEntry<int> applied = new ConfigFile(
                System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "norlero.drgsurvivor.damagetracker.state.cfg"), true)
                .Bind("State", "DefaultsVersion", 0, "Which changes to default settings have been applied. Not a setting.");
            // Once the marker reads 1 or more, later launches return here. A user who sets 0.5 on
            // purpose after that keeps their value.
            if (applied.Value >= 1)
            {
                return;
            }
            // Mathf.Approximately tolerates float rounding from the cfg round trip. Only a value
            // at the old 0.5 default is moved: 0.5 becomes 0, while 0.4 or 1 stays as it is.
            if (Mathf.Approximately(MinPercent.Value, 0.5f))
            {
                MinPercent.Value = 0f;
            }
            if (Mathf.Approximately(StatusMinPercent.Value, 0.5f))
            {
                StatusMinPercent.Value = 0f;
            }
            // Setting the marker only after both checks means a failure above leaves it at 0, so
            // the migration runs again next time.
            applied.Value = 1;
        }
        catch (System.Exception e)
        {
            // Only e.Message is logged, without the stack trace.
            Plugin.L.LogWarning("Could not update old default settings: " + e.Message);
        }
    }

    /// <summary>
    /// Unity's ColorUtility.TryParseHtmlString reads the string, so "#FFE08A" gives r 1, g 224/255
    /// ≈ 0.878, b 138/255 ≈ 0.541 and a 1. Anything it rejects returns fallback instead. Value is
    /// read on every call, so an edit in Configuration Manager takes effect on the next call.
    /// </summary>
    public static Color Parse(ConfigEntry<string> entry, Color fallback)
    {
        if (!ColorUtility.TryParseHtmlString(entry.Value, out Color color))
        {
            return fallback;
        }
        return color;
    }

    /// <summary>
    /// The type of the default value fixes the entry's type. When range is left null,
    /// ConfigDescription adds no limit, which is the case for the plain booleans and colour
    /// strings.
    /// </summary>
    private static ConfigEntry<T> Add<T>(ConfigFile c, string section, string key, T value,
        string info, AcceptableValueBase range = null)
    {
        return c.Bind(section, key, value, new ConfigDescription(info, range));
    }
}
