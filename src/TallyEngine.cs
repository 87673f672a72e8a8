/*
 * Reads a company's data from Tally by building inline-TDL export requests, POSTing them and
 * parsing the rows that come back, then writes that company's viewer page. CurrentCompany picks an
 * open company and returns its alteration ids. Sync compares those ids with the state.txt saved in
 * the company's folder to decide whether to reread masters and vouchers. It merges changed
 * vouchers into the stored set, drops ids Tally no longer lists, builds the viewer, and writes the
 * new state only at the end. Report, Collection, Part and Field compose the TDL text, Envelope
 * wraps it, and Post sends it and turns failures into TallyException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;

namespace Zaltavio
{
    /// <summary>
    /// Reads a company from TallyPrime over its XML port (inline-TDL reports POSTed to
    /// http://host:port/) and writes the company's viewer page with TallyKit. Each company keeps
    /// its masters, its voucher store and the last alteration ids in dataDir\&lt;key&gt;, so a
    /// sync reads only what changed in Tally.
    /// </summary>
    public class TallyEngine
    {
        /// <summary>
        /// host and port address Tally's XML port for every Post; dataDir holds one folder per
        /// company key; templatePath is only handed to BuildViewer.
        /// </summary>
        readonly string host, dataDir, templatePath;
        readonly int port;
        /// <summary>
        /// Log and Step default to empty delegates, so the engine calls them without null checks;
        /// Step announces a phase, Log reports what was read.
        /// </summary>
        public Action<string> Log = delegate { };
        public Action<string> Step = delegate { };

        public TallyEngine(string host, int port, string dataDir, string templatePath)
        {
            this.host = host; this.port = port; this.dataDir = dataDir; this.templatePath = templatePath;
        }

        /// <summary>The company Tally has as its current one (name null), or the named open company.</summary>
        public TallyCompany CurrentCompany(string name)
        {
            // One C row per company whose fields F1 to F7 land at r[1] to r[7] after the kind in
            // r[0]: name, books-from, starting-from, guid, voucher alter id, master alter id, and
            // a flag for whether the name equals Tally's current company.
            string tdl = Report("ZltCompanies", "ZltC", Collection("ZltCompanyColl", "Company", null) +
                Part("ZltC", "C", "ZltCompanyColl", null, "$Name", "$BooksFrom", "$StartingFrom", "$Guid", "$AltVchID", "$AltMstID", "$Name = ##SVCurrentCompany"));
            List<string[]> open = new List<string[]>();
            // Rows of another kind or with an empty name are dropped, so a reply with no usable
            // row counts as no company open.
            foreach (string[] r in TallyKit.ParseRows(Post(Envelope("Data", "ZltCompanies", null, tdl)))) if (r[0] == "C" && r[1] != "") open.Add(r);
            if (open.Count == 0) throw new TallyException("No company is open in Tally. Open your company in TallyPrime, then try again.");
            string[] pick = null;
            // With no name, the first row flagged current wins; with a name, a case-insensitive
            // match on the trimmed names.
            foreach (string[] r in open)
                if (name == null ? TallyKit.Bool(r[7]) : string.Equals(r[1].Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)) { pick = r; break; }
            // No row flagged current falls back to the first open company; an unmatched name is
            // never replaced and falls through to the throw.
            if (pick == null && name == null) pick = open[0];
            if (pick == null) throw new TallyException("The company " + name + " is not open in Tally. Open it in TallyPrime, then try again.");
            return new TallyCompany
            {
                Name = pick[1], BooksFrom = TallyKit.Date(pick[2]), StartingFrom = TallyKit.Date(pick[3]), Guid = pick[4],
                AltVch = pick[5], AltMst = pick[6], Current = TallyKit.Bool(pick[7]) ? "Yes" : "No"
            };
        }

        /// <summary>Reads what changed since the last sync (everything when full) and writes the encrypted viewer.</summary>
        public SyncResult Sync(TallyCompany company, string key, bool full)
        {
            string dir = Path.Combine(dataDir, company.Key);
            Directory.CreateDirectory(dir);
            string statePath = Path.Combine(dir, "state.txt"), mastersPath = Path.Combine(dir, "masters.json.gz");
            string storePath = Path.Combine(dir, "vouchers.json.gz"), viewerPath = Path.Combine(dir, "viewer.html");
            // With full, the saved state is ignored: every saved id reads as null and MaxAlter
            // parses to 0.
            Dictionary<string, string> state = full ? new Dictionary<string, string>() : ReadState(statePath);

            string masters;
            // The stored masters are reused only while Tally's master alteration id equals the one
            // saved at the last sync.
            if (File.Exists(mastersPath) && State(state, "AltMst") == company.AltMst) masters = TallyKit.ReadGzText(mastersPath);
            else
            {
                Step("Reading masters…");
                masters = ReadMasters(company.Name);
                TallyKit.WriteGzText(mastersPath, masters);
                Log("Read the masters of " + company.Name);
            }

            // A full sync or a missing file starts from an empty store, so the vouchers read below
            // are the whole set.
            Dictionary<long, string> store = !full && File.Exists(storePath) ? TallyKit.ReadVoucherStore(storePath) : new Dictionary<long, string>();
            // A missing or unreadable MaxAlter leaves 0, which asks Tally for every voucher.
            long maxAlter; long.TryParse(State(state, "MaxAlter"), out maxAlter);
            // A bound saved without its store would skip vouchers that are no longer held, so it
            // is reset to 0.
            if (!File.Exists(storePath)) maxAlter = 0;
            // Vouchers are read again only when the store is missing or Tally's voucher alteration
            // id has moved since the last sync.
            if (!File.Exists(storePath) || State(state, "AltVch") != company.AltVch)
            {
                Step("Reading vouchers…");
                string vch = Report("ZltVouchers", "ZltV",
                    Collection("ZltVchColl", "Voucher", "ZltAfter") + "<SYSTEM TYPE=\"Formulae\" NAME=\"ZltAfter\">" + Esc("$AlterID > " + maxAlter) + "</SYSTEM>" +
                    Part("ZltV", "V", "ZltVchColl", "ZltA,ZltI", "$MasterID", "$AlterID", "$Date", "$VoucherTypeName", "$VoucherNumber", "$PartyLedgerName", "$Narration", "$Reference", "$IsCancelled", "$IsOptional", "$IsPostDated", "$IsInvoice") +
                    Part("ZltA", "A", "AllLedgerEntries", "ZltB", "$LedgerName", "$Amount", "$$IsDr:$Amount", "$IsDeemedPositive") +
                    Part("ZltB", "B", "BillAllocations", null, "$Name", "$BillType", "$Amount", "$BillCreditPeriod", "$$IsDr:$Amount") +
                    Part("ZltI", "I", "AllInventoryEntries", null, "$StockItemName", "$ActualQty", "$Rate", "$Amount", "$IsDeemedPositive", "$BilledQty"));
                long top;
                // top comes back from BuildVouchers and is used below to raise the saved bound.
                Dictionary<long, string> fresh = TallyKit.BuildVouchers(TallyKit.ParseRows(Post(Envelope("Data", "ZltVouchers", company.Name, vch))), out top);
                // An altered voucher overwrites its earlier copy under the same id; new ids are
                // added.
                foreach (KeyValuePair<long, string> kv in fresh) store[kv.Key] = kv.Value;
                // The bound only grows, so a reply with no vouchers keeps the previous one.
                if (top > maxAlter) maxAlter = top;
                // Vouchers deleted in Tally are the stored ids that Tally no longer has.
                string ids = Report("ZltVoucherIds", "ZltM", Collection("ZltAllVch", "Voucher", null) + Part("ZltM", "M", "ZltAllVch", null, "$MasterID"));
                HashSet<long> still = TallyKit.IdSet(TallyKit.ParseRows(Post(Envelope("Data", "ZltVoucherIds", company.Name, ids))));
                int gone = 0;
                // The keys are copied first because removing from a Dictionary while enumerating
                // it throws.
                foreach (long id in new List<long>(store.Keys)) if (!still.Contains(id)) { store.Remove(id); gone++; }
                TallyKit.WriteVoucherStore(storePath, store);
                Log("Read " + fresh.Count + " new or altered vouchers of " + company.Name + ", removed " + gone);
            }

            Step("Building the report…");
            // UTC in ISO form with a literal Z; Theme.Ago reads this value back.
            string synced = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            string from = "", to = "";
            foreach (string v in store.Values)
            {
                // A stored voucher starts [id,alterId,"YYYYMMDD",…
                int c2 = v.IndexOf(',', v.IndexOf(',') + 1);
                // The date sits after the opening quote that follows the second comma. For a value
                // starting [7,9," the first comma is at 2, c2 is 4 and the eight digits are at 6
                // to 13. The length check requires the closing quote at c2 + 10 to exist.
                string d = c2 > 0 && v.Length > c2 + 10 ? v.Substring(c2 + 2, 8) : "";
                // Anything that is not all digits is skipped rather than widening the range.
                long dn; if (!long.TryParse(d, out dn)) continue;
                // Fixed-width YYYYMMDD text sorts like the dates, so an ordinal compare suffices.
                // An empty store leaves both from and to as "".
                if (from == "" || string.CompareOrdinal(d, from) < 0) from = d;
                if (string.CompareOrdinal(d, to) > 0) to = d;
            }
            string head = "{\"company\":" + TallyKit.Js(company.Name) + ",\"booksFrom\":" + TallyKit.Js(company.BooksFrom) +
                ",\"from\":" + TallyKit.Js(from) + ",\"to\":" + TallyKit.Js(to) + ",\"synced\":" + TallyKit.Js(synced) + "}";
            TallyKit.BuildViewer(templatePath, viewerPath, head, masters, store, key);
            // State is written last, after the viewer, so a failure anywhere earlier leaves the
            // old ids and the next sync repeats the reads. The ids saved are those read before the
            // sync began, so changes made in Tally meanwhile show as a mismatch next time.
            File.WriteAllText(statePath, "AltVch=" + company.AltVch + "\nAltMst=" + company.AltMst + "\nMaxAlter=" + maxAlter + "\n");
            return new SyncResult { Company = company.Name, Key = company.Key, ViewerPath = viewerPath, Vouchers = store.Count, SyncedAt = synced };
        }

        string ReadMasters(string company)
        {
            // One report with three top parts, groups, ledgers (each exploding into its opening
            // bills as O rows) and stock items, returns every row in one list tagged by kind.
            string tdl = Report("ZltMasters", "ZltG,ZltL,ZltS",
                Collection("ZltGroupColl", "Group", null) + Collection("ZltLedgerColl", "Ledger", null) + Collection("ZltItemColl", "StockItem", null) +
                Part("ZltG", "G", "ZltGroupColl", null, "$Name", "$Parent") +
                Part("ZltL", "L", "ZltLedgerColl", "ZltO", "$Name", "$Parent", "$OpeningBalance", "$$IsDr:$OpeningBalance") +
                Part("ZltO", "O", "BillAllocations", null, "$Name", "$BillDate", "$OpeningBalance", "$$IsDr:$OpeningBalance") +
                Part("ZltS", "S", "ZltItemColl", null, "$Name", "$BaseUnits", "$OpeningBalance", "$OpeningValue"));
            List<string[]> rows = TallyKit.ParseRows(Post(Envelope("Data", "ZltMasters", company, tdl)));
            // Columns 3 and 4 of L and O rows are the opening balance and its $$IsDr flag, which
            // FixSign uses together.
            TallyKit.FixSign(rows, "L", 3, 4);
            TallyKit.FixSign(rows, "O", 3, 4);
            // Collection exports return Tally's own object XML with every native field, read by
            // MasterDetailsJson for the detail views.
            string ledgers = Post(Envelope("Collection", "ZltLedgerObjs", company, Collection("ZltLedgerObjs", "Ledger", null)));
            string items = Post(Envelope("Collection", "ZltItemObjs", company, Collection("ZltItemObjs", "StockItem", null)));
            return "{\"groups\":" + TallyKit.RowsJson(rows, "G", "ss") +
                ",\"ledgers\":" + TallyKit.RowsJson(rows, "L", "ssn") +
                ",\"bills\":" + TallyKit.ChildRowsJson(rows, "L", "O", "sdn") +
                ",\"items\":" + TallyKit.RowsJson(rows, "S", "ssaa") +
                ",\"ledgerDetails\":" + TallyKit.MasterDetailsJson(ledgers, "LEDGER") +
                ",\"itemDetails\":" + TallyKit.MasterDetailsJson(items, "STOCKITEM") + "}";
        }

        /// <summary>
        /// Lines are key=value split at the first '=', so a value may itself hold '='. Lines with
        /// no key are skipped, and a repeated key keeps its last value. A missing file gives an
        /// empty map.
        /// </summary>
        static Dictionary<string, string> ReadState(string path)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            if (File.Exists(path))
                foreach (string ln in File.ReadAllLines(path)) { int i = ln.IndexOf('='); if (i > 0) d[ln.Substring(0, i)] = ln.Substring(i + 1); }
            return d;
        }
        /// <summary>
        /// A missing key gives null, which never equals a non-null id from Tally and so forces a
        /// reread.
        /// </summary>
        static string State(Dictionary<string, string> d, string k) { string v; return d.TryGetValue(k, out v) ? v : null; }

        // --- the XML requests ---

        /// <summary>Sends one request; Tally's LINEERROR answer becomes a TallyException.</summary>
        string Post(string xml)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://" + host + ":" + port + "/");
            req.Method = "POST";
            req.ContentType = "text/xml; charset=utf-8";
            // With no proxy, the request goes straight to the Tally host instead of through the
            // system's proxy settings.
            req.Proxy = null;
            // Both the connect/response and the stream read wait up to 120 s, since a full voucher
            // export can be large.
            req.Timeout = req.ReadWriteTimeout = 120000;
            string text;
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(xml);
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8, true)) text = sr.ReadToEnd();
            }
            catch (WebException) { throw new TallyException("Tally is not running, or its port " + port + " is off. Start TallyPrime with its XML port on."); }
            int e = text.IndexOf("<LINEERROR>");
            // 11 is the length of "<LINEERROR>". If the closing tag is missing, IndexOf gives -1,
            // Math.Max turns the negative length into 0, and the message is just "Tally: ".
            if (e >= 0) throw new TallyException("Tally: " + TallyKit.Decode(text.Substring(e + 11, Math.Max(0, text.IndexOf("</LINEERROR>", e) - e - 11))));
            return text;
        }

        /// <summary>An export request: type Data runs the report id, type Collection returns the collection id's objects.</summary>
        static string Envelope(string type, string id, string company, string tdl)
        {
            // SVCURRENTCOMPANY is sent only for a named company; CurrentCompany passes null, so
            // Tally keeps its own current company and ##SVCurrentCompany refers to it. The company
            // name is escaped, while the TDL is inserted as markup.
            return "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>" + type + "</TYPE><ID>" + id + "</ID></HEADER>" +
                "<BODY><DESC><STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>" +
                (company == null ? "" : "<SVCURRENTCOMPANY>" + Esc(company) + "</SVCURRENTCOMPANY>") +
                "</STATICVARIABLES><TDL><TDLMESSAGE>" + tdl + "</TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>";
        }

        static string Report(string id, string parts, string body)
        {
            // parts is a comma-separated list placed as is in the form, so several top parts run
            // in order in one report.
            return "<REPORT NAME=\"" + id + "\"><FORMS>" + id + "</FORMS></REPORT><FORM NAME=\"" + id + "\"><PARTS>" + parts + "</PARTS></FORM>" + body;
        }

        static string Collection(string name, string type, string filter)
        {
            // A filter names a Formulae system entry that the caller must add to the same TDL
            // message; NATIVEMETHOD * makes every native field available to formulas.
            return "<COLLECTION NAME=\"" + name + "\"><TYPE>" + type + "</TYPE>" + (filter == null ? "" : "<FILTER>" + filter + "</FILTER>") +
                "<NATIVEMETHOD>*</NATIVEMETHOD></COLLECTION>";
        }

        /// <summary>A part whose line repeats over a collection and exports as &lt;FT&gt;kind&lt;/FT&gt;&lt;F1&gt;…&lt;/F1&gt;…; explode names the child parts.</summary>
        static string Part(string name, string kind, string repeat, string explode, params string[] fields)
        {
            StringBuilder sb = new StringBuilder();
            // Line, fields and part share the part's name as a prefix so several parts can sit in
            // one TDL message. Part("ZltG", "G", …, "$Name", "$Parent") gives line ZltG with
            // fields ZltGFT, ZltGF1 and ZltGF2, exported as <FT>, <F1> and <F2>.
            sb.Append("<PART NAME=\"").Append(name).Append("\"><LINES>").Append(name).Append("</LINES><REPEAT>").Append(name).Append(" : ").Append(repeat)
              .Append("</REPEAT><SCROLLED>Vertical</SCROLLED></PART><LINE NAME=\"").Append(name).Append("\"><FIELDS>").Append(name).Append("FT");
            for (int i = 1; i <= fields.Length; i++) sb.Append(",").Append(name).Append("F").Append(i);
            sb.Append("</FIELDS>");
            if (explode != null) foreach (string p in explode.Split(',')) sb.Append("<EXPLODE>").Append(p).Append("</EXPLODE>");
            // The kind is quoted so TDL treats it as a string literal; it becomes each row's first
            // column.
            sb.Append("</LINE>").Append(Field(name + "FT", "FT", "\"" + kind + "\""));
            for (int i = 0; i < fields.Length; i++) sb.Append(Field(name + "F" + (i + 1), "F" + (i + 1), fields[i]));
            return sb.ToString();
        }

        static string Field(string name, string tag, string set)
        {
            // The formula is escaped because formulas such as "$AlterID > n" would otherwise break
            // the XML; the tag value is a quoted TDL string.
            return "<FIELD NAME=\"" + name + "\"><SET>" + Esc(set) + "</SET><XMLTAG>\"" + tag + "\"</XMLTAG></FIELD>";
        }

        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, " and ' with XML entities.
        /// </summary>
        static string Esc(string s) { return SecurityElement.Escape(s); }
    }
}
