using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.IO.Compression;

/// <summary>
/// UI-free logic for the connector: parsing Tally exports, shaping JSON for the viewer, and storing,
/// compressing and encrypting the published data.
/// </summary>
public static class TallyKit
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Group 1 matches a self-closing tag such as &lt;F3/&gt;, and groups 2 and 3 match a paired
    /// tag and its text. The \2 backreference makes the closing tag match its own opening tag, so
    /// &lt;F3&gt;x&lt;/F30&gt; is not taken as one field.
    /// </summary>
    static readonly Regex TagRx = new Regex(@"<(F[T0-9]{1,2})\s*/>|<(F[T0-9]{1,2})>(.*?)</\2>", RegexOptions.Compiled | RegexOptions.Singleline);
    static readonly Regex EntRx = new Regex("&(#x?[0-9A-Fa-f]+|amp|lt|gt|quot|apos);", RegexOptions.Compiled);
    static readonly Regex BadCharRef = new Regex(@"&#(x[0-9A-Fa-f]+|\d+);", RegexOptions.Compiled);

    /// <summary>
    /// Undo the XML escaping in Tally export text, then drop whatever is still a control character
    /// other than tab, CR and LF. Character references to &amp;#4; (Tally's marker) and other control
    /// characters illegal in XML are dropped rather than decoded.
    /// </summary>
    public static string Decode(string s)
    {
        // A null input and an empty input both come back as an empty string, so callers never
        // receive null.
        if (string.IsNullOrEmpty(s)) return string.Empty;
        if (s.IndexOf('&') >= 0)
            s = EntRx.Replace(s, m =>
            {
                string name = m.Groups[1].Value;
                switch (name)
                {
                    case "amp": return "&";
                    case "lt": return "<";
                    case "gt": return ">";
                    case "quot": return "\"";
                    case "apos": return "'";
                }
                int cp;
                try
                {
                    // Numeric references with very many digits overflow Convert or int.Parse; the
                    // catch below turns that into a dropped reference.
                    cp = name.StartsWith("#x") || name.StartsWith("#X")
                        ? Convert.ToInt32(name.Substring(2), 16)
                        : int.Parse(name.Substring(1), Inv);
                }
                catch { return string.Empty; }             // malformed numeric ref - drop, never throw
                if (cp == 4) return string.Empty;          // Tally's marker - not real content
                if (cp < 32 && cp != 9 && cp != 10 && cp != 13) return string.Empty; // other illegal XML chars
                try { return char.ConvertFromUtf32(cp); }
                catch { return string.Empty; }             // out of Unicode range / lone surrogate - drop
            });
        // This second pass removes raw control characters that were never escaped. Tab, CR and LF
        // are kept, the same set the reference filter above keeps.
        StringBuilder sb = new StringBuilder(s.Length);
        foreach (char c in s)
            if (c >= 32 || c == '\n' || c == '\r' || c == '\t') sb.Append(c);
        // Surrounding whitespace is trimmed, so a field that holds only spaces decodes to an empty
        // string.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Parse the record stream into rows: each &lt;FT&gt; tag starts a new row (its value in slot 0),
    /// and the following &lt;Fn&gt; tags fill field n of that row.
    /// </summary>
    public static List<string[]> ParseRows(string xml)
    {
        List<string[]> rows = new List<string[]>();
        string[] cur = null;
        foreach (Match m in TagRx.Matches(xml))
        {
            string tag = m.Groups[1].Success && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value
                       : m.Groups[2].Value;            // <Fn/> -> empty field
            string val = m.Groups[3].Success ? Decode(m.Groups[3].Value) : string.Empty;
            if (tag == "FT")
            {
                // Every row has 40 slots, all pre-filled with empty strings. Tags F1..F39 are
                // stored; F40 and above are ignored by the bound check below.
                cur = new string[40];
                for (int i = 0; i < cur.Length; i++) cur[i] = string.Empty;
                cur[0] = val; rows.Add(cur);
            }
            else if (cur != null)
            {
                int n;
                if (int.TryParse(tag.Substring(1), out n) && n > 0 && n < cur.Length) cur[n] = val;
            }
        }
        return rows;
    }

    /// <summary>
    /// Amount/balance parsing: "(-)" or a leading minus negates, a Dr suffix makes the value negative
    /// and a Cr suffix positive. Only the first numeric run is read.
    /// </summary>
    public static double Num(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        s = s.Trim();

        bool neg = false;
        // "(-)" is Tally's written minus. It is removed here so it cannot stop the digit scan; for
        // example "(-)1,200.00" gives -1200.
        if (s.IndexOf("(-)") >= 0) { neg = true; s = s.Replace("(-)", string.Empty); }
        string lo = s.ToLowerInvariant();
        // The Dr/Cr suffix is read before the scan and overrides any minus sign. For example "-5
        // Cr" gives 5 and "1,234.50 Dr" gives -1234.5.
        bool dr = lo.EndsWith("dr"), cr = lo.EndsWith("cr");

        // Numeric part = first run of digits/dot/comma-separators, stopping at the currency tokens,
        // Tally's "/unit" suffix and any "=" formula marker.
        StringBuilder num = new StringBuilder();
        bool started = false;
        foreach (char c in s)
        {
            // Every dot is appended. A run such as "1.2.3" then fails TryParse, and the method
            // returns 0.
            if (char.IsDigit(c) || c == '.') { num.Append(c); started = true; continue; }
            // A minus sign counts only before the first digit. A hyphen later in the text does not
            // change the sign.
            if (c == '-' && !started) { neg = !neg; continue; }
            if (c == ',') continue;
            // Only the first number is read. In "2,500.00 Nos = 5 Box" the scan stops at the space
            // after 2,500.00.
            if (started && (c == ' ' || char.IsLetter(c) || c == '/' || c == '=')) break;
        }
        double v;
        if (!double.TryParse(num.ToString(), NumberStyles.Float, Inv, out v)) return 0;
        if (neg) v = -v;
        if (dr) v = -Math.Abs(v);
        if (cr) v = Math.Abs(v);
        return v;
    }

    /// <summary>Amount in the app's sign convention (debit negative, credit positive). An explicit debit flag
    /// decides first; otherwise a negative amount stays negative; otherwise the deemed-positive flag decides.</summary>
    public static double Signed(string raw, string isDebit, string deemedPos)
    {
        double n = Num(raw); double m = Math.Abs(n);
        // An explicit debit flag fixes the sign by itself: "Yes" always gives a negative result
        // and any other non-empty value a positive one, whatever sign the raw text had.
        if (!string.IsNullOrEmpty(isDebit)) return Bool(isDebit) ? -m : m;
        if (n < 0) return n;                 // explicit Dr/minus
        if (!string.IsNullOrEmpty(deemedPos)) return Bool(deemedPos) ? -m : m;
        return n;
    }

    /// <summary>Normalise every row of one kind to the app's sign convention using that row's own debit
    /// flag column.</summary>
    public static void FixSign(List<string[]> rows, string kind, int amtCol, int debitCol)
    {
        // The amount column is rewritten in place as a NumStr string, so later readers of the row
        // get the normalised value.
        foreach (string[] r in rows) if (r[0] == kind) r[amtCol] = NumStr(Signed(r[amtCol], r[debitCol], string.Empty));
    }

    public static string NumStr(double v)
    {
        // Rounding happens before the zero test, so tiny residues such as -0.00001 print as "0"
        // and never as "-0".
        v = Math.Round(v, 4);
        if (v == 0) return "0";
        return v.ToString("0.####", Inv);
    }

    public static bool Bool(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        s = s.Trim().ToLowerInvariant();
        return s == "yes" || s == "true" || s == "1";
    }

    private static readonly string[] Months = { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };

    /// <summary>
    /// Normalise any export date format to YYYYMMDD, so period filters can compare date strings.
    /// A value in none of the known shapes returns empty so the caller can flag it instead of guessing.
    /// </summary>
    public static string Date(string s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        s = s.Trim();
        Match m;
        // An eight-digit value is returned as it is, without checking the month or day.
        m = Regex.Match(s, @"^(\d{4})(\d{2})(\d{2})$");                   // YYYYMMDD
        if (m.Success) return s;
        // The ISO form is tested before the DD-MM form, so "2024-04-01" is read as year 2024 and
        // not as a day.
        m = Regex.Match(s, @"^(\d{4})-(\d{1,2})-(\d{1,2})");               // YYYY-MM-DD
        if (m.Success) return Ymd(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
        // The month is matched on its first three letters, so "1-April-2024" and "01 Apr 24" both
        // give 20240401. An unknown month name falls through to the checks below.
        m = Regex.Match(s, @"^(\d{1,2})[-/ .]([A-Za-z]{3})[A-Za-z]*[-/ .,]*(\d{2,4})");  // DD-Mon-YY
        if (m.Success)
        {
            int mo = Array.IndexOf(Months, m.Groups[2].Value.ToLowerInvariant()) + 1;
            if (mo > 0) return Ymd(Year(m.Groups[3].Value), mo, int.Parse(m.Groups[1].Value));
        }
        // The numeric form is always read day-first. For example "03/04/2024" gives 20240403.
        m = Regex.Match(s, @"^(\d{1,2})[-/.](\d{1,2})[-/.](\d{2,4})");     // DD-MM-YY (Indian)
        if (m.Success) return Ymd(Year(m.Groups[3].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[1].Value));
        return string.Empty;                                              // unrecognised - flag, do not guess
    }

    /// <summary>
    /// Two-digit years are always placed in the 2000s, so "99" becomes 2099.
    /// </summary>
    private static int Year(string y) { int v = int.Parse(y); return v < 100 ? 2000 + v : v; }
    private static string Ymd(int y, int mo, int d) { return y.ToString("0000") + mo.ToString("00") + d.ToString("00"); }

    /// <summary>JSON string encode (RFC 8259) - used for everything embedded in viewer.html.</summary>
    public static string Js(string s)
    {
        if (s == null) s = string.Empty;
        StringBuilder sb = new StringBuilder(s.Length + 2);
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                // CR is dropped instead of escaped, so CRLF line breaks reach the viewer as a
                // single \n.
                case '\r': break;
                case '\t': sb.Append("\\t"); break;
                case '<': sb.Append("\\u003c"); break;   // keeps </script> out of the template
                case '>': sb.Append("\\u003e"); break;
                case '&': sb.Append("\\u0026"); break;
                default:
                    if (c < 32) sb.AppendFormat("\\u{0:x4}", (int)c);
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>The unit embedded in a quantity string - the part after the leading number,
    /// i.e. " 2,500.00 Nos" -> "Nos".</summary>
    private static string Unit(string rawQty)
    {
        if (string.IsNullOrEmpty(rawQty)) return string.Empty;
        // The unit is the first token after the leading number that does not start with a digit or
        // "=". For example "2,500.00 Nos = 5 Box" gives "Nos".
        Match m = Regex.Match(rawQty, @"[-\d.,]+\s*([^\s=\d][^\s=]*)");
        return m.Success ? m.Groups[1].Value : string.Empty;
    }

    /// <summary>Build the per-voucher JSON fragments. Returns a map keyed by the Tally voucher MASTERID,
    /// so the viewer can upsert by ID; maxAlter receives the highest AlterID seen.</summary>
    public static Dictionary<long, string> BuildVouchers(List<string[]> rows, out long maxAlter)
    {
        Dictionary<long, string> d = new Dictionary<long, string>();
        maxAlter = 0;
        int i = 0;
        while (i < rows.Count)
        {
            string[] v = rows[i];
            if (v[0] != "V") { i++; continue; }
            i++;
            // An ID that fails to parse becomes 0. The voucher is then left out at the final store
            // step, but its AlterID still counts toward maxAlter.
            long masterId; long.TryParse(v[1], out masterId);
            long alterId; long.TryParse(v[2], out alterId);             // Tally's own AlterID
            if (alterId > maxAlter) maxAlter = alterId;

            // Four voucher flags packed into one bitmask.
            int flags = (Bool(v[9]) ? 1 : 0) | (Bool(v[10]) ? 2 : 0) | (Bool(v[11]) ? 4 : 0)
                      | (Bool(v[12]) ? 8 : 0);
            List<string> ledgers = new List<string>(); List<double> amounts = new List<double>(); List<List<string[]>> bills = new List<List<string[]>>();
            StringBuilder inv = new StringBuilder();
            while (i < rows.Count && rows[i][0] != "V")
            {
                string[] r = rows[i];
                // A bill leg before any ledger entry has no owner and is ignored. The bill list
                // stays index-aligned with ledgers and amounts, one list per ledger leg.
                if (r[0] == "A") { ledgers.Add(r[1]); amounts.Add(Signed(r[2], r[3], r[4])); bills.Add(new List<string[]>()); }
                else if (r[0] == "B" && ledgers.Count > 0) bills[bills.Count - 1].Add(r);   // bill leg under the last ledger entry
                else if (r[0] == "I")
                {
                    // Inventory tuple layout: [item, three magnitudes from fields 2-4, flag,
                    // unit]. The three numbers are stored as absolute values with no sign.
                    if (inv.Length > 0) inv.Append(",");
                    inv.Append("[").Append(Js(r[1])).Append(",").Append(NumStr(Math.Abs(Num(r[2])))).Append(",")
                       .Append(NumStr(Math.Abs(Num(r[3])))).Append(",").Append(NumStr(Math.Abs(Num(r[4])))).Append(",")
                       .Append(Bool(r[5]) ? "1" : "0").Append(",").Append(Js(Unit(r[6]))).Append("]");
                }
                i++;
            }
            // When the legs do not net to zero, the last leg whose amount equals half the imbalance
            // carries the wrong sign - flip it, and its bill legs with it.
            double total = 0; foreach (double a in amounts) total += a;
            bool[] flip = new bool[ledgers.Count];            // tracks legs whose amount was negated
            // Worked example: legs +500 and +500 total 1000, and half of that is 500. The last leg
            // equal to 500 is flipped to -500, and the voucher then nets to 0. Only one leg is
            // ever flipped.
            if (Math.Abs(total) > 0.005)
                for (int li = ledgers.Count - 1; li >= 0; li--)
                    if (Math.Abs(amounts[li] - total / 2) < 0.005 && Math.Abs(amounts[li]) > 0.0001)
                    { amounts[li] = -amounts[li]; flip[li] = true; break; }
            StringBuilder legs = new StringBuilder();         // [ledger,amount,[bill legs under that party]]
            for (int k = 0; k < ledgers.Count; k++)
            {
                if (k > 0) legs.Append(",");
                legs.Append("[").Append(Js(ledgers[k])).Append(",").Append(NumStr(amounts[k])).Append(",[");
                bool bf = true;
                // A bill leg gets its sign from its own debit flag. It is then negated again if
                // its ledger leg was flipped above, so bills keep agreeing with their ledger
                // amount.
                foreach (string[] br in bills[k]) { double a = Signed(br[3], br[5], string.Empty); if (flip[k]) a = -a; if (!bf) legs.Append(","); bf = false; legs.Append("[").Append(Js(br[1])).Append(",").Append(Js(br[2])).Append(",").Append(NumStr(a)).Append(",").Append(Js(br[4])).Append("]"); }
                legs.Append("]]");
            }
            StringBuilder vo = new StringBuilder();
            // Voucher tuple layout: [id, alterId, date, fields 4-8, flags, ledger legs,
            // inventory]. The voucher store reads the id back from the text between the "[" and
            // the first comma.
            vo.Append("[").Append(masterId).Append(",").Append(alterId).Append(",").Append(Js(Date(v[3]))).Append(",")
              .Append(Js(v[4])).Append(",").Append(Js(v[5])).Append(",").Append(Js(v[6])).Append(",")
              .Append(Js(v[7])).Append(",").Append(Js(v[8])).Append(",").Append(flags).Append(",")
              .Append("[").Append(legs).Append("],[").Append(inv).Append("]]");
            // A repeated ID overwrites the earlier fragment, so the last occurrence in the stream
            // wins.
            if (masterId > 0) d[masterId] = vo.ToString();          // key by Tally's own voucher id
        }
        return d;
    }

    /// <summary>The set of Tally MASTERIDs in a rows stream - to detect deletions/renames.</summary>
    public static HashSet<long> IdSet(List<string[]> rows)
    {
        HashSet<long> s = new HashSet<long>();
        // Only "M" rows count toward the set. A row whose ID does not parse is left out.
        foreach (string[] r in rows) { long id; if (r[0] == "M" && long.TryParse(r[1], out id)) s.Add(id); }
        return s;
    }

    /// <summary>
    /// Re-shape the rows of one kind into a JSON array of tuples, dropping the field numbers.
    /// spec: one char per column - s=string d=date n=signed number a=absolute b=bool.
    /// </summary>
    public static string RowsJson(List<string[]> rows, string kind, string spec)
    {
        StringBuilder sb = new StringBuilder("[");
        bool first = true;
        foreach (string[] r in rows)
        {
            if (r[0] != kind) continue;
            if (!first) sb.Append(",");
            first = false;
            sb.Append("[");
            // spec can be at most 39 characters long, because columns are read from r[1] up to
            // r[39].
            for (int i = 0; i < spec.Length; i++)
            {
                if (i > 0) sb.Append(",");
                string val = r[i + 1];
                switch (spec[i])
                {
                    case 'n': sb.Append(NumStr(Num(val))); break;      // signed
                    case 'a': sb.Append(NumStr(Math.Abs(Num(val)))); break;   // magnitude only
                    case 'b': sb.Append(Bool(val) ? "1" : "0"); break;
                    case 'd': sb.Append(Js(Date(val))); break;
                    default: sb.Append(Js(val)); break;
                }
            }
            sb.Append("]");
        }
        sb.Append("]");
        return sb.ToString();
    }

    /// <summary>
    /// Rows of a child kind as JSON tuples, each prefixed with the identity (field 1) of the nearest
    /// preceding parent row.
    /// </summary>
    public static string ChildRowsJson(List<string[]> rows, string parentKind, string childKind, string spec)
    {
        StringBuilder sb = new StringBuilder("[");
        bool first = true; string key = string.Empty;
        foreach (string[] r in rows)
        {
            // A child row that appears before any parent row gets an empty parent key.
            if (r[0] == parentKind) { key = r[1]; continue; }
            if (r[0] != childKind) continue;
            if (!first) sb.Append(",");
            first = false;
            sb.Append("[").Append(Js(key));   // first element is the parent's identity
            for (int i = 0; i < spec.Length; i++)
            {
                sb.Append(",");
                string val = r[i + 1];
                switch (spec[i])
                {
                    case 'n': sb.Append(NumStr(Num(val))); break;
                    case 'a': sb.Append(NumStr(Math.Abs(Num(val)))); break;
                    case 'b': sb.Append(Bool(val) ? "1" : "0"); break;
                    case 'd': sb.Append(Js(Date(val))); break;
                    default: sb.Append(Js(val)); break;
                }
            }
            sb.Append("]");
        }
        sb.Append("]");
        return sb.ToString();
    }

    /// <summary>
    /// Tally -> display field names. Anything not listed falls through to the split-words title-caser.
    /// </summary>
    static readonly Dictionary<string, string> Lbl = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        {"PARENT","Under"},{"MAILINGNAME","Mailing Name"},{"ADDRESS","Address"},{"STATE","State"},
        {"LEDSTATENAME","State"},{"COUNTRYNAME","Country"},{"COUNTRYOFRESIDENCE","Country"},
        {"PINCODE","Pincode"},{"LEDGERPHONE","Phone"},{"LEDGERMOBILE","Mobile"},{"LEDGERFAX","Fax"},
        {"EMAIL","E-mail"},{"EMAILCC","E-mail CC"},{"WEBSITE","Website"},{"LEDGERCONTACT","Contact Person"},
        {"INCOMETAXNUMBER","PAN / IT No."},{"PARTYGSTIN","GSTIN/UIN"},{"GSTIN","GSTIN/UIN"},
        {"GSTREGISTRATIONTYPE","Registration Type"},{"PLACEOFSUPPLY","Place of Supply"},
        {"APPLICABLEFROM","Applicable From"},{"ISBILLWISEON","Maintain balances bill-by-bill"},
        {"BILLCREDITPERIOD","Default Credit Period"},{"CREDITLIMIT","Credit Limit"},{"OPENINGBALANCE","Opening Balance"},
        {"GSTAPPLICABLE","GST Applicable"},{"TAXTYPE","Type of Duty/Tax"},{"GSTDUTYHEAD","Tax Type"},
        {"RATEOFTAXCALCULATION","Percentage of Calculation"},{"HSNCODE","HSN/SAC"},{"HSN","HSN/SAC"},{"HSNDESCRIPTION","HSN Description"},
        {"SACCODE","SAC"},{"TAXABILITY","Taxability"},{"GSTTYPEOFSUPPLY","Type of Supply"},
        {"GSTNATUREOFTRANSACTION","Nature of Transaction"},{"ISREVERSECHARGEAPPLICABLE","Reverse Charge Applicable"},
        {"ISINELIGIBLEFORITC","Ineligible for ITC"},{"SRCOFGSTDETAILS","Source of GST Details"},
        {"HSNSRCTYPE","HSN Source"},{"GSTRATEINFERAPPLICABILITY","Rate Source"},
        {"BASEUNITS","Units"},
        {"ADDITIONALUNITS","Alternate Units"},{"DENOMINATOR","Conversion (Main)"},{"CONVERSION","Conversion (Alternate)"},
        {"OPENINGRATE","Opening Rate"},{"OPENINGVALUE","Opening Value"},
        {"DESCRIPTION","Description"},{"NARRATION","Notes"},{"CATEGORY","Category"},
        {"COSTINGMETHOD","Costing Method"},{"VALUATIONMETHOD","Market Valuation Method"},
        {"ISBATCHWISEON","Maintain in Batches"},{"ISPERISHABLEON","Track Date of Mfg"},{"HASMFGDATE","Track Date of Mfg"},
        {"ISCOSTCENTRESON","Cost Centres Applicable"},{"AFFECTSSTOCK","Inventory values are affected"},{"ISINTERESTON","Activate Interest Calculation"},
        {"PARTNUMBER","Part No."},{"ALIAS","Alias"},
        {"IFSCODE","IFS Code"},{"BANKNAME","Bank Name"},{"ACCOUNTNUMBER","A/c No."},{"BANKACCHOLDERNAME","A/c Holder Name"},
        {"PAYMENTFAVOURING","Payment Favouring"},{"TRANSACTIONNAME","Transaction Name"},
        {"BRANCHNAME","Branch"},{"SWIFTCODE","SWIFT Code"},
        {"TDSDEDUCTEETYPE","Deductee Type"},{"TDSAPPLICABLE","TDS Applicable"},{"ISTDSAPPLICABLE","TDS Applicable"},
        {"TCSAPPLICABLE","TCS Applicable"},{"NATUREOFPAYMENT","Nature of Payment"},
        {"ISGSTAPPLICABLE","GST Applicable"},
        {"VATDEALERTYPE","VAT Dealer Type"},{"MRPRATE","MRP"},{"RATE","Rate"},{"DATE","Date"},
        {"GSTRATE","Rate (%)"},{"GSTRATEDUTYHEAD","Duty Head"},{"GSTRATEVALUATIONTYPE","Valuation Type"},
        {"CESSVALUATIONTYPE","Cess Valuation"},{"ISNONGSTGOODS","Non-GST Goods"},{"ISEXEMPTED","Exempted"},
        {"OPENINGBALANCEQTY","Opening Quantity"},
        {"GSTREGISTRATIONNUMBER","GSTIN/UIN"},
        {"ISOTHTERRITORYASSESSEE","Other Territory Assessee"},
        {"CONSIDERPURCHASEFOREXPORT","Purchase for Export"},
        {"ISTRANSPORTER","Is Transporter"},{"TRANSPORTERID","Transporter ID"},
        {"ISECOMMOPERATOR","E-Commerce Operator"},
        {"PRIORSTATENAME","State (prior)"},
        {"ISCOMMONPARTY","Common Party"},
        {"GSTTYPE","GST Type"},
        {"LEDGERFBTCATEGORY","FBT Category"},{"USEFORVAT","Use for VAT"}
    };

    /// <summary>Section names for Tally's list tags. Falls back to title-casing.</summary>
    static readonly Dictionary<string, string> Sec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        {"LEDGSTREGDETAILS","GST Registration"},{"GSTDETAILS","GST Details"},{"STATEWISEDETAILS","GST Details"},
        {"RATEDETAILS","GST Rates"},{"LEDMAILINGDETAILS","Mailing Details"},{"ADDRESS","Mailing Details"},
        {"PAYMENTDETAILS","Bank Details"},{"BANKDETAILS","Bank Details"},{"HSNDETAILS","HSN/SAC Details"},
        {"MRPDETAILS","MRP Details"},{"MRPRATEDETAILS","MRP Details"},{"STANDARDCOSTLIST","Standard Cost"},
        {"STANDARDPRICELIST","Standard Selling Price"},
        {"BATCHALLOCATIONS","Opening Batches"},{"TDSCATEGORYDETAILS","TDS Details"},
        {"LANGUAGENAME","Name"},{"NAME","Name"},
        {"BILLALLOCATIONS","Opening Bills"},
        {"FULLPRICELIST","Price List"},{"COMPONENTLIST","Components (BOM)"},
        {"CONTACTDETAILS","Contact Details"}
    };

    /// <summary>Tags that are always noise in the export regardless of value.</summary>
    static readonly HashSet<string> Skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "GUID","ALTERID","MASTERID","ASORIGINAL","RESERVEDNAME","SORTPOSITION","OBJVIEW","ALTEREDON",
        "ENTEREDBY","ALTEREDBY","NAME","LANGUAGEID","OLDAUDITENTRYIDS","AUDITENTRIES","VOUCHERID",
        "UPDATEDDATETIME","ISDELETED","ISSECURITYONWHENENTERED","ALTEREDBYDATE","CREATEDDATE","CREATEDBY",
        "BEHAVEASDUTY","ISUPDATINGTARGETID","CURRENCYNAME","ISINTERESTINCLLASTDAY","ISCOSTTRACKINGON",
        "GSTTAXRATE","COUNTRYCODE"
    };

    /// <summary>Dictionary words used to split an unmapped upper-case tag (eg MULTISECONDARYUNITS)
    /// into readable title-cased words.</summary>
    static readonly string[] Words = {
        "applicable","registration","details","address","mailing","opening","balance","credit","period","limit",
        "number","contact","category","nature","payment","valuation","calculation","percentage","method","transaction","transport","reverse","charge",
        "eligible","ineligible","source","description","standard","selling","price","cost","costing","batch",
        "batches","manufacturing","interest","account","accounts","condensed","inventory","affects","affect","maintain","default","alternate",
        "additional","conversion","deductee","deductor","exempted","exempt","territory","supply","state","country",
        "pincode","mobile","phone","email","website","ledger","stock","group","item","items","units","unit","type","rate",
        "rates","duty","head","name","bill","wise","with","from","date","party",
        "tax","gst","tds","tcs","vat","hsn","sac","cess","mrp","bank","use","for",
        "is","on","of","in","as","to","the","no","id","code","list","value","values",
        "quantity","qty","part","alias","notes","godown","order","fbt","common","prior","other","goods","non",
        "services","service","print","show","set","alter","enable","allow","track","date","place","nett","gross"
    };

    static string Pretty(string tag)
    {
        // The ".LIST" suffix is removed before the lookup, so "ADDRESS.LIST" and "ADDRESS" share
        // one label.
        string k = tag.EndsWith(".LIST") ? tag.Substring(0, tag.Length - 5) : tag;
        string v;
        if (Lbl.TryGetValue(k, out v)) return v;

        // Unmapped tag - split the unseparated uppercase word into readable words
        // rather than a single title-cased blob.
        string lower = k.ToLowerInvariant();
        List<string> parts = new List<string>();
        // Greedy longest match from the left. For example "BATCHNAME" becomes "Batch Name" and
        // "TDSRATE" becomes "TDS Rate".
        for (int i = 0; i < lower.Length; )
        {
            string m = null;                                   // longest dictionary word that fits here
            foreach (string w in Words)
                if (w.Length > (m == null ? 0 : m.Length) && string.CompareOrdinal(lower, i, w, 0, w.Length) == 0) m = w;
            if (m == null)
            {
                // Letters that fit no dictionary word are collected up to the point where one does
                // start, and become a word of their own.
                int j = i + 1;                                  // scan to the next word boundary
                for (; j < lower.Length; j++)
                {
                    bool starts = false;
                    foreach (string w in Words) if (string.CompareOrdinal(lower, j, w, 0, w.Length) == 0) { starts = true; break; }
                    if (starts) break;
                }
                m = lower.Substring(i, j - i);
            }
            parts.Add(m); i += m.Length;
        }
        StringBuilder sb = new StringBuilder();
        foreach (string p in parts)
        {
            if (sb.Length > 0) sb.Append(' ');
            if (p == "gst" || p == "tds" || p == "tcs" || p == "vat" || p == "hsn" || p == "sac" || p == "mrp" || p == "fbt" || p == "id")
                sb.Append(p.ToUpperInvariant());
            else sb.Append(char.ToUpperInvariant(p[0])).Append(p.Substring(1));
        }
        return sb.ToString();
    }

    static string SecName(string listTag)
    {
        string k = listTag.EndsWith(".LIST") ? listTag.Substring(0, listTag.Length - 5) : listTag;
        string v;
        return Sec.TryGetValue(k, out v) ? v : Pretty(k);
    }

    static bool Noise(string val)
    {
        if (string.IsNullOrEmpty(val)) return true;
        string t = val.Trim();
        if (t.Length == 0 || t == "No" || t == "Not Applicable" || t == "\u0004 Not Applicable" || t == "Unknown" || t == "Primary" || t == "\u0004 Primary") return true;
        double zn;
        // Any value that reads as zero, "0.00" or "0,000" included, is treated as empty and
        // hidden.
        if (double.TryParse(t.Replace(",", string.Empty), NumberStyles.Float, Inv, out zn) && zn == 0) return true;
        return false;
    }

    /// <summary>Display formatting: opening balance / credit limit / opening value in Indian grouping
    /// (balances with Dr/Cr), eight-digit dates as DD-MM-YYYY.</summary>
    static string FmtVal(string tag, string v)
    {
        if (tag == "OPENINGBALANCE" || tag == "CREDITLIMIT" || tag == "OPENINGVALUE")
            if (!Regex.IsMatch(v, @"[A-Za-z/]"))
            {
                double n = Num(v);
                if (n == 0) return v;
                string num = Indian(Math.Abs(n));
                // A negative value is shown with Dr, matching the sign convention in Signed.
                // Opening value never gets a Dr/Cr suffix.
                return tag == "OPENINGVALUE" ? num : num + (n < 0 ? " Dr" : " Cr");
            }
        if (Regex.IsMatch(v, @"^\d{8}$"))
        {
            string dt = Date(v);
            return dt.Substring(6, 2) + "-" + dt.Substring(4, 2) + "-" + dt.Substring(0, 4);
        }
        return v;
    }

    /// <summary>Indian lakh grouping, eg 999950.00 -> "9,99,950.00", the way Tally displays amounts.</summary>
    public static string Indian(double v)
    {
        // Expects a non-negative value; callers pass Math.Abs. Two decimals are always kept, so
        // the last three characters are ".dd".
        string s = v.ToString("0.00", Inv);
        string intPart = s.Substring(0, s.Length - 3);
        string frac = s.Substring(s.Length - 3);
        if (intPart.Length <= 3) return intPart + frac;
        string last3 = intPart.Substring(intPart.Length - 3);
        string rest = intPart.Substring(0, intPart.Length - 3);
        StringBuilder rb = new StringBuilder();
        for (int i = 0; i < rest.Length; i++)
        {
            // A comma goes before every pair counted from the right of the leading digits. For
            // example 12345678.9 gives "1,23,45,678.90".
            if (i > 0 && (rest.Length - i) % 2 == 0) rb.Append(',');
            rb.Append(rest[i]);
        }
        return rb.ToString() + "," + last3 + frac;
    }

    /// <summary>Named scalar tags inside one element, flattening nested lists; list tags become their own section.</summary>
    static void Walk(XmlElement el, string section, List<string[]> outl, int depth)
    {
        // Nesting deeper than eight levels is silently cut off.
        if (depth > 8) return;
        XmlElement dutyHead = null, rate = null;         // duty head + rate pair, shown as one row
        foreach (XmlNode ch in el.ChildNodes)
        {
            XmlElement c = ch as XmlElement; if (c == null) continue;
            if (c.Name == "GSTRATEDUTYHEAD") dutyHead = c;
            if (c.Name == "GSTRATE") rate = c;
        }
        // The duty head and the rate are shown as one row, such as "IGST Rate" / "18%". Both
        // elements are then skipped in the loop below.
        if (dutyHead != null && rate != null && !Noise(rate.InnerText)) outl.Add(new string[] {section, dutyHead.InnerText.Trim() + " Rate", rate.InnerText.Trim() + "%"});
        foreach (XmlNode ch in el.ChildNodes)
        {
            XmlElement c = ch as XmlElement; if (c == null) continue;
            string tag = c.Name;
            if (c == dutyHead || c == rate) continue;
            if (Skip.Contains(tag) || tag.StartsWith("UDF:") || tag.StartsWith("OLD") || tag.StartsWith("TEMP")) continue;
            bool hasKids = false; foreach (XmlNode cc in c.ChildNodes) if (cc is XmlElement) { hasKids = true; break; }
            if (tag == "LANGUAGENAME.LIST" || tag == "NAME.LIST")   // names after the first are aliases
            {
                // The first NAME is the master's own name, which already serves as the JSON key.
                // Only the names after it are listed as aliases.
                XmlNodeList ns = c.GetElementsByTagName("NAME"); bool first = true;
                foreach (XmlNode nd in ns) { if (first) { first = false; continue; } string al = Decode(nd.InnerText); if (al.Length > 0) outl.Add(new string[] {"General", "Alias", al}); }
                continue;
            }
            // An element with child elements is never shown as a value. A ".LIST" element opens a
            // new section; any other element keeps the current section.
            if (hasKids) { Walk(c, tag.EndsWith(".LIST") ? SecName(tag) : section, outl, depth + 1); continue; }
            string val = Decode(c.InnerText);
            if (Noise(val)) continue;
            outl.Add(new string[] {tag.EndsWith(".LIST") ? SecName(tag) : section, Pretty(tag), FmtVal(tag, val)});
        }
    }

    /// <summary>
    /// Full structured detail for one master element type - every field Tally holds, not the fixed flat table.
    /// Returns {"Name":[["Section","Field","Value"],...],...} for the viewer's drill-down panel.
    /// </summary>
    public static string MasterDetailsJson(string xml, string elementName)
    {
        // Drop character references and raw characters that are illegal in XML before loading.
        xml = BadCharRef.Replace(xml, m =>
        {
            string name = m.Groups[1].Value; int cp;
            // Unlike Decode, a legal reference is kept as it is for XmlDocument to decode. Only
            // control-character references are removed.
            try { cp = name.StartsWith("x") ? Convert.ToInt32(name.Substring(1), 16) : int.Parse(name, Inv); }
            catch { return string.Empty; }
            return (cp < 32 && cp != 9 && cp != 10 && cp != 13) ? string.Empty : m.Value;
        });
        StringBuilder cl = new StringBuilder(xml.Length);
        foreach (char c in xml) if (c >= 32 || c == '\t' || c == '\n' || c == '\r') cl.Append(c);
        xml = cl.ToString();
        XmlDocument doc = new XmlDocument();
        // Character checks are off, so control characters that the filters above did not catch do
        // not stop the load.
        XmlReaderSettings xrs = new XmlReaderSettings { CheckCharacters = false, DtdProcessing = DtdProcessing.Ignore };
        using (StringReader sr = new StringReader(xml)) using (XmlReader xr = XmlReader.Create(sr, xrs)) doc.Load(xr);
        StringBuilder sb = new StringBuilder("{");
        bool first = true;
        HashSet<string> seen = new HashSet<string>();
        foreach (XmlNode n in doc.GetElementsByTagName(elementName))
        {
            XmlElement el = n as XmlElement; if (el == null) continue;
            // Masters with no name, and repeats of a name already seen, are skipped; the first
            // element with a given name wins.
            string nm = Decode(el.GetAttribute("NAME")); if (nm.Length == 0 || !seen.Add(nm)) continue;
            List<string[]> rows = new List<string[]>();
            Walk(el, "General", rows, 0);
            // Fold consecutive same-section address rows into one - Tally encodes multi-line postal addresses as
            // repeated <ADDRESS> tags, which otherwise render as separate rows in the drill-down.
            List<string[]> folded = new List<string[]>();
            foreach (string[] rw in rows)
            {
                // For stock items the same OPENINGBALANCE tag holds a quantity, so only the label
                // is changed here.
                if (elementName == "STOCKITEM" && rw[1] == "Opening Balance") rw[1] = "Opening Quantity";
                string[] prev = folded.Count > 0 ? folded[folded.Count - 1] : null;
                // Only address rows that are next to each other and in the same section are
                // merged. An address that follows other rows starts a new entry.
                if (prev != null && rw[1] == "Address" && prev[1] == "Address" && prev[0] == rw[0])
                { prev[2] = prev[2] + "\n" + rw[2]; continue; }
                folded.Add(rw);
            }
            if (!first) sb.Append(",");
            first = false;
            sb.Append(Js(nm)).Append(":[");
            for (int i = 0; i < folded.Count; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append("[").Append(Js(folded[i][0])).Append(",").Append(Js(folded[i][1])).Append(",")
                  .Append(Js(folded[i][2])).Append("]");
            }
            sb.Append("]");
        }
        sb.Append("}");
        return sb.ToString();
    }

    public static void TrustValidCertificatesOnly()
    {
        ServicePointManager.ServerCertificateValidationCallback =
            delegate(object s, X509Certificate c, X509Chain ch, SslPolicyErrors e) { return e == SslPolicyErrors.None; };
    }

    /// <summary>
    /// Read the per-voucher store (vouchers.json.gz) into a map keyed by the voucher's Tally MASTERID, each value the full
    /// per-voucher JSON fragment as BuildVouchers emits it. One voucher per line.
    /// </summary>
    public static Dictionary<long, string> ReadVoucherStore(string path)
    {
        Dictionary<long, string> d = new Dictionary<long, string>();
        if (!File.Exists(path)) return d;
        using (FileStream fs = File.OpenRead(path))
        using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
        using (StreamReader sr = new StreamReader(gz, new UTF8Encoding(false)))
        {
            string ln;
            while ((ln = sr.ReadLine()) != null)
            {
                // Each stored line begins "[<id>,". The check comma > 1 requires at least one
                // character between "[" and the comma before the ID is parsed.
                if (ln.Length < 3) continue;
                int comma = ln.IndexOf(',');
                long id;
                // A later line with the same ID replaces the earlier one.
                if (comma > 1 && long.TryParse(ln.Substring(1, comma - 1), out id)) d[id] = ln;
            }
        }
        return d;
    }

    /// <summary>
    /// Write the per-voucher store via a temp file then rename, one voucher per line, ordered by voucher ID
    /// for deterministic line positions between publishes.
    /// </summary>
    public static void WriteVoucherStore(string path, Dictionary<long, string> d)
    {
        // IDs are sorted so that each voucher keeps the same line position from one publish to the
        // next.
        List<long> ids = new List<long>(d.Keys); ids.Sort();
        string tmp = path + ".tmp";
        using (FileStream fs = File.Create(tmp))
        using (GZipStream gz = new GZipStream(fs, CompressionLevel.Optimal))
        using (StreamWriter sw = new StreamWriter(gz, new UTF8Encoding(false)))
        {
            // Fragments are separated by '\n' only. They contain no raw newlines, because Js
            // escapes them.
            foreach (long id in ids) { sw.Write(d[id]); sw.Write('\n'); }
        }
        // The data is fully written and the gzip stream closed before the old store is replaced. A
        // failure while writing leaves the previous store untouched.
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
    }

    /// <summary>Write a UTF-8 string as a single gzip blob.</summary>
    public static void WriteGzText(string path, string text)
    {
        using (FileStream fs = File.Create(path))
        using (GZipStream gz = new GZipStream(fs, CompressionLevel.Optimal))
        { var b = new UTF8Encoding(false).GetBytes(text); gz.Write(b, 0, b.Length); }
    }

    /// <summary>Read a gzip UTF-8 blob back to a string.</summary>
    public static string ReadGzText(string path)
    {
        using (FileStream fs = File.OpenRead(path))
        using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
        using (StreamReader sr = new StreamReader(gz, new UTF8Encoding(false)))
            return sr.ReadToEnd();
    }
    /// <summary>PBKDF2-HMAC-SHA256 (RFC 2898), implemented inline.</summary>
    public static byte[] Pbkdf2Sha256(byte[] pwd, byte[] salt, int iter, int len)
    {
        using (HMACSHA256 h = new HMACSHA256(pwd))
        {
            byte[] dk = new byte[len];
            // The number of 32-byte HMAC blocks, rounded up. For example len 32 needs 1 block, and
            // len 40 needs 2 blocks with 8 bytes taken from the second.
            int blocks = (len + 31) / 32;
            int off = 0;
            for (int b = 1; b <= blocks; b++)
            {
                byte[] saltBlock = new byte[salt.Length + 4];
                Buffer.BlockCopy(salt, 0, saltBlock, 0, salt.Length);
                // The block index is appended to the salt as a big-endian 32-bit counter starting
                // at 1, as PBKDF2 requires.
                saltBlock[salt.Length] = (byte)(b >> 24); saltBlock[salt.Length + 1] = (byte)(b >> 16);
                saltBlock[salt.Length + 2] = (byte)(b >> 8); saltBlock[salt.Length + 3] = (byte)b;
                byte[] u = h.ComputeHash(saltBlock);
                byte[] t = (byte[])u.Clone();
                for (int i = 1; i < iter; i++)
                {
                    u = h.ComputeHash(u);
                    // Each iteration XORs its output into t, so iter = 1 gives just the first
                    // HMAC.
                    for (int j = 0; j < 32; j++) t[j] ^= u[j];
                }
                int n = Math.Min(32, len - off);
                Buffer.BlockCopy(t, 0, dk, off, n);
                off += n;
            }
            return dk;
        }
    }

    public const int Pbkdf2Iter = 150000;

    /// <summary>AES-256-CBC encrypted payload for the browser viewer, keyed with PBKDF2-HMAC-SHA256.
    /// Wire format is "ENC1.&lt;iter&gt;.&lt;salt&gt;.&lt;iv&gt;.&lt;ct&gt;".</summary>
    public static string Encrypt(byte[] data, string password)
    {
        RandomNumberGenerator rng = RandomNumberGenerator.Create();
        byte[] salt = new byte[16], iv = new byte[16];
        // A fresh salt and IV are drawn on every call, so the same data and password give
        // different output on each publish.
        rng.GetBytes(salt); rng.GetBytes(iv);
        byte[] key = Pbkdf2Sha256(new UTF8Encoding(false).GetBytes(password), salt, Pbkdf2Iter, 32);
        using (Aes aes = Aes.Create())
        {
            aes.Key = key; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
            using (ICryptoTransform enc = aes.CreateEncryptor())
            {
                byte[] ct = enc.TransformFinalBlock(data, 0, data.Length);
                // The iteration count is written into the output so that the reader can derive the
                // same key if the constant changes.
                return "ENC1." + Pbkdf2Iter + "." + Convert.ToBase64String(salt) + "." + Convert.ToBase64String(iv) + "." + Convert.ToBase64String(ct);
            }
        }
    }

    public static long BuildViewer(string templatePath, string outPath, string headJson, string mastersJson, Dictionary<long, string> vouchers)
    {
        return BuildViewer(templatePath, outPath, headJson, mastersJson, vouchers, null);
    }

    /// <summary>
    /// Fill the viewer template: head, masters and the vouchers (ordered by ID) are written as one JSON
    /// payload, gzip-compressed, then base64-encoded (or encrypted when a password is given) and injected
    /// at the __TALLY_DATA__ placeholder. Returns the size of the written file.
    /// </summary>
    public static long BuildViewer(string templatePath, string outPath, string headJson, string mastersJson, Dictionary<long, string> vouchers, string password)
    {
        List<long> ids = new List<long>(vouchers.Keys); ids.Sort();
        byte[] z;
        using (MemoryStream ms = new MemoryStream())
        {
            // leaveOpen is true and the writer is closed first, so the gzip footer is flushed into
            // ms before ToArray. Calling ToArray inside this block would give truncated gzip data.
            using (GZipStream gz = new GZipStream(ms, CompressionLevel.Optimal, true))
            using (StreamWriter sw = new StreamWriter(gz, new UTF8Encoding(false)))
            {
                sw.Write("{\"head\":"); sw.Write(headJson);
                sw.Write(",\"m\":"); sw.Write(mastersJson);
                sw.Write(",\"v\":[");
                bool first = true;
                // The vouchers are joined with ",\n" inside the array, which keeps the payload
                // valid JSON.
                foreach (long id in ids) { if (!first) sw.Write(",\n"); first = false; sw.Write(vouchers[id]); }
                sw.Write("]}");
            }
            z = ms.ToArray();
        }
        // The payload is always gzip data. With no password it is plain base64; with a password it
        // is the ENC1 string.
        string payload = string.IsNullOrEmpty(password)
            ? Convert.ToBase64String(z, Base64FormattingOptions.None)
            : Encrypt(z, password);
        string tpl = File.ReadAllText(templatePath, Encoding.UTF8);
        // Only the first placeholder is replaced.
        int at = tpl.IndexOf("__TALLY_DATA__");
        if (at < 0) throw new Exception("__TALLY_DATA__ placeholder not found in viewer template");
        string final = tpl.Substring(0, at) + payload + tpl.Substring(at + "__TALLY_DATA__".Length);
        File.WriteAllText(outPath, final, new UTF8Encoding(false));
        // The size returned is the size of the file on disk, in UTF-8 bytes.
        return new FileInfo(outPath).Length;
    }

}
