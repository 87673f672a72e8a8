// Stand-in for the ZALTAVIO web service (not the product; the real service cannot be had here).
// Usage: mono WebStub.exe [port, 8080] [max companies, 2] [users file, users.txt beside it].
// It listens on 127.0.0.1 and answers the app's API (login, me, logout, delete, upload) in JSON,
// keeps the uploaded pages in memory and serves them at /v/<id>, the shared links. The plan is
// billing, so every account is an unpaid trial with the max from the command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Stubs
{
    public class WebStub
    {
        class Account { public string Email, Password, Name; public List<Company> Companies = new List<Company>(); }
        class Company { public string Key, Name, Protect, Id, Synced, LinkKey; public byte[] Page; public int Vouchers; }

        static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly List<Account> accounts = new List<Account>();
        readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();
        readonly int max;

        public WebStub(int max, string usersPath)
        {
            this.max = max;
            foreach (string ln in File.ReadAllLines(usersPath))
            {
                string[] f = ln.Split('\t');
                if (!ln.StartsWith("#") && f.Length >= 3) accounts.Add(new Account { Email = f[0].Trim(), Password = f[1], Name = f[2].Trim() });
            }
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            WebStub web = new WebStub(args.Length > 1 ? int.Parse(args[1]) : 2, args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.txt"));
            Console.WriteLine("ZALTAVIO web service stand-in on http://127.0.0.1:" + port + "/, " + web.accounts.Count + " accounts, max " + web.max + " companies");
            StubHttp.Serve(port, web.Handle);
        }

        /// <summary>One request, answered under a lock so the accounts change one request at a time.</summary>
        StubResponse Handle(StubRequest r)
        {
            lock (accounts) return Answer(r);
        }

        StubResponse Answer(StubRequest r)
        {
            string self = "http://" + r.Header("Host");
            if (r.Path.StartsWith("/v/"))
            {
                foreach (Account a in accounts) foreach (Company c in a.Companies)
                    if (c.Id == r.Path.Substring(3)) return new StubResponse(200, "text/html; charset=utf-8", "") { Body = c.Page };
                return new StubResponse(404, "text/plain", "This link does not exist (any more).");
            }
            if (r.Path.StartsWith("/account/"))
                return new StubResponse(200, "text/html; charset=utf-8", "<!DOCTYPE html><title>ZALTAVIO account</title><p>ZALTAVIO web service stand-in: " + r.Path + "</p>");
            if (r.Path == "/api/login.php")
            {
                Account a = accounts.Find(x => string.Equals(x.Email, r.Param("email").Trim(), StringComparison.OrdinalIgnoreCase) && x.Password == r.Param("password"));
                if (a == null) return Fail(401, "auth", "Wrong e-mail or password.", null);
                byte[] b = new byte[24];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
                string token = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
                tokens[token] = a;
                Dictionary<string, object> j = Status(a, self);
                j["token"] = token;
                j["user"] = new Dictionary<string, object> { { "name", a.Name }, { "email", a.Email } };
                return Ok(j);
            }
            Account acct;
            string tok = r.Header("X-Zaltavio-Token");
            if (!tokens.TryGetValue(tok, out acct)) return Fail(401, "auth", "Your login has ended. Please log in again.", null);
            switch (r.Path)
            {
                case "/api/me.php":
                    return Ok(Status(acct, self));
                case "/api/logout.php":
                    tokens.Remove(tok);
                    return Ok(new Dictionary<string, object>());
                case "/api/delete.php":
                    acct.Companies.RemoveAll(c => c.Key == r.Param("key"));
                    return Ok(Status(acct, self));
                case "/api/upload.php":
                    string key = r.Param("key");
                    if (key == "") return Fail(400, "bad", "No company key.", null);
                    Company co = acct.Companies.Find(c => c.Key == key);
                    if (co == null && acct.Companies.Count >= max)
                        return Fail(403, "plan", "Your plan allows " + max + (max == 1 ? " company" : " companies") + " online. Choose a plan to add more.", Status(acct, self));
                    if (co == null) { co = new Company { Key = key, Id = Guid.NewGuid().ToString("N").Substring(0, 12) }; acct.Companies.Add(co); }
                    co.Name = r.Param("name"); co.Protect = r.Param("protect") == "password" ? "password" : "link"; co.LinkKey = r.Param("lk");
                    int v; int.TryParse(r.Param("vouchers"), out v); co.Vouchers = v;
                    co.Synced = r.Param("synced");
                    co.Page = r.Header("X-Body-Gzip") == "1" ? Gunzip(r.Body) : r.Body;
                    return Ok(new Dictionary<string, object> { { "company", Row(co, self) } });
            }
            return Fail(404, "notfound", "Unknown address " + r.Path, null);
        }

        /// <summary>The account's companies online, its max and its plan.</summary>
        Dictionary<string, object> Status(Account a, string self)
        {
            List<object> list = new List<object>();
            foreach (Company c in a.Companies) list.Add(Row(c, self));
            return new Dictionary<string, object>
            {
                { "companies", list }, { "max", max },
                { "plan", new Dictionary<string, object> { { "label", "Free trial" }, { "state", "trial" }, { "url", self + "/account/plan.php" } } }
            };
        }

        static Dictionary<string, object> Row(Company c, string self)
        {
            return new Dictionary<string, object>
            {
                { "key", c.Key }, { "name", c.Name }, { "protect", c.Protect },
                { "url", self + "/v/" + c.Id + (c.Protect == "link" ? "#k=" + c.LinkKey : "") },
                { "synced", c.Synced }, { "size", c.Page.Length }, { "vouchers", c.Vouchers }
            };
        }

        static StubResponse Ok(Dictionary<string, object> j)
        {
            j["ok"] = true;
            return new StubResponse(200, "application/json", Js.Serialize(j));
        }

        static StubResponse Fail(int status, string error, string message, Dictionary<string, object> extra)
        {
            Dictionary<string, object> j = extra ?? new Dictionary<string, object>();
            j["ok"] = false; j["error"] = error; j["message"] = message;
            return new StubResponse(status, "application/json", Js.Serialize(j));
        }

        static byte[] Gunzip(byte[] b)
        {
            using (MemoryStream o = new MemoryStream())
            {
                using (GZipStream gz = new GZipStream(new MemoryStream(b), CompressionMode.Decompress)) gz.CopyTo(o);
                return o.ToArray();
            }
        }
    }
}
