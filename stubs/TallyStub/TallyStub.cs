// Stand-in for TallyPrime's XML-over-HTTP port (not the product; TallyPrime is a Windows host
// program that cannot run here). Usage: mono TallyStub.exe [port, 9000] [company data file,
// company.xml beside it]. It listens on 127.0.0.1 and answers the inline-TDL requests that
// TallyEngine sends: it runs the report's parts, lines and field formulas over the companies in
// the data file, which it reads again on every request, so an edit shows on the next sync.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Stubs
{
    public static class TallyStub
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9000;
            string dataPath = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "company.xml");
            Console.WriteLine("Tally stand-in on 127.0.0.1:" + port + ", data " + dataPath);
            StubHttp.Serve(port, r => new StubResponse(200, "text/xml; charset=utf-8", Answer(dataPath, Encoding.UTF8.GetString(r.Body))));
        }

        /// <summary>One request: a Data export runs the named report, a Collection export returns the objects.</summary>
        public static string Answer(string dataPath, string request)
        {
            XElement data = XDocument.Load(dataPath).Root;
            XElement req = XElement.Parse(request);
            XElement head = req.Element("HEADER");
            string id = (string)head.Element("ID"), type = (string)head.Element("TYPE");
            XElement tdl = req.Descendants("TDLMESSAGE").First();
            string current = ((string)data.Element("CURRENT") ?? "").Trim();
            // The companies open in Tally: none while the file names no current company.
            List<XElement> open = current == "" ? new List<XElement>() : data.Elements("COMPANY").ToList();
            string asked = (string)req.Descendants("SVCURRENTCOMPANY").FirstOrDefault() ?? current;
            XElement co = open.FirstOrDefault(c => string.Equals((string)c.Attribute("NAME"), asked.Trim(), StringComparison.OrdinalIgnoreCase));
            Run run = new Run { Tdl = tdl, Open = open, Company = co, CompanyName = asked };
            StringBuilder sb = new StringBuilder("<ENVELOPE>\r\n");
            try
            {
                if (type == "Collection")
                {
                    sb.Append("<BODY><DATA><COLLECTION>\r\n");
                    foreach (XElement o in run.Objects(id, co)) sb.Append(o.ToString()).Append("\r\n");
                    sb.Append("</COLLECTION></DATA></BODY>\r\n");
                }
                else
                {
                    XElement form = Def(tdl, "FORM", (string)Def(tdl, "REPORT", id).Element("FORMS"));
                    foreach (string part in ((string)form.Element("PARTS")).Split(',')) run.Part(part.Trim(), co, sb);
                }
            }
            catch (NoCompany)
            {
                return "<ENVELOPE><LINEERROR>" + SecurityElement.Escape(open.Count == 0 ? "No company is open" : "Could not find company '" + asked + "'") + "</LINEERROR></ENVELOPE>";
            }
            return sb.Append("</ENVELOPE>").ToString();
        }

        static XElement Def(XElement tdl, string kind, string name)
        {
            return tdl.Elements(kind).FirstOrDefault(e => (string)e.Attribute("NAME") == name);
        }

        class NoCompany : Exception { }

        class Run
        {
            public XElement Tdl, Company;
            public List<XElement> Open;
            public string CompanyName;

            public void Part(string name, XElement ctx, StringBuilder sb)
            {
                XElement part = Def(Tdl, "PART", name);
                string line = (string)part.Element("LINES");
                string repeat = (string)part.Element("REPEAT");
                string coll = repeat.Substring(repeat.IndexOf(':') + 1).Trim();
                foreach (XElement o in Objects(coll, ctx)) Line(line, o, sb);
            }

            void Line(string name, XElement obj, StringBuilder sb)
            {
                XElement line = Def(Tdl, "LINE", name);
                foreach (string f in ((string)line.Element("FIELDS")).Split(','))
                {
                    XElement field = Def(Tdl, "FIELD", f.Trim());
                    string tag = ((string)field.Element("XMLTAG")).Trim('"');
                    sb.Append('<').Append(tag).Append('>').Append(SecurityElement.Escape(Eval((string)field.Element("SET"), obj))).Append("</").Append(tag).Append('>');
                }
                sb.Append("\r\n");
                foreach (XElement e in line.Elements("EXPLODE")) Part(e.Value.Trim(), obj, sb);
            }

            /// <summary>A collection defined in the request (by its TYPE and FILTER), or else a sub-collection of the object.</summary>
            public IEnumerable<XElement> Objects(string coll, XElement ctx)
            {
                XElement def = Def(Tdl, "COLLECTION", coll);
                if (def == null) return ctx.Elements(coll.ToUpperInvariant() + ".LIST");
                string type = ((string)def.Element("TYPE")).ToUpperInvariant();
                if (type != "COMPANY" && Company == null) throw new NoCompany();
                IEnumerable<XElement> all = type == "COMPANY" ? Open : Company.Elements(type);
                foreach (XElement f in def.Elements("FILTER"))
                {
                    string formula = (string)Tdl.Elements("SYSTEM").First(s => (string)s.Attribute("NAME") == f.Value.Trim());
                    all = all.Where(o => Eval(formula, o) == "Yes").ToList();
                }
                return all;
            }

            /// <summary>The few TDL formulas the requests use: "text", $Field, $$IsDr:x, ##SVCurrentCompany, a = b, a &gt; b.</summary>
            string Eval(string f, XElement obj)
            {
                f = f.Trim();
                int i = f.IndexOf(" = ");
                if (i > 0) return string.Equals(Eval(f.Substring(0, i), obj), Eval(f.Substring(i + 3), obj), StringComparison.OrdinalIgnoreCase) ? "Yes" : "No";
                i = f.IndexOf(" > ");
                if (i > 0) return Num(Eval(f.Substring(0, i), obj)) > Num(Eval(f.Substring(i + 3), obj)) ? "Yes" : "No";
                if (f.StartsWith("\"")) return f.Trim('"');
                if (f.StartsWith("$$IsDr:")) return Num(Eval(f.Substring(7), obj)) < 0 ? "Yes" : "No";
                if (f.Equals("##SVCurrentCompany", StringComparison.OrdinalIgnoreCase)) return CompanyName;
                if (!f.StartsWith("$")) return f;
                string name = f.Substring(1).ToUpperInvariant();
                XElement el = obj.Element(name);
                string own = el != null ? el.Value.Trim() : name == "NAME" ? (string)obj.Attribute("NAME") ?? "" : "";
                // The company's last alteration ids: at least the highest ALTERID of its vouchers or masters.
                if (obj.Name == "COMPANY" && (name == "ALTVCHID" || name == "ALTMSTID"))
                {
                    string[] kinds = name == "ALTVCHID" ? new[] { "VOUCHER" } : new[] { "GROUP", "LEDGER", "STOCKITEM" };
                    double top = Num(own);
                    foreach (XElement o in obj.Elements().Where(e => kinds.Contains(e.Name.LocalName))) top = Math.Max(top, Num((string)o.Element("ALTERID")));
                    return top.ToString(CultureInfo.InvariantCulture);
                }
                return own;
            }
        }

        static double Num(string s)
        {
            Match m = Regex.Match(s ?? "", @"-?[\d,]*\.?\d+");
            double v;
            return m.Success && double.TryParse(m.Value.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
    }
}
