<%@ Page Language="C#" AutoEventWireup="true" Inherits="ProjectsTask.Layouts.ProjectsTask.DocumentsSubmittedForReview" %>
<%@ Register TagPrefix="ProjectsTask" TagName="DocumentsSubmittedForReview" Src="~/_CONTROLTEMPLATES/ProjectsTask/Documents Submitted For Review/Documents Submitted For ReviewUserControl.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Documents Submitted For Review</title>
</head>
<body>
    <form id="frmDocumentsSubmittedForReview" runat="server">
        <asp:ScriptManager ID="smDocumentsSubmittedForReview" runat="server" />
        <ProjectsTask:DocumentsSubmittedForReview ID="UCDocumentsSubmittedForReview" runat="server" />
    </form>
</body>
</html>
