/*
 * Checks the list and item event receivers in a project web built by the web feature receiver. The
 * receivers are registered by assembly name and class name, as deployment would register them.
 * Library adds documents and writes an Allocated Tasks row for each, the way the Allocate Tasks
 * page writes them. Each test then deletes items or lists, or sets a document's Editors and
 * Reviewers. It checks the remaining allocations, the document's role assignments and the mail
 * sent. Everything runs under a signed-in principal set by TestFarm.SignIn, so the user who makes
 * a change depends on which sign-in came last.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ProjectsTask.Features.ProjectTaskEventHandler;
using Xunit;

namespace ProjectsTask.Tests
{
    public class ReceiverTests
    {
        /// <summary>
        /// Receivers are registered by this assembly's full name plus a class name string, so each
        /// class name below must match an existing type.
        /// </summary>
        private static readonly string Assembly = typeof(ProjectTaskEventHandlerEventReceiver).Assembly.FullName;
        /// <summary>
        /// Field initialisers run before the constructor, so this person exists when the
        /// constructor creates the project.
        /// </summary>
        private readonly string author = TestFarm.AddPerson("Author");
        private readonly SPWeb web;

        // A project with both task lists, as the web feature makes them, and the list receiver registered.
        public ReceiverTests()
        {
            SPSite site = TestFarm.NewProject("Proj", author);
            // A request under the site is in place only while the web feature activates; the
            // request is then cleared, so later code runs without one.
            TestFarm.Request(site.Url);
            new ProjectTaskEventHandlerEventReceiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = site.RootWeb } });
            TestFarm.Request(null);
            TestFarm.SignIn(author);
            // A fresh SPSite is opened after signing in, so the web the tests use is read as the
            // author.
            web = new SPSite(site.Url).RootWeb;
            // This list-deleting receiver is what lets the tests delete whole lists and check the
            // effects on other lists.
            web.EventReceivers.Add(SPEventReceiverType.ListDeleting, Assembly, "ProjectsTask.EventReceiverDeleteList.EventReceiverDeleteList");
        }

        // A document library with the item receivers registered on it, as the solution's manifests do.
        private SPList Library(string title, params string[] documents)
        {
            // Lists.Add returns the new list's ID, which is then used to fetch the list.
            SPList library = web.Lists[web.Lists.Add(title, "", SPListTemplateType.DocumentLibrary)];
            library.EventReceivers.Add(SPEventReceiverType.ItemDeleting, Assembly, "ProjectsTask.EventReceiverDeleteListDocInfo.EventReceiverDeleteListDocInfo");
            library.EventReceivers.Add(SPEventReceiverType.ItemUpdated, Assembly, "ProjectsTask.ProjectTaskPermissionEventHandler.ProjectTaskPermissionEventHandler");
            foreach (string name in documents)
            {
                SPListItem document = library.Items.Add();
                document["Name"] = name;
                document.Update();
                // An allocation as the Allocate Tasks page writes it.
                SPListItem task = web.Lists["Allocated Tasks"].Items.Add();
                // The library ID and the document's item ID tie each allocation to its document.
                task["LibID"] = library.ID;
                task["LibName"] = title;
                task["DocumentID"] = document.ID;
                task["Name"] = name;
                task.Update();
            }
            return library;
        }

        private string[] Allocated()
        {
            // Names come back in list order, and the tests compare whole arrays, so order matters.
            return web.Lists["Allocated Tasks"].Items.Cast<SPListItem>().Select(i => (string)i["Name"]).ToArray();
        }

        [Fact]
        public void DeletingADocumentRemovesOnlyItsAllocation()
        {
            SPList library = Library("Documents", "a.docx", "b.docx");

            // Item 1 is the first document added, so here it is a.docx.
            library.GetItemById(1).Delete();

            Assert.Equal(new[] { "b.docx" }, Allocated());
        }

        [Fact]
        public void DeletingALibraryRemovesItsAllocationsAndDeletingAllocatedTasksDeletesCompletedTasks()
        {
            SPList documents = Library("Documents", "a.docx", "b.docx");
            // A second library shows that deleting one library leaves the other library's
            // allocations alone.
            Library("Specs", "spec.docx");

            documents.Delete();
            Assert.Equal(new[] { "spec.docx" }, Allocated());

            // Deleting Allocated Tasks must take Completed Tasks with it.
            web.Lists["Allocated Tasks"].Delete();
            Assert.DoesNotContain(web.Lists, l => l.Title == "Completed Tasks");
        }

        [Fact]
        public void AllocatedTasksCanBeDeletedWhenCompletedTasksIsAlreadyGone()
        {
            // The reverse order: Allocated Tasks must still delete when its companion list is
            // already gone.
            web.Lists["Completed Tasks"].Delete();
            web.Lists["Allocated Tasks"].Delete();

            Assert.Empty(web.Lists);
        }

        [Fact]
        public void EveryChosenEditorAndTheDocumentsOwnAuthorGetContribute()
        {
            // The second person's login and address are the writer's with a suffix added, and that
            // person is already a web user. So the test shows the writer, and not the lookalike,
            // is the document author who gets access.
            string mark = Guid.NewGuid().ToString("N").Substring(0, 8);
            string writer = "i:0#.f|sqlmember|ann" + mark + "@fabrikam.com";
            SPFarm.Local.AddPerson(writer + ".au", "Ann Abroad", "ann" + mark + "@fabrikam.com.au");
            SPFarm.Local.AddPerson(writer, "Ann Writer", "ann" + mark + "@fabrikam.com");
            web.EnsureUser(writer + ".au");
            SPList library = Library("Documents");
            PermissionColumns(library);
            SPFieldUser editors = (SPFieldUser)library.Fields["Editors"];
            // Editors is looked up by email on this library, as the Allocate Tasks list's user
            // columns are.
            editors.LookupField = "EMail";
            editors.Update();
            // Adding the document while signed in as the writer makes the writer its author;
            // signing back in makes the author the one who updates it.
            TestFarm.SignIn(writer);
            SPListItem written = new SPSite(web.Url).RootWeb.Lists["Documents"].Items.Add();
            written["Name"] = "a.docx";
            written.Update();
            TestFarm.SignIn(author);
            string first = TestFarm.AddPerson("2nd"), second = TestFarm.AddPerson("Editor");

            SPListItem document = library.GetItemById(1);
            // Two editors in a multi-valued user value, in the order they should appear below.
            document["Editors"] = new SPFieldUserValueCollection { new SPFieldUserValue(web, web.EnsureUser(first).ID, first), new SPFieldUserValue(web, web.EnsureUser(second).ID, second) };
            document.Update();

            // Expected order: each chosen editor, then the document's own author, each with
            // Contribute alone; the user making the update gets no assignment.
            Assert.Equal(new[] { first + " Contribute", second + " Contribute", writer + " Contribute" },
                library.GetItemById(1).RoleAssignments.Select(r => ((SPUser)r.Member).LoginName + " " + r.RoleDefinitionBindings.Single().Name));
        }

        [Fact]
        public void EditorsAndReviewersGetTheirOwnPermissionsAndMailUntilBothAreCleared()
        {
            string editor = TestFarm.AddPerson("Editor"), reviewer = TestFarm.AddPerson("Reviewer");
            SPList library = Library("Documents", "a.docx");
            PermissionColumns(library);
            // Members get Contribute on the library, so it can be seen below whether the document
            // inherits or has its own assignments.
            SPGroup members = web.SiteGroups["Proj Members"];
            SPRoleAssignment inherited = new SPRoleAssignment(members);
            inherited.RoleDefinitionBindings.Add(web.RoleDefinitions["Contribute"]);
            library.RoleAssignments.Add(inherited);

            SPListItem document = library.GetItemById(1);
            // A plain user ID is set on a multi-valued user field, as a single choice.
            document["Editors"] = web.EnsureUser(editor).ID;
            document["Reviewers"] = web.EnsureUser(reviewer).ID;
            document.Update();

            document = library.GetItemById(1);
            // Editor Contribute, reviewer Read and author Contribute are the only assignments; the
            // library's Members grant is not copied.
            Assert.True(document.HasUniqueRoleAssignments);
            Assert.Equal(new[] { editor + " Contribute", reviewer + " Read", author + " Contribute" },
                document.RoleAssignments.Select(r => ((SPUser)r.Member).LoginName + " " + r.RoleDefinitionBindings.Single().Name));
            foreach (string account in new[] { editor, reviewer })
            {
                // Each address is new from AddPerson, so Single means exactly one notification per
                // person.
                TestFarm.Mail mail = TestFarm.Mails(TestFarm.Email(account)).Single();
                Assert.Equal("Notification Mail To Review RIC Document", mail.Subject);
                Assert.Contains(TestFarm.Email(author), mail.From);
            }

            // Clearing both fields must restore inheritance, which brings back the library's
            // single Members assignment.
            document["Editors"] = "";
            document["Reviewers"] = "";
            document.Update();

            document = library.GetItemById(1);
            Assert.False(document.HasUniqueRoleAssignments);
            Assert.Same(members, document.RoleAssignments.Single().Member);
        }

        [Fact]
        public void ADocumentWithoutEditorsOrReviewersKeepsTheLibraryPermissionsAndMailsNobody()
        {
            SPList library = Library("Documents", "a.docx");
            PermissionColumns(library);

            SPListItem document = library.GetItemById(1);
            // Changing only a comment column, with no people set, must neither break inheritance
            // nor send mail.
            document["Comments"] = "first draft";
            document.Update();

            Assert.False(library.GetItemById(1).HasUniqueRoleAssignments);
            Assert.Empty(TestFarm.Mails(TestFarm.Email(author)));
        }

        // The columns the permission receiver reads.
        private static void PermissionColumns(SPList library)
        {
            // Both people columns accept several users, as the receivers read them.
            foreach (string column in new[] { "Editors", "Reviewers" })
            {
                library.Fields.Add(column, SPFieldType.User, false);
                SPFieldUser users = (SPFieldUser)library.Fields[column];
                users.AllowMultipleValues = true;
                users.Update();
            }
            library.Fields.Add("Comments", SPFieldType.Text, false);
            library.Fields.Add("Review Deadline", SPFieldType.DateTime, false);
            // This percentage column is named PercentComplete, not % Complete as in the task list.
            library.Fields.Add("PercentComplete", SPFieldType.Number, false);
        }
    }
}
