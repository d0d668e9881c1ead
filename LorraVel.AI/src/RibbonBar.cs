/*
 * Builds the Office ribbon markup for whichever host is running (Excel, Word or Outlook), keeps
 * the text and state of the balance button, and draws every button image as a bitmap at run time.
 * Xml assembles the groups from the Jobs and TpButtons tables through Btn and TpBtn, and wires
 * callbacks by name (GetIcon, GetLabel, OnJob and so on) for the host to call later. Loaded stores
 * the ribbon object, makes a UI-thread control and calls Refresh. Refresh fetches the balance on a
 * worker thread and posts Show back to the UI thread. Show rewrites the shared BalanceText, Low
 * and NoKey fields and invalidates the balance button. Icon picks a drawing per id from the same
 * tables, and Sheet renders one host's icons into a PNG by temporarily switching Connect.Host.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Drawing2D = System.Drawing.Drawing2D;
using Text = System.Drawing.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LorraVel.AI {
    // The Ribbon: one tab in Excel and Word, a group on Outlook's mail tabs. The icons are
    // drawn here (no files to ship); Fluent glyphs and coloured rounded tiles.
    internal static class RibbonBar {
        /// <summary>
        /// Kept as a plain object and used late-bound through dynamic in Show; it stays null until
        /// Loaded runs, and while it is null Show skips the invalidation.
        /// </summary>
        private static object ribbon;                // Excel/Word Ribbon object
        /// <summary>
        /// A window-less Control made on the thread that runs Loaded; its BeginInvoke carries
        /// Refresh's result back to that thread. It is null if creating it failed, and then Refresh
        /// drops every result.
        /// </summary>
        private static Control marshal; // for COM -> UI thread

        /// <summary>
        /// Written only by Show, which forces it false when there is no key, an owner licence or an
        /// own API key; Icon reads it for the balance glyph colour and the red dot.
        /// </summary>
        internal static bool Low;    // balance nearly finished (for the tile)
        /// <summary>
        /// Set by Show whenever it gets null credits; Icon also colours the balance glyph amber
        /// while it is true.
        /// </summary>
        internal static bool NoKey;  // no key yet: the balance button opens it

        /// <summary>
        /// Text for the balance button, which Btn declares with getLabel/getSupertip callbacks
        /// instead of fixed text; Show rewrites both fields on every call.
        /// </summary>
        internal static string BalanceText = "Balance";
        internal static string BalanceTip = "Click to see your balance.";

        /// <summary>
        /// Each row holds the host, button label, glyph character, instruction text and short
        /// description; Xml uses columns 1 and 4 and Icon uses column 2. Button ids are positions
        /// inside the host's filtered list, so inserting or reordering rows changes which aqJobN
        /// means which job.
        /// </summary>
        internal static readonly string[][] Jobs = new string[][] {
            new string[]{"excel","Build a BOQ","\uE8FD","Make a priced BOQ on a new sheet from the reference documents (or from my description), with quantities, rates, amounts as formulas and a summary.","A full BOQ with quantities, rates, amounts and a summary."},
            new string[]{"excel","Price the BOQ","\uE8EF","Price the BOQ on this sheet with typical rates for the project's country and add a summary.","Rates and amounts for the BOQ on this sheet."},
            new string[]{"excel","Bill of Materials","\uE7B8","Build a Bill of Materials on a new sheet 'Bill of Materials' from the BOQ in this workbook (or in my reference documents; if there is no BOQ, ask me where it is). List the main materials: cement (50 kg bags), sand and aggregate (m3), blocks or bricks (nr), reinforcement (kg, by bar size), formwork and timber, roofing, tiles, paint, plumbing and electrical items where the BOQ describes them. Put the mix ratios, block and mortar factors and waste allowances in an assumptions table at the top so I can change them, and work every material quantity out with formulas linked to the BOQ quantities and those assumptions. End with a total per material, and tell me which BOQ items you could not turn into materials. Before you finish, read the sheet back: every check and status cell must point at its own row and agree with what you say; fix any wrong reference.","Cement, sand, aggregate, blocks, steel and other materials from the BOQ, linked to its quantities."},
            new string[]{"excel","Combine workbooks","\uE8F1","Combine all the workbooks in my reference documents into this workbook, each sheet as its own tab. If I have not added any, ask me for the folder.","Put many workbooks into one: each sheet as a tab, or one table."},
            new string[]{"excel","Explain this sheet","\uEA80","Explain what this sheet does and check it for mistakes.","What the sheet does, and anything that looks wrong."},
            new string[]{"excel","Fix formulas","\uE90F","Find and fix the formula errors in this workbook.","Finds #REF!, #N/A, #VALUE! and other errors and fixes them."},
            new string[]{"excel","Make a chart","\uE9D2","Make a clear chart of the selected data on this sheet.","A clear chart of the selected data."},
            new string[]{"word","Tender letter","\uE715","Write a complete tender cover letter for our bid, using the details in the reference documents.","A complete tender cover letter, written into the document."},
            new string[]{"word","Meeting minutes","\uE8FD","Draft site meeting minutes with attendees, items discussed, actions (who, by when) and next meeting.","Site meeting minutes with actions."},
            new string[]{"word","Review contract","\uE8F2","Review this contract text as a quantity surveyor: add comments where payment, retention, variations, time or risk terms are unclear or unfair to us.","Comments on unclear or unfair contract terms."},
            new string[]{"word","Proofread","\uE73E","Proofread this document: fix spelling, grammar and punctuation without changing the meaning, and list what you changed.","Spelling, grammar and punctuation fixed."},
            new string[]{"word","Summarise","\uE8A5","Summarise this document in 5 bullet points at the top, under a heading 'Summary'.","A 5-point summary at the top."},
            new string[]{"word","Improve selection","\uE70F","Rewrite the selected text to be clearer and more professional.","The selected text, clearer and more professional."},
            new string[]{"outlook","Summarise","\uE8A5","Summarise this email (and the thread) in a few bullet points: what is asked, figures, dates and deadlines.","What is asked, figures, dates and deadlines."},
            new string[]{"outlook","Draft a reply","\uE70F","Write a polite, professional reply to this email.","A reply for you to check and send."},
            new string[]{"outlook","Action items","\uE762","List the action items and deadlines in this email: who does what, by when.","Who does what, by when."}
        };

        // The quick jobs of the current host
        internal static List<string[]> HostJobs {
            // Filters by exact host match and keeps table order, building a new list on each call.
            // For "word" it returns six rows, so aqJob0 is Tender letter and aqJob5 is Improve
            // selection; Excel gets seven rows and Outlook three.
            get { return Jobs.Where(j => j[0] == Connect.Host).ToList(); }
        }

        /// <summary>
        /// Each row holds the button id, label, a tag written into the button's tag attribute, the
        /// glyph character and the description. tpPrice has an empty glyph because Icon draws
        /// letters for it instead; the "tp" prefix of each id decides its colour and icon lookup.
        /// </summary>
        internal static readonly string[][] TpButtons = new string[][] {
            new string[]{"tpPrice","Price Tender","price","","Price a tender BoQ with your rates and AI."},
            new string[]{"tpMyBq","Price My BoQ","mybq","\uE8FD","Price a BoQ you already have in this workbook."},
            new string[]{"tpPdf","Price PDF Drawings","pdf","\uE8A5","Read PDF drawings and price them (uses AI credit)."},
            new string[]{"tpTemplate","New BoQ from Template","template","\uE7C3","Start a new BoQ from a template, including the NRM2 Standard."},
            new string[]{"tpIfc","Import IFC","ifc","\uE8F1","Take quantities from an IFC model."},
            new string[]{"tpModel","View in Model","model","\uE80A","See the BoQ items in the 3D model."},
            new string[]{"tpImportPage","Import Saved Page","importpage","\uE8B5","Import a tender page you saved from a website."},
            new string[]{"tpExport","Export Priced BoQ","export","\uE74E","Export the priced BoQ to send."},
            new string[]{"tpScan","Scan Umucyo","scan","\uE721","Find new tenders on Umucyo."},
            new string[]{"tpDocs","Get Documents","getdocs","\uE896","Download the documents of a tender."},
            new string[]{"tpTenderDocs","Tender Documents","tenderdocs","\uE774","Tender documents from any tender website."},
            new string[]{"tpRegister","Open Register","register","\uE8F1","Your register of tenders."},
            new string[]{"tpCredit","AI Credit","credit","\uE8C7","Your Tender Pricer AI credit."},
            new string[]{"tpLicence","Licence","licence","\uE8D7","Your Tender Pricer licence."},
            new string[]{"tpUmucyo","Umucyo website","umucyo","\uE774","Open the Umucyo website."},
            new string[]{"tpHelp","Help","help","\uE897","How to use Tender Pricer."},
            new string[]{"tpSheetTenders","Tenders","sheet:tenders","\uE8A5","The Tenders sheet of your register."},
            new string[]{"tpSheetMatch","Match Rules","sheet:matchrules","\uE8A5","How BoQ items are matched to your rates."},
            new string[]{"tpSheetMaterials","Materials","sheet:materials","\uE8A5","Your material prices."},
            new string[]{"tpSheetLabour","Labour","sheet:labour","\uE8A5","Your labour rates."},
            new string[]{"tpSheetPlant","Plant & Tools","sheet:plant","\uE8A5","Your plant and tool rates."},
            new string[]{"tpSheetRecipes","Rate Recipes","sheet:recipes","\uE8A5","How each rate is built up."},
            new string[]{"tpSheetTemplates","BoQ Templates","sheet:templates","\uE8A5","Your BoQ templates."},
            new string[]{"tpSheetPrelims","Prelims","sheet:prelims","\uE8A5","Preliminaries."},
            new string[]{"tpSheetSettings","Settings","sheet:settings","\uE8A5","Tender Pricer settings."}
        };

        /// <summary>
        /// Turns &amp;, &lt;, &gt;, quotes and apostrophes into XML entities so text can sit inside
        /// attribute values; for example the "&lt;...&gt;" in the Ready-made jobs tip becomes
        /// "&amp;lt;...&amp;gt;" instead of breaking the markup.
        /// </summary>
        private static string X(string s) { return System.Security.SecurityElement.Escape(s); }

        /// <summary>
        /// Labels, tips and supertips are escaped, but id and action are inserted as they are, so
        /// they must be plain identifiers. Every button asks GetIcon for its image, so Icon has to
        /// know each id built here.
        /// </summary>
        private static string Btn(string id, string label, bool large, string action,
                                  string tip, string supertip, bool dynamicLabel = false) {
            // With dynamicLabel the fixed label and supertip are replaced by callbacks, while the
            // screentip stays fixed in both cases.
            return "<button id=\"" + id + "\" "
                 + (dynamicLabel ? "getLabel=\"GetLabel\" getSupertip=\"GetSupertip\""
                                 : "label=\"" + X(label) + "\" supertip=\"" + X(supertip) + "\"")
                 + " screentip=\"" + X(tip) + "\" size=\"" + (large ? "large" : "normal")
                 + "\" getImage=\"GetIcon\" onAction=\"" + action + "\"/>";
        }

        /// <summary>
        /// Returns the whole customUI document for the current host, or null for an Outlook ribbon
        /// id that is not one of the three mail windows handled below.
        /// </summary>
        public static string Xml(string ribbonId) {
            string host = Connect.Host;
            // Read once here so that the aqJobN indices in this markup match the HostJobs list
            // Icon uses later, as long as Connect.Host does not change in between.
            var jobs = HostJobs;
            string aqAssist = "<group id=\"aqAssist\" label=\"Assistant\">"
                + Btn("aqAsk", "Ask AI", true, "OnAsk", "Ask LorraVel AI",
                      "Open the AI panel and tell it what to do. You watch it work in your "
                      + (host == "excel" ? "workbook" : host == "word" ? "document" : "email") + ".")
                + (host == "outlook" ? "" : Btn("aqNew", "New job", true, "OnNewJob",
                      "Start a new job", "Clear the conversation and start a fresh job."))
                + "</group>";
            // Ids are "aqJob" plus the row's index in the host list; Excel's Fix formulas, for
            // example, is the sixth row and becomes aqJob5.
            string aqJobs = "<group id=\"aqJobs\" label=\"Quick jobs\">";
            for (int i = 0; i < jobs.Count; i++)
                aqJobs += Btn("aqJob" + i, jobs[i][1], false, "OnJob", jobs[i][1],
                              jobs[i][4] + " Opens the panel with the instruction ready: change it if you like, then press Send.");
            aqJobs += "</group>";
            // Outlook gets an empty string here, so the group simply drops out of the
            // concatenation below.
            string aqDocs = host == "outlook" ? "" :
                "<group id=\"aqDocs\" label=\"Reference documents\">"
                + Btn("aqFiles", "Add files", true, "OnAddFiles", "Add reference documents",
                      "Drawings, BOQs, specifications, letters (PDF, Word, Excel, text, pictures). The AI uses them for your jobs.")
                + Btn("aqFolder", "Add folder", true, "OnAddFolder", "Add a whole folder",
                      host == "excel" ? "Every document in a folder, and up to 300 workbooks to read or combine." : "Every document in a folder (up to 30).")
                + "</group>";
            // The balance button passes empty label and supertip because dynamicLabel is true. Top
            // up is large only in Outlook, and Icon repeats that same host check so the image size
            // matches.
            string aqAccount = "<group id=\"aqAccount\" label=\"Account\">"
                + Btn("aqBal", "", true, "OnBalance", "Your LorraVel balance", "", true)
                + Btn("aqTop", "Top up", host == "outlook", "OnTopUp", "Top up your balance",
                      "Add US$10 in the LorraVel shop (MTN MoMo, M-Pesa or card). Your licence key stays the same.")
                + (host == "outlook" ? "" :
                   Btn("aqKey", "Licence key", false, "OnSettings", "Licence key",
                      "Your LorraVel licence key (the same as in the Operator).")
                   + Btn("aqHelp", "How to use", false, "OnHelp", "How to use LorraVel AI",
                      "Open the guide on www.lorravel.com."))
                + "</group>";

            // Word and Excel share one custom tab with the same group order; only Excel gets the
            // two Tender Pricer groups, placed between the quick jobs and the Operator group.
            if (host == "excel" || host == "word") {
                // One tab per host
                return "<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\" "
                    + "onLoad=\"OnRibbonLoad\"><ribbon><tabs>"
                    + "<tab id=\"LorraVelAI\" label=\"LorraVel AI\">"
                    + aqAssist + aqJobs
                    + (host == "excel" ? TenderPricerGroup() : "")
                    + OperatorGroup() + aqDocs + aqAccount
                    + "</tab></tabs></ribbon></customUI>";
            } else {
                // Outlook's own mail tabs
                string tab = ribbonId == "Microsoft.Outlook.Explorer" ? "TabMail"
                    : ribbonId == "Microsoft.Outlook.Mail.Read" ? "TabReadMessage"
                    : ribbonId == "Microsoft.Outlook.Mail.Compose" ? "TabNewMailMessage" : null;
                // Other Outlook windows get no markup at all.
                if (tab == null) return null;
                // In Outlook the job supertips are the bare descriptions, without the "Opens the
                // panel" sentence used on the Excel and Word tab.
                string g = "<group id=\"aqAI\" label=\"LorraVel AI\">"
                    + Btn("aqAsk", "Ask AI", true, "OnAsk", "Ask LorraVel AI",
                        "Open the AI panel for this email.")
                    + string.Concat(jobs.Select((j, i) => Btn("aqJob" + i, j[1],
                        false, "OnJob", j[1], j[4])))
                    + Btn("aqTop", "Top up", true, "OnTopUp", "Top up your balance",
                        "Add US$10 in the LorraVel shop.")
                    + "</group>";
                // idMso names a built-in tab, so the group is added to that existing tab rather
                // than creating a new one.
                return "<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\" "
                    + "onLoad=\"OnRibbonLoad\"><ribbon><tabs><tab idMso=\"" + tab + "\">"
                    + g + "</tab></tabs></ribbon></customUI>";
            }
        }

        /// <summary>
        /// Linear search on column 0 that returns null for an unknown id; Icon checks for null
        /// before reading a glyph from the result.
        /// </summary>
        internal static string[] TpButton(string id) {
            return TpButtons.FirstOrDefault(b => b[0] == id);
        }

        // The pricing buttons: drawn on blue tiles.
        private static readonly HashSet<string> TpPricing =
            new HashSet<string>(new[] {
                "tpPrice", "tpMyBq", "tpPdf", "tpTemplate", "tpIfc", "tpModel", "tpExport"
            });

        /// <summary>
        /// All these buttons share OnTenderPricer, and each one carries its third column as the
        /// tag. Menu entries are written without a size attribute, while the others get large or
        /// normal.
        /// </summary>
        private static string TpBtn(string[] b, bool large, bool inMenu = false) {
            return "<button id=\"" + b[0] + "\" tag=\"" + b[2] + "\" label=\"" + X(b[1])
                + "\" screentip=\"" + X("Tender Pricer: " + b[1]) + "\" supertip=\"" + X(b[4]) + "\""
                + (inMenu ? "" : " size=\"" + (large ? "large" : "normal") + "\"")
                + " getImage=\"GetIcon\" onAction=\"OnTenderPricer\"/>";
        }

        /// <summary>
        /// Both groups use the same GetTpVisible callback, so their visibility is decided together;
        /// the sheet shortcuts and the account entries sit in the Libraries and More menus.
        /// </summary>
        private static string TenderPricerGroup() {
            return
                "<group id=\"aqTender\" label=\"Tender Pricer\" getVisible=\"GetTpVisible\">"
                + TpBtn(TpButton("tpPrice"), true)
                + TpBtn(TpButton("tpMyBq"), false)
                + TpBtn(TpButton("tpPdf"), false)
                + TpBtn(TpButton("tpTemplate"), false)
                + TpBtn(TpButton("tpIfc"), false)
                + TpBtn(TpButton("tpModel"), false)
                + TpBtn(TpButton("tpExport"), false)
                + "</group>"
                + "<group id=\"aqTenders\" label=\"Tenders\" getVisible=\"GetTpVisible\">"
                + TpBtn(TpButton("tpScan"), true)
                + TpBtn(TpButton("tpDocs"), false)
                + TpBtn(TpButton("tpTenderDocs"), false)
                + TpBtn(TpButton("tpImportPage"), false)
                + TpBtn(TpButton("tpRegister"), false)
                + "<menu id=\"tpLibraries\" label=\"Libraries\" screentip=\"Tender Pricer: your register's sheets\" getImage=\"GetIcon\">"
                + TpBtn(TpButton("tpSheetTenders"), false, true)
                + TpBtn(TpButton("tpSheetMatch"), false, true)
                + TpBtn(TpButton("tpSheetMaterials"), false, true)
                + TpBtn(TpButton("tpSheetLabour"), false, true)
                + TpBtn(TpButton("tpSheetPlant"), false, true)
                + TpBtn(TpButton("tpSheetRecipes"), false, true)
                + TpBtn(TpButton("tpSheetTemplates"), false, true)
                + TpBtn(TpButton("tpSheetPrelims"), false, true)
                + TpBtn(TpButton("tpSheetSettings"), false, true)
                + "</menu><menu id=\"tpMore\" label=\"More\" screentip=\"Tender Pricer: more\" getImage=\"GetIcon\">"
                + TpBtn(TpButton("tpCredit"), false, true)
                + TpBtn(TpButton("tpLicence"), false, true)
                + TpBtn(TpButton("tpUmucyo"), false, true)
                + TpBtn(TpButton("tpHelp"), false, true)
                + "</menu>"
                + "</group>";
        }

        // ------- Operator (the robot user) ribbon group --------------------

        private static string OperatorGroup() {
            // All three buttons share the OnOperator callback; the ribbon calls it with the
            // control, whose id tells the buttons apart.
            return "<group id=\"opMain\" label=\"Operator\">"
                + Btn("opOpen", "Give it a job", true, "OnOperator",
                      "Give the LorraVel Operator a job",
                      "Type the job in the LorraVel AI panel. The Operator does it with the mouse and keyboard in PlanSwift, Excel, PDF drawings and other software; you follow it here and answer its questions.")
                + Btn("opLibrary", "Ready-made jobs", false, "OnOperator",
                      "Ready-made jobs", "BOQ from PDF drawings, take-off sheet, check a BOQ: pick one in the panel and fill in the <...> parts.")
                + Btn("opLogs", "Job logs", false, "OnOperator",
                      "Job logs", "Every action the Operator took, saved on this computer.")
                + "</group>";
        }

        // ------------------------------------------------------ startup

        public static void Loaded(object ui) {
            // Stored before Refresh so that Show can invalidate the balance button as soon as a
            // result arrives.
            ribbon = ui;
            try {
                // Creates the control on the thread that runs Loaded, so BeginInvoke later runs
                // delegates on that thread.
                marshal = new Control();
                marshal.CreateControl();
                // Reading Handle forces the window handle to exist; BeginInvoke cannot post to a
                // control that has no handle.
                _ = marshal.Handle; // make sure it's created on this (UI) thread
            } catch { marshal = null; }
            // Loads the first balance straight away.
            Refresh();
        }

        public static void Refresh() {
            // Without a licence, Show is called at once with null credits and no request is made,
            // so the button reads "Add licence".
            if (string.IsNullOrEmpty(Settings.Licence)) {
                Show(null, false, false);
                return;
            }
            // Any host other than Excel or Word uses the "gmail/" path.
            string path = (Connect.Host == "excel") ? "excel/"
                        : (Connect.Host == "word") ? "word/" : "gmail/";
            // Api.Call runs on the thread pool and the continuation may run on a pool thread too,
            // so the result reaches Show only through marshal.
            Task.Run(() => Api.Call(path, "GET", null)).ContinueWith(t => {
                // On a failed call nothing changes, and the button keeps its previous text.
                if (t.IsFaulted || marshal == null) return;
                var j = t.Result;
                try {
                    // Low means credits_remaining is below low_at; for example 0.80 remaining with
                    // low_at 1 is low, and 2.50 is not.
                    marshal.BeginInvoke(new Action(() => Show(
                        Json.Num(j, "credits_remaining", 0),
                        Json.Bool(j, "owner"),
                        Json.Num(j, "credits_remaining", 0) < Json.Num(j, "low_at", 1))));
                } catch { }
            });
        }

        /// <summary>
        /// The label is chosen in this order: no key, owner, own API key, then the amount. A
        /// non-null credits value of 3.456 shows as "US$3.46".
        /// </summary>
        public static void Show(double? credits, bool owner, bool low) {
            // Only a null credits means no key, so a value of zero still shows "US$0.00".
            NoKey = (credits == null);
            // Paying with your own API key: the badge means nothing, so say so
            Low = NoKey || owner || Settings.OwnKey.Length > 0 ? false : low;
            if (NoKey) {
                BalanceText = "Add licence";
                BalanceTip = "No licence key yet. Click to enter the key from your LorraVel Operator.";
            } else if (owner) {
                BalanceText = "Owner";
                BalanceTip = "Owner licence: not charged.";
            } else if (Settings.OwnKey.Length > 0) {
                BalanceText = "Own API key";
                BalanceTip = "Jobs are paid with your own API key.";
            } else {
                // credits is non-null here because the null case took the first branch; "0.00"
                // rounds to two decimals.
                BalanceText = "US$" + credits.Value.ToString("0.00");
                BalanceTip = Low ? "Your balance is nearly finished. Click to top up US$10: your licence key stays the same."
                                 : "Your balance. Each job uses a little of it; the panel shows what each job used.";
            }
            try {
                // InvalidateControl makes the ribbon ask the balance button's callbacks again for
                // its label, tip and image; errors from the late-bound call are ignored.
                if (ribbon != null) ((dynamic)ribbon).InvalidateControl("aqBal");
            } catch { }
        }


        // ------------------------------------------------------ icons

        private static readonly Dictionary<string, string> Glyphs = new Dictionary<string, string> {
            { "aqNew", "\uE710" }, { "aqFiles", "\uE8E5" }, { "aqFolder", "\uE8B7" },
            { "aqBal", "\uE8C7" }, { "aqKey", "\uE8D7" }, { "aqHelp", "\uE897" },
            { "aqTop", "\uE710" },
            { "opJob", "\uE70F" }, { "opLibrary", "\uE8FD" }, { "opLogs", "\uE81C" }
        };

        /// <summary>
        /// These ids are drawn at 32 px. The set mirrors the size="large" choices in Xml and
        /// TenderPricerGroup, so a button made large there but not added here gets a 16 px image.
        /// </summary>
        private static readonly HashSet<string> Large = new HashSet<string> {
           "aqAsk", "aqNew", "aqFiles", "aqFolder", "aqBal",
            "tpPrice", "tpScan", "opOpen"
        };

        /// <summary>
        /// Each pair is the start and end colour of a tile gradient; the first colour is also the
        /// foreground of plain glyphs in that group.
        /// </summary>
        internal static readonly Color[] AiCol = { Color.FromArgb(20, 143, 111), Color.FromArgb(11, 84, 67) };
        internal static readonly Color[] TpCol = { Color.FromArgb(37, 99, 201), Color.FromArgb(26, 63, 138) };
        internal static readonly Color[] TenderCol = { Color.FromArgb(217, 130, 43), Color.FromArgb(154, 84, 16) };
        internal static readonly Color[] OpCol = { Color.FromArgb(122, 76, 194), Color.FromArgb(75, 42, 133) };
        private static readonly Color[] SlateCol = { Color.FromArgb(74, 90, 115), Color.FromArgb(46, 58, 78) };

        /// <summary>
        /// The order of the tests matters. Pricing ids are tested before the general "tp" prefix,
        /// so tpExport gets the blue pair, tpScan the amber one, aqJob3 the AI pair and aqBal
        /// slate.
        /// </summary>
        private static Color[] GroupColors(string id) {
            if (id.StartsWith("op")) return OpCol;
            if (TpPricing.Contains(id)) return TpCol;          // pricing: blue
            if (id.StartsWith("tp")) return TenderCol;         // scanning works: amber
            if (id == "aqAsk" || id == "aqNew" || id.StartsWith("aqJob")) return AiCol;
            return SlateCol;                                       // tools: slate
        }

        /// <summary>
        /// Returns a new bitmap each call, which the caller owns and disposes, as Sheet does.
        /// </summary>
        public static Bitmap Icon(string id) {
            // Large buttons get 32 px, the others 16 (Top up is large in Outlook)
            bool large = Large.Contains(id) || (id == "aqTop" && Connect.Host == "outlook");
            // S sets the size of the canvas, and the Top up circle and plus are scaled from it.
            int S = large ? 32 : 16;
            var bmp = new Bitmap(S, S, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = Text.TextRenderingHint.AntiAliasGridFit;
                g.Clear(Color.Transparent);
                // aqAsk is in Large, so its tile is drawn with fixed 32 px coordinates.
                if (id == "aqAsk") {
                    // The AI button: a round teal badge with "AI" and a sparkle
                    using (var p = UI.Round(new Rectangle(1, 1, 30, 30), 8))
                    using (var br = new Drawing2D.LinearGradientBrush(new Rectangle(0, 0, 32, 32),
                               AiCol[0], UI.Navy, 45f))
                        g.FillPath(br, p);
                    // Pixel units keep the lettering the same size whatever the screen DPI.
                    using (Font f = new Font("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                        g.DrawString("AI", f, Brushes.White, new RectangleF(0, 1, 32, 31), sf);
                    }
                    // A circle centred at (25, 6.5) with radius 3.2, so it spans x 21.8 to 28.2
                    // near the top-right corner.
                    Spark(g, 25, 6.5f, 3.2f, Color.FromArgb(255, 211, 122));
                    return bmp;
                }
                Color[] cols = GroupColors(id);
                // All three ids are in Large, so these fixed 32 px coordinates always fit the
                // canvas.
                if (id == "tpPrice" || id == "opOpen" || id == "tpScan") {
                    // A group's flagship button: badge matching the group, letters for Price
                    // and Operator, the Fluent glyph for Scan.
                    using (var p = UI.Round(new Rectangle(1, 1, 30, 30), 8))
                    using (var br = new Drawing2D.LinearGradientBrush(new Rectangle(0, 0, 32, 32), cols[0], cols[1], 45f))
                        g.FillPath(br, p);
                    // Letters use Segoe UI at 12 px, while tpScan uses the glyph font at 18 px.
                    using (Font f = id != "tpScan"
                               ? new Font("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Pixel)
                               : new Font(GlyphFont, 18, GraphicsUnit.Pixel))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                        // TP and OP are fixed letters; tpScan draws its glyph from column 3 of its
                        // row.
                        g.DrawString(id == "tpPrice" ? "TP" : id == "opOpen" ? "OP"
                                     : TpButton(id)[3], f, Brushes.White, new RectangleF(0, 1, 32, 31), sf);
                    }
                    return bmp;
                }
                // opTop is drawn exactly like aqTop.
                if (id == "opTop") id = "aqTop";
                // The Fluent glyph this button stands for
                string glyph;
                int job;
                // TryGetValue leaves glyph null on a miss. Job ids parse the number after the
                // 5-letter "aqJob" prefix, so aqJob12 gives 12; an index beyond the host's list
                // keeps null and falls back later.
                if (!Glyphs.TryGetValue(id, out glyph) && id.StartsWith("aqJob")
                    && int.TryParse(id.Substring(5), out job)) {
                    var jobs = HostJobs;
                    if (job < jobs.Count) glyph = jobs[job][2];
                }
                if (glyph == null && id == "tpMore") glyph = "\uE712";        // the ... menu
                if (glyph == null && id == "tpLibraries") glyph = "\uE8F1";   // library
                // Any other tp id takes column 3 of its row.
                if (glyph == null && id.StartsWith("tp")) {
                    var b = TpButton(id);
                    if (b != null) glyph = b[3];
                }
                // The balance glyph turns amber when the balance is low or there is no key, Top up
                // is always teal, and every other glyph uses the first colour of its group.
                Color fg = (id == "aqBal" && (Low || NoKey)) ? Color.FromArgb(194, 124, 14)
                         : (id == "aqTop") ? AiCol[0] : cols[0];
                // At 16 px this draws a circle of diameter 14 and a 2 px plus from 4.32 to 11.68;
                // at 32 px the circle is 30 wide and the plus is 4 px thick.
                if (id == "aqTop") {
                    // A teal circle with a +
                    float sz = S - 2;
                    using (Brush br = new SolidBrush(fg)) g.FillEllipse(br, 1f, 1f, sz, sz);
                    using (Pen pen = new Pen(Color.White, S / 8f)) {
                        g.DrawLine(pen, S / 2f, S * 0.27f, S / 2f, S * 0.73f);
                        g.DrawLine(pen, S * 0.27f, S / 2f, S * 0.73f, S / 2f);
                    }
                    return bmp;
                }
                // The fallback glyph for ids that get nothing from the lookups above.
                if (glyph == null) glyph = "\uE946";
                // Glyphs are 22 px on 32 px icons and 14 px on 16 px icons.
                using (Font f = new Font(GlyphFont, large ? 22 : 14, GraphicsUnit.Pixel)) {
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    using (Brush fb = new SolidBrush(fg))
                        g.DrawString(glyph, f, fb, new RectangleF(0, large ? 1 : 0, S, S), sf);
                    // Only Low adds the dot, and Show keeps Low false when there is no key; aqBal
                    // is in Large, so the fixed coordinates fall inside its 32 px canvas.
                    if (id == "aqBal" && Low)
                        Spark(g, 26, 6, 4f, Color.FromArgb(217, 63, 43));   // red dot
                }
            }
            // Reached only by the glyph path, after the using block has disposed the Graphics.
            return bmp;
        }

        /// <summary>
        /// Fills a circle of radius r centred on (cx, cy).
        /// </summary>
        private static void Spark(Graphics g, float cx, float cy, float r, Color c) {
            using (Brush br = new SolidBrush(c))
                g.FillEllipse(br, cx - r, cy - r, r * 2, r * 2);
        }

        /// <summary>
        /// Caches the chosen family name for the life of the process.
        /// </summary>
        private static string glyphFont;
        private static string GlyphFont {
            get {
                // Two threads calling this first at the same moment would both scan the fonts, but
                // each one stores the same name.
                if (glyphFont != null) return glyphFont;
                // Prefers Segoe Fluent Icons when it is installed and otherwise uses Segoe MDL2
                // Assets.
                using (var fc = new Text.InstalledFontCollection())
                    glyphFont = fc.Families.Any(f => f.Name == "Segoe Fluent Icons")
                        ? "Segoe Fluent Icons" : "Segoe MDL2 Assets";
                return glyphFont;
            }
        }

        // ------------------------------------------------------ sheet

        // Saves all of a host's icons side by side in one PNG (Excel adds the Tender Pricer set)
        public static void Sheet(string host, string path) {
            // Swaps the global host so that HostJobs and Icon's Outlook check follow the host
            // being drawn; the finally block restores it even if drawing or saving throws, and
            // other code reading Connect.Host meanwhile sees the swapped value.
            string keep = Connect.Host;
            Connect.Host = host;
            try {
                // These eight buttons are drawn for every host, including Outlook.
                var ids = new List<string> { "aqAsk", "aqNew", "aqFiles", "aqFolder", "aqBal",
                                             "aqTop", "aqKey", "aqHelp" };
                for (int i = 0; i < HostJobs.Count; i++) ids.Add("aqJob" + i);
                // Excel adds all 25 Tender Pricer ids plus the two menu ids.
                if (host == "excel") { ids.AddRange(TpButtons.Select(t => t[0])); ids.Add("tpLibraries"); ids.Add("tpMore"); }
                // The Operator buttons appear for every host except Outlook.
                if (host != "outlook")
                    ids.AddRange(new[] { "opOpen", "opLibrary", "opLogs" });

                // Each icon gets a 44 px slot after an 8 px margin; Outlook's 11 ids give a 492 by
                // 60 px image, and Excel's 45 ids give 1988 px.
                using (var sheet = new Bitmap(ids.Count * 44 + 8, 60))
                using (Graphics g = Graphics.FromImage(sheet)) {
                    g.Clear(Color.FromArgb(243, 243, 243));
                    for (int i = 0; i < ids.Count; i++) {
                        // Centres each image in a 32 px cell, so a 16 px icon is offset by 8 px
                        // and small and large icons line up.
                        using (Bitmap b = Icon(ids[i]))
                            g.DrawImage(b, 8 + i * 44 + (32 - b.Width) / 2, 14 + (32 - b.Height) / 2,
                                        b.Width, b.Height);
                    }
                    // Saves inside the using block, before the bitmap is disposed.
                    sheet.Save(path, ImageFormat.Png);
                }
            } finally { Connect.Host = keep; }
        }
    }
}
