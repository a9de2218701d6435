/*
 * Checks the Documents Submitted For Review page over HTTP, after Allocate has saved allocations
 * through the Allocate Tasks page. Rows picks a document's grid row by its document and project
 * cells. The first test ticks the row's completion checkbox as an auto-postback would. It then
 * checks the thank-you text, the mail to the author, the Completed Tasks row, that unticking and
 * ticking again sends no second mail, and the error shown after the session is dropped. The second
 * test checks which allocations are listed.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ProjectsTask.Tests
{
    // Through HTTP against the running example (tests/run starts it).
    public class ReviewPageTests
    {
        private const string Review = "/_layouts/ProjectsTask/DocumentsSubmittedForReview.aspx";

        private static void Allocate(string web, string document, string reviewer, string editor, string complete)
        {
            Browser alice = Browser.SignIn("alice@fabrikam.com");
            string page = alice.AllocateLink(web, document);
            // Post reads the form from the page just fetched, so the Allocate Tasks page must be
            // loaded first.
            alice.Get(page);
            alice.Post("peReviewers=" + reviewer, "peEditors=" + editor, "dtReviewDeadline=2026-12-30", "txtPerComplete=" + complete, "imbSubmit.x=1", "imbSubmit.y=1");
        }

        // The grid rows of a document of a project.
        private static string[] Rows(string page, string document, string project)
        {
            // Splitting on row tags and matching the link text followed directly by the project
            // cell tells apart the same document name in two projects.
            return page.Split(new[] { "<tr>" }, StringSplitOptions.None).Where(r => r.Contains(">" + document + "</a></td><td>" + project + "</td>")).ToArray();
        }

        [Fact]
        public void ReviewerTicksOffATaskOnceAndTheAuthorIsMailed()
        {
            Allocate("/sites/proj1", "Requirements.docx", "bob@fabrikam.com", "", "50");
            Allocate("/sites/proj2", "Requirements.docx", "bob@fabrikam.com", "", "40");
            Browser bob = Browser.SignIn("bob@fabrikam.com");
            // The same document allocated in two projects must give one row for each project.
            string row = Rows(bob.Get(Review), "Requirements.docx", "Project One").Single();
            // The row shows the author and the deadline written day first.
            Assert.Contains("<td>alice@fabrikam.com</td><td>30/12/2026</td>", row);
            Assert.Single(Rows(bob.Page, "Requirements.docx", "Project Two"));

            // The checkbox's generated name is taken from the row, so the post targets exactly
            // this task.
            string box = Regex.Match(row, "name=\"([^\"]*chkCompleted)\"").Groups[1].Value;
            // Naming the checkbox as event target, with its value on, reproduces the postback a
            // ticked auto-postback checkbox sends.
            bob.Post("__EVENTTARGET=" + box, box + "=on");
            Assert.Contains("Thank you for completing the assigned task.", bob.Page);
            // Requiring the project name keeps a mail about the other project's copy from
            // matching.
            Func<TestFarm.Mail, bool> completed = m => m.Subject == "Task Completed - Fabrikam User" && m.Body.Contains("Requirements.docx") && m.Body.Contains("Project One");
            Assert.Contains("bob@fabrikam.com", TestFarm.Mails("alice@fabrikam.com").Single(completed).From);
            Assert.Contains("<td>bob@fabrikam.com</td>", bob.Get("/sites/proj1/Lists/Completed%20Tasks/AllItems.aspx"));

            Assert.Contains("checked=\"checked\"", Rows(bob.Get(Review), "Requirements.docx", "Project One").Single());
            // Leaving out the box's value posts it unticked; ticking it again must not mail the
            // author a second time.
            bob.Post("__EVENTTARGET=" + box);
            bob.Post("__EVENTTARGET=" + box, box + "=on");
            Assert.Single(TestFarm.Mails("alice@fabrikam.com").Where(completed));

            // The other project's task is also listed on the home page.
            Assert.Single(Rows(bob.Get("/SitePages/Home.aspx"), "Requirements.docx", "Project Two"));
            string second = Regex.Match(Rows(bob.Get(Review), "Requirements.docx", "Project Two").Single(), "name=\"([^\"]*chkCompleted)\"").Groups[1].Value;
            // With the session cookie gone the tick must fail with the error text, not complete
            // the task.
            bob.DropSession();
            bob.Post("__EVENTTARGET=" + second, second + "=on");
            Assert.Contains("The task could not be completed. Please try again later.", bob.Page);
            Assert.Contains("There are no documents submitted for your review.", Browser.SignIn("dave@fabrikam.com").Get(Review));
        }

        [Fact]
        public void ATaskAtHundredIsNotListedAndAReviewerWhoIsAlsoEditorIsListedOnce()
        {
            // The same person as reviewer and editor must still get a single row.
            Allocate("/sites/proj1", "Budget.xlsx", "bob@fabrikam.com", "bob@fabrikam.com", "30");
            Allocate("/sites/proj2", "Project Plan.docx", "bob@fabrikam.com", "", "100");

            string page = Browser.SignIn("bob@fabrikam.com").Get(Review);

            Assert.Single(Rows(page, "Budget.xlsx", "Project One"));
            // An allocation saved at 100 percent is not listed for review.
            Assert.Empty(Rows(page, "Project Plan.docx", "Project Two"));
        }
    }
}
