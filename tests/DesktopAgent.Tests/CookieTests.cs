/*
 * Tests cookies end to end: the agent's cookie commands over a TestClient,
 * GlobalCookieHandler.ParseCookie on Set-Cookie headers, CookieStore's choice of cookies per URL,
 * and the handler's store-per-id bookkeeping. Names and ids get a fresh Guid because the agent and
 * GlobalCookieHandler.Instance are shared by every test in the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using com.sap.nw.nwbc.desktopagent.cookies;
using com.sap.nw.nwbc.util.cookiestore;
using Xunit;

namespace DesktopAgent.Tests
{
    public class CookieTests
    {
        private static Cookie Parse(string uri, string header)
        {
            return GlobalCookieHandler.ParseCookie(new Uri(uri), header);
        }

        [Fact]
        public void AgentAnswersTheCookiesAddedForAConnection()
        {
            string name = "Cookies-" + Guid.NewGuid();
            string first = "Set-Cookie: SID=abc; Path=/app; HttpOnly", second = "lang=en";
            using (var client = new TestClient())
            {
                // The first cookie gets path /app from its header; the second, added from the root
                // URL, gets the default path /, so both apply to /app/home.
                client.Send("ShellWndCookieAdded", "connectionName", name, "url", "https://c.example.com/app/login", "responseHeader", first);
                client.Send("ShellWndCookieAdded", "connectionName", name, "url", "https://c.example.com/", "responseHeader", second);

                var answer = client.Send("ShellWndGetCookiesForUrl", "connectionName", name, "url", "https://c.example.com/app/home");
                Assert.Equal("true", answer["isCookieDataValid"]);
                Assert.Equal("2", answer["cookieCount"]);
                // The answer's order is not fixed; OrderBy on h != first puts the first header
                // ahead because false sorts before true. Headers come back as sent, Set-Cookie
                // prefix included.
                Assert.Equal(new[] { first, second }, new[] { answer["Cookie1"], answer["Cookie2"] }.OrderBy(h => h != first));

                answer = client.Send("ShellWndGetCookiesForUrl", "connectionName", name, "url", "https://other.example.com/app/home");
                Assert.Equal("false", answer["isCookieDataValid"]);

                answer = client.Send("ShellWndGetCookiesForUrl", "connectionName", name + "-none", "url", "https://c.example.com/app/home");
                Assert.Equal("false", answer["isCookieDataValid"]);
            }
        }

        [Fact]
        public void ParseCookieReadsAttributesAndDefaults()
        {
            // The Set-Cookie prefix and attribute names match case-insensitively, name and value
            // are trimmed, the value keeps everything after the first '=', and Max-Age wins over
            // Expires, giving about 60 s from now rather than 2037.
            Cookie cookie = Parse("http://www.example.com/x", "set-cookie: SID = a=b ; path=/app; DOMAIN=.example.com; Secure; HttpOnly; Max-Age=60; Expires=Wed, 21 Oct 2037 07:28:00 GMT");
            Assert.Equal(new[] { "SID", "a=b", "/app", ".example.com" }, new[] { cookie.Name, cookie.Value, cookie.Path, cookie.Domain });
            Assert.True(cookie.Secure && cookie.HttpOnly);
            Assert.InRange(cookie.Expires, DateTime.Now.AddSeconds(50), DateTime.Now.AddSeconds(70));

            Assert.Equal(2037, Parse("http://h/", "A=1; Expires=Wed, 21 Oct 2037 07:28:00 GMT").Expires.Year);

            // Without a Domain the lowercased host is used; a Path not starting with '/' is
            // ignored, and the default is the request path up to its last '/', so /a/b/page gives
            // /a/b and /page gives /.
            cookie = Parse("https://Host.Example.com/a/b/page?q=1", "A=; Path=relative");
            Assert.Equal(new[] { "A", "", "host.example.com", "/a/b" }, new[] { cookie.Name, cookie.Value, cookie.Domain, cookie.Path });
            Assert.False(cookie.Secure || cookie.HttpOnly || cookie.Expires != DateTime.MinValue);
            Assert.Equal("/", Parse("https://h.example.com/page", "A=1").Path);

            // No '=', an empty name, nothing after the prefix, an empty string and null each give
            // null.
            foreach (string bad in new[] { "novalue", "=v", "set-cookie:", " ; Path=/", "", null })
            {
                Assert.Null(Parse("https://h.example.com/", bad));
            }
        }

        [Fact]
        public void StoreGivesAUrlOnlyTheCookiesItMayReceive()
        {
            var store = new CookieStore("Store-" + Guid.NewGuid(), true);
            // Host is host-only, Dom covers hosts under example.com, App takes the default path
            // /app, Sec needs https, and Old and Gone are already expired, so they are never sent.
            var headers = new[] { "Host=1; Path=/", "Dom=1; Domain=example.com; Path=/", "App=1", "Sec=1; Secure; Path=/", "Old=1; Max-Age=-1", "Gone=1; Expires=Thu, 01 Jan 2004 00:00:00 GMT" };
            foreach (string header in headers)
            {
                store.Add(new Uri("https://www.example.com/app/start"), Parse("https://www.example.com/app/start", header), header, false);
            }
            // Stored without a header, so it is answered as "Plain=v".
            store.Add(new Uri("https://www.example.com/"), new Cookie("Plain", "v"), null, false);
            bool changed = false;
            store.Changed += (sender, e) => changed = true;
            // A Path of /app set from /start is refused: Changed stays quiet even with notify
            // true, and Bad=1 is never sent.
            store.Add(new Uri("https://www.example.com/start"), Parse("https://www.example.com/start", "Bad=1; Path=/app"), "Bad=1", true);
            Assert.False(changed);

            Func<string, string[]> sent = url => (store.GetCookieDatasForUrl(new Uri(url)) ?? new List<ICookieData>())
                .Select(d => d.CookieHeader).OrderBy(h => h).ToArray();
            // https /app/x gets all five live cookies; http /other loses App (path) and Sec (not
            // secure); sub.example.com gets only the domain cookie; an unrelated host gets null,
            // not an empty list.
            Assert.Equal(new[] { headers[2], headers[1], headers[0], "Plain=v", headers[3] }, sent("https://www.example.com/app/x"));
            Assert.Equal(new[] { headers[1], headers[0], "Plain=v" }, sent("http://www.example.com/other"));
            Assert.Equal(new[] { headers[1] }, sent("http://sub.example.com/"));
            Assert.Null(store.GetCookieDatasForUrl(new Uri("https://example.org/")));
        }

        [Fact]
        public void GlobalHandlerKeepsOneStorePerIdAndReportsChanges()
        {
            var handler = GlobalCookieHandler.Instance;
            string id = "Global-" + Guid.NewGuid(), newId = id + "-renamed";
            var uri = new Uri("https://g.example.com/");
            handler.CreateCookieStore(id);
            ICookieStore store = handler.CookieStoreCollection.GetCookieStore(id);
            handler.CreateCookieStore(id);
            Assert.Same(store, handler.CookieStoreCollection.GetCookieStore(id));

            int changes = 0;
            // Only events from this store count, since stores of other tests raise the same
            // handler event.
            EventHandler counter = (sender, e) => { if (sender == store) changes++; };
            handler.CookieStoreChanged += counter;
            try
            {
                // Two cookies and a null collection together raise two changes and leave two
                // stored cookies.
                handler.Add(id, uri, new CookieCollection { new Cookie("A", "1"), new Cookie("B", "2") });
                handler.Add(id, uri, null);
                Assert.Equal(2, changes);
                Assert.Equal(2, handler.CookieStoreCollection.GetCookieStoreInternal(id).GetCookieDatasForUrl(uri).Count);

                Assert.True(handler.ChangeId(id, newId));
                Assert.Null(handler.CookieStoreCollection.GetCookieStore(id));
                Assert.Same(store, handler.CookieStoreCollection.GetCookieStore(newId));
                // ChangeId fails both for a vanished old id and for a new id that is taken.
                Assert.False(handler.ChangeId(id, newId + "-x"));
                handler.CreateCookieStore(id);
                Assert.False(handler.ChangeId(id, newId));

                handler.RemoveCookieStore(newId);
                handler.RemoveCookieStore(id);
                Assert.Null(handler.CookieStoreCollection.GetCookieStore(newId));
                // Once removed, neither the detached store nor an Add by the removed id raises the
                // handler event: the count stays 2.
                store.Add(uri, new Cookie("C", "3"), "", true);
                handler.Add(newId, uri, new CookieCollection { new Cookie("D", "4") });
                Assert.Equal(2, changes);
            }
            finally
            {
                handler.CookieStoreChanged -= counter;
            }
        }
    }
}
