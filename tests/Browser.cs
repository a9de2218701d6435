using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace ProjectsTask.Tests
{
    // A browser-like client of the running example: keeps cookies and posts a page's form back.
    internal sealed class Browser
    {
        private static readonly Uri Site = new Uri("http://localhost:8080");
        private readonly CookieContainer cookies = new CookieContainer();
        private readonly HttpClient client;

        internal string Page { get; private set; }
        private Uri url;

        private Browser()
        {
            client = new HttpClient(new HttpClientHandler { CookieContainer = cookies });
        }

        // As when the server's session has expired: the session cookie is gone, the sign-in stays.
        internal void DropSession()
        {
            foreach (Cookie cookie in cookies.GetCookies(Site))
                if (cookie.Name == "ASP.NET_SessionId")
                    cookie.Expired = true;
        }

        internal static Browser SignIn(string email)
        {
            Browser browser = new Browser();
            browser.Get("/_login/default.aspx");
            browser.Post("txtEmail=" + email, "btnSignIn=Sign In");
            return browser;
        }

        internal string Get(string address)
        {
            return Read(client.GetAsync(new Uri(Site, address)).Result);
        }

        // Posts the page's form with its hidden fields and the given name=value pairs.
        internal string Post(params string[] fields)
        {
            var form = Regex.Matches(Page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            foreach (string field in fields)
                form[field.Substring(0, field.IndexOf('='))] = field.Substring(field.IndexOf('=') + 1);
            string action = WebUtility.HtmlDecode(Regex.Match(Page, "<form [^>]*action=\"([^\"]*)\"").Groups[1].Value);
            return Read(client.PostAsync(new Uri(url, action), new FormUrlEncodedContent(form)).Result);
        }

        // The Allocate Tasks link of a document, from its library's view.
        internal string AllocateLink(string web, string document)
        {
            Get(web + "/Documents/Forms/AllItems.aspx");
            return WebUtility.HtmlDecode(Regex.Match(Page, Regex.Escape(document) + "</td>.*?<a href=\"([^\"]+)\">Allocate Tasks").Groups[1].Value);
        }

        private string Read(HttpResponseMessage response)
        {
            url = response.RequestMessage.RequestUri;
            Page = response.Content.ReadAsStringAsync().Result;
            return Page;
        }
    }
}
