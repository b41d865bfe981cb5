/*
 * Holds the interface texts in German and English, formats byte counts and fractions for display,
 * and defines the data record kept for each tree node. The `Localization.Lang` field is shared
 * state: `Translate` uses it to choose the text column, and `Formatter` uses it to choose the
 * culture. Changing it therefore affects both on their next call, without rebuilding anything.
 * Texts are looked up by key, and the result is passed to `TranslateFormat` when placeholders need
 * filling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

// ---------------------------------------------------------------------------
//  Localization  –  all UI strings in German and English
// ---------------------------------------------------------------------------
static class Localization {
    /// <summary>
    /// Only the exact value "de" selects German texts and de-DE formatting; every other value,
    /// including null or "DE", falls through to English and en-US.
    /// </summary>
    public static string Lang = "en";

    /// <summary>
    /// Maps each key to a two-element array where index 0 is German and index 1 is English; it is
    /// filled once in the static constructor and only read afterwards.
    /// </summary>
    static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>();

    /// <summary>
    /// The static constructor runs before the first member access, so `Translate` always sees the
    /// complete table.
    /// </summary>
    static Localization() {
        // title
        A("title",    "LumaSpace – Speicherplatz-Analyse", "LumaSpace – Disk Space Analysis");
        // brand bar
        A("brand",    "Bratevio Apps · Speicherplatz-Analyse", "Bratevio Apps · Disk Space Analysis");
        // buttons
        A("btnScan",       "▶  Scan starten",          "▶  Start Scan");
        A("btnAdmin",      "🛡  Als Admin scannen",     "🛡  Admin Scan");
        A("btnAdminActive","🛡  Admin-Modus aktiv",     "🛡  Admin mode active");
        A("btnStop",       "■  Stopp",                  "■  Stop");
        A("btnExport",     "⤓  Export",                 "⤓  Export");
        // hints / labels
        A("hintCheck",     "Laufwerk(e) anhaken, dann „Scan starten“.",
                           "Tick drive(s), then “Start Scan”.");
        A("targetN",       "Ziel: {0}",                 "Target: {0}");
        A("msgCheckDrive", "Bitte oben mindestens ein Laufwerk anhaken.",
                           "Please tick at least one drive above.");
        // column headers (drive list)
        A("colDrive",      "Laufwerk",   "Drive");
        A("colType",       "Typ",        "Type");
        A("colTotal",      "Gesamt",     "Total");
        A("colUsed",       "Belegt",     "Used");
        A("colFree",       "Frei",       "Free");
        A("colUsedPct",    "Belegt %",   "Used %");
        // drive types
        A("typeFixed",     "Interne Platte",  "Internal disk");
        A("typeRemovable", "USB / Wechsel",   "USB / Removable");
        A("typeNetwork",   "Netzlaufwerk",    "Network drive");
        A("typeCD",        "CD / DVD",        "CD / DVD");
        A("typeRam",       "RAM-Disk",        "RAM disk");
        A("typeUnknown",   "Unbekannt",       "Unknown");
        A("notReady",      "nicht bereit",    "not ready");
        // context menu
        A("menuOpen",      "Im Explorer öffnen", "Open in Explorer");
        A("menuCopy",      "Pfad kopieren",      "Copy path");
        // status texts
        A("statusReady",   "{0} Laufwerke gefunden. Laufwerk wählen und „Scan starten“.",
                           "{0} drives found. Select a drive and click “Start Scan”.");
        A("statusAdmin",   "{0} Laufwerke · Admin-Modus: geschützte Ordner sichtbar, gemappte Netzlaufwerke evtl. nicht.",
                           "{0} drives · Admin mode: protected folders visible, mapped network drives may not be.");
        A("calc",          "  berechne Ordnergrößen …", "  calculating folder sizes …");
        A("scanning",      "Scanne: {0}",              "Scanning: {0}");
        A("calcMore",      "… berechne weiter ({0}/{1})", "… still calculating ({0}/{1})");
        A("filesHere",     "[Dateien hier: {0}]   —   {1}", "[Files here: {0}]   —   {1}");
        A("empty",         "(leer oder kein Zugriff)", "(empty or no access)");
        A("junction",      "(Verknüpfung)",            "(link)");
        A("denied",        "(kein Zugriff – „Admin Scan“)", "(no access – “Admin Scan”)");
        A("deniedNoHint",  "(kein Zugriff)",           "(no access)");
        A("cancelled",     "(abgebrochen)",            "(cancelled)");
        A("done",          "Fertig: {0}",              "Done: {0}");
        A("cancelledStatus","Abgebrochen.",            "Cancelled.");
        A("stopReq",       "Abbruch angefordert…",    "Stop requested…");
        // dialogs
        A("msgSelectDrive",  "Bitte oben ein Laufwerk auswählen.",
                             "Please select a drive above.");
        A("msgAdminBusy",    "Bitte zuerst laufende Scans beenden (Stop).",
                             "Please stop running scans first (Stop).");
        A("msgExportNothing","Nichts zu exportieren. Bitte erst scannen.",
                             "Nothing to export. Please scan first.");
        A("statusExported",  "Exportiert: {0}",       "Exported: {0}");
        A("msgExportFail",   "Export fehlgeschlagen:\n{0}",
                             "Export failed:\n{0}");
        A("htmlFilter",      "HTML-Report (*.html)|*.html",
                             "HTML report (*.html)|*.html");
        A("btnExcel",        "Excel-Version",          "Excel version");
        A("csvHeader",       "Ebene;Name;Pfad;Groesse (Bytes);Groesse",
                             "Level;Name;Path;Size (bytes);Size");
        A("repTitle",        "Speicherplatz-Analyse",  "Disk Space Analysis");
        A("repTotal",        "Gesamt belegt",          "Total used");
        A("repGenerated",    "Erstellt am",            "Generated");
        A("msgOpenFail",     "Konnte nicht öffnen:\n{0}", "Could not open:\n{0}");
        A("msgAdminFail",    "Konnte nicht als Administrator starten:\n{0}",
                             "Could not start as administrator:\n{0}");
    }

    /// <summary>
    /// Uses indexer assignment rather than `Add`, so registering a key twice silently keeps the
    /// later pair instead of throwing.
    /// </summary>
    static void A(string k, string de, string en) { Texts[k] = new string[] { de, en }; }

    // returns single string
    public static string Translate(string k) {
        string[] a;
        // An unknown key returns the key itself, so a missing entry appears on screen as its key
        // rather than raising an exception.
        if (!Texts.TryGetValue(k, out a)) return k;
        return Lang == "de" ? a[0] : a[1];
    }

    // returns formatted string with parameters
    public static string TranslateFormat(string k, params object[] a) {
        // Fills {0}, {1} placeholders through `string.Format` without a provider, so arguments are
        // formatted with the thread's current culture, not with `Formatter`'s culture. Supplying
        // fewer arguments than placeholders throws `FormatException`.
        return string.Format(Translate(k), a);
    }
}

// ---------------------------------------------------------------------------
//  Formatter  –  locale-aware number formatting
// ---------------------------------------------------------------------------
static class Formatter {
    /// <summary>
    /// Rebuilt from `Lang` on every access, so a language switch takes effect immediately.
    /// `GetCultureInfo` hands back a cached read-only culture rather than creating a new one each
    /// time.
    /// </summary>
    private static System.Globalization.CultureInfo Culture {
        get {
            return System.Globalization.CultureInfo.GetCultureInfo(
                Localization.Lang == "de" ? "de-DE" : "en-US");
        }
    }

    public static string Size(long b) {
        double v = b;
        string[] u = { "B", "KB", "MB", "GB", "TB", "PB" };
        int i = 0;
        // Divides by 1024 until the value drops below 1024 or the largest unit is reached. For
        // example, 1536 becomes 1.5 with i = 1, and 5 × 1024^6 stops at PB as 5120 PB. Negative
        // input never enters the loop and stays in B.
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        // Plain bytes are shown as whole numbers; larger units get one decimal. The 1536 example
        // gives "1.5 KB" in English and "1,5 KB" in German.
        return v.ToString(i == 0 ? "N0" : "N1", Culture) + " " + u[i];
    }

    public static string Pct(double f) {
        // Expects a fraction, not a percentage. For example, 0.456 becomes 45.6, which N0 rounds
        // to "46 %" in either culture.
        return (f * 100).ToString("N0", Culture) + " %";
    }
}

// ---------------------------------------------------------------------------
//  NodeInfo  –  per tree-node data
// ---------------------------------------------------------------------------
class NodeInfo {
    /// <summary>
    /// Set only by the constructor; every other field starts at its type default.
    /// </summary>
    public string  Path;
    /// <summary>
    /// Starts false because the constructor does not set it.
    /// </summary>
    public bool    Scanned;
    public long    Size;
    public double  Frac;
    public bool    Bar;
    /// <summary>
    /// Color.Empty is the default, used to mean that no colour has been assigned.
    /// </summary>
    public Color   InfoColor = Color.Empty;
    public NodeInfo(string p) { Path = p; }
}
