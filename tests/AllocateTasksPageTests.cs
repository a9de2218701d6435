/*
 * Drives the Allocate Tasks page over HTTP as signed-in users and checks what it shows, stores and
 * mails. Each test finds a document's Allocate Tasks link in its library view, loads that page,
 * and then posts the form. The form is posted through Browser.Post, which sends the page's hidden
 * inputs plus the pairs given. Results are read back from the page, from the Allocated Tasks and
 * document library views, and from the mail that TestFarm.Mails reads.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ProjectsTask.Tests
{
    // Through HTTP against the running example (tests/run starts it).
    public class AllocateTasksPageTests
    {
        /// <summary>
        /// WebForms recognises an image button by its click coordinates, so each save posts this x
        /// pair together with an imbSubmit.y pair.
        /// </summary>
        private const string Save = "imbSubmit.x=1";

        [Fact]
        public void AuthorAllocatesADocumentOnceAndReviewerAndEditorAreMailed()
        {
            Browser alice = Browser.SignIn("alice@fabrikam.com");
            string page = alice.AllocateLink("/sites/proj1", "Project Plan.docx");
            Assert.Contains(">Project Plan.docx</span>", alice.Get(page));

            // Post reads its hidden fields and form action from the page that was fetched last, so
            // the Get just above must come first.
            alice.Post("peReviewers=bob@fabrikam.com", "peEditors=carol@fabrikam.com", "dtReviewDeadline=2026-12-31",
                "txtComments=Check the figures", "txtPerComplete=50", Save, "imbSubmit.y=1");
            Assert.Contains("Allocation details have been saved successfully.", alice.Page);

            alice.Get(page);
            foreach (string shown in new[] { "bob@fabrikam.com", "carol@fabrikam.com", "2026-12-31", "Check the figures", "value=\"50\"" })
                Assert.Contains(shown, alice.Page);
            // Only hidden inputs and the pairs named here are sent, so this second save carries
            // the new comment but no reviewer, editor or percentage field.
            alice.Post("txtComments=Second pass", Save, "imbSubmit.y=1");
            // Exactly one row for the document after two saves shows that the second save updated
            // the allocation rather than adding one.
            Assert.Single(Regex.Matches(alice.Get("/sites/proj1/Lists/Allocated%20Tasks/AllItems.aspx"), "<td>Project Plan.docx</td>"));
            Assert.Contains("<td>Project Plan.docx</td><td>50</td>", alice.Get("/sites/proj1/Documents/Forms/AllItems.aspx"));

            foreach (string account in new[] { "bob@fabrikam.com", "carol@fabrikam.com" })
            {
                // Mails returns every stored message sent or received by the address, so the
                // comment text singles out this test's notification.
                TestFarm.Mail mail = TestFarm.Mails(account).First(m => m.Body.Contains("Check the figures"));
                Assert.Equal("Notification Mail To Review RIC Document", mail.Subject);
                Assert.Contains("alice@fabrikam.com", mail.From);
            }

            // The same page with a non-numeric item id must answer with an alert script, not a
            // form.
            Assert.Contains("alert(\"Please select a single document.\")", alice.Get(page.Replace("ItemId=1", "ItemId=null")));
        }

        [Fact]
        public void ATaskAtHundredMailsNobodyAndAnEmptyReviewerFieldClearsTheColumn()
        {
            Browser alice = Browser.SignIn("alice@fabrikam.com");
            string page = alice.AllocateLink("/sites/proj2", "Budget.xlsx");
            alice.Get(page);
            alice.Post("peReviewers=bob@fabrikam.com", "peEditors=carol@fabrikam.com", "txtPerComplete=100", Save, "imbSubmit.y=1");
            alice.Get(page);
            Assert.Contains("bob@fabrikam.com", alice.Page);

            // An empty value posts the people picker as cleared.
            alice.Post("peReviewers=", Save, "imbSubmit.y=1");
            alice.Get(page);
            Assert.DoesNotContain("bob@fabrikam.com", alice.Page);
            Assert.Contains("carol@fabrikam.com", alice.Page);
            // The editor must get no mail about this document, although both saves named an
            // editor.
            Assert.DoesNotContain(TestFarm.Mails("carol@fabrikam.com"), m => m.Body.Contains("Budget.xlsx"));
        }

        [Fact]
        public void AContributorSavesInALibraryThatHasNoPercentColumnYet()
        {
            Browser carol = Browser.SignIn("carol@fabrikam.com");
            // An empty web path targets the root site's own library.
            carol.Get(carol.AllocateLink("", "Requirements.docx"));
            carol.Post("peReviewers=bob@fabrikam.com", "txtPerComplete=100", Save, "imbSubmit.y=1");

            Assert.Contains("Allocation details have been saved successfully.", carol.Page);
            Assert.Contains("<td>Requirements.docx</td><td>100</td>", carol.Get("/Documents/Forms/AllItems.aspx"));
        }
    }
}
