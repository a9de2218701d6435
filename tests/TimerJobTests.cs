/*
 * Runs the due-date timer job against project sites built by the two feature receivers. It adds
 * Allocated Tasks rows directly and reads the mail the job sends. The job is run by calling
 * Execute for each job definition and content database of the test's own web application. The
 * first test checks which tasks are mailed and that the document name is HTML-encoded in the body.
 * The second test puts a site whose task list lacks the expected columns next to a working one. It
 * expects Execute to throw, yet the working site's mails are still sent, under a culture whose
 * date format differs.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ProjectsTask.Features.Feature;
using ProjectsTask.Features.ProjectTaskEventHandler;
using Xunit;

namespace ProjectsTask.Tests
{
    public class TimerJobTests
    {
        [Fact]
        public void DueDateJobMailsTheAuthorOfAnOpenTaskDueToday()
        {
            string author = TestFarm.AddPerson("Author");
            SPSite site = TestFarm.NewProject("Proj", author);
            // The web feature activates with a request in place, as in the receiver tests, and the
            // site feature without one.
            TestFarm.Request(site.Url);
            new ProjectTaskEventHandlerEventReceiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = site.RootWeb } });
            TestFarm.Request(null);
            new FeatureEventReceiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = site } });

            // Tasks are added as the author, whose address the job mails.
            TestFarm.SignIn(author);
            SPList tasks = new SPSite(site.Url).RootWeb.Lists["Allocated Tasks"];
            // The ampersand in the name is checked encoded in the mail body below.
            AddTask(tasks, "R&D DueToday.docx", DateTime.Today, "50");
            AddTask(tasks, "DueTomorrow.docx", DateTime.Today.AddDays(1), "50");
            // Due today but at 100 percent, so no mail is expected for it.
            AddTask(tasks, "DoneToday.docx", DateTime.Today, "100");

            // Each test has its own web application, so only this test's job and database run.
            foreach (SPJobDefinition job in site.WebApplication.JobDefinitions)
                foreach (SPContentDatabase db in site.WebApplication.ContentDatabases)
                    job.Execute(db.Id);

            // Single: of the three tasks, only the open one due today is mailed.
            TestFarm.Mail mail = TestFarm.Mails(TestFarm.Email(author)).Single();
            Assert.Equal("Task DueDate - Fabrikam User", mail.Subject);
            Assert.Contains("R&amp;D DueToday.docx", mail.Body);
        }

        [Fact]
        public void AFailingSiteDoesNotStopTheRunAndTodayIsFoundInAnyCulture()
        {
            string author = TestFarm.AddPerson("Author");
            // An older "Allocated Tasks" without the % Complete column, whose query fails.
            SPSite broken = TestFarm.NewProject("Old", author);
            // A generic list has none of the task columns; the item gives the site a row to query.
            broken.RootWeb.Lists.Add("Allocated Tasks", "", SPListTemplateType.GenericList);
            broken.RootWeb.Lists["Allocated Tasks"].Items.Add().Update();
            // Both sites sit in one web application, so the one job reaches the broken site and
            // the working one.
            SPSite site = broken.WebApplication.Sites.Add("/sites/proj", "Proj", author);
            TestFarm.Request(site.Url);
            new ProjectTaskEventHandlerEventReceiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = site.RootWeb } });
            TestFarm.Request(null);
            new FeatureEventReceiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = site } });
            SPList tasks = site.RootWeb.Lists["Allocated Tasks"];
            // A task with no name is due today too and is expected to be mailed as well, making
            // two mails.
            AddTask(tasks, null, DateTime.Today, "50");
            AddTask(tasks, "Spec.docx", DateTime.Today, "50");

            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // German formatting writes dates differently, so finding today's tasks must not depend
            // on the thread culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                SPContentDatabase db = site.WebApplication.ContentDatabases.Single();
                // The broken site's failure still surfaces as an exception from Execute.
                Assert.Throws<SPException>(() => site.WebApplication.JobDefinitions.Single().Execute(db.Id));
            }
            finally
            {
                // The culture is restored even when the assertion fails, so other tests are not
                // affected.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            Assert.Equal(2, TestFarm.Mails(TestFarm.Email(author)).Count);
            Assert.Single(TestFarm.Mails(TestFarm.Email(author)), m => m.Body.Contains("Spec.docx"));
        }

        private static void AddTask(SPList tasks, string name, DateTime deadline, string complete)
        {
            SPListItem item = tasks.Items.Add();
            // A random library ID is enough because the job does not look at the library itself.
            item["LibID"] = Guid.NewGuid();
            item["LibName"] = "Documents";
            item["DocumentID"] = 1;
            item["Name"] = name;
            item["Review Deadline"] = deadline;
            // The percentage is written as a string into the % Complete column.
            item["% Complete"] = complete;
            item.Update();
        }
    }
}
