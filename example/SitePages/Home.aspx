<%@ Page Language="C#" %>
<%@ Register TagPrefix="ProjectsTask" Namespace="ProjectsTask.Documents_Submitted_For_Review" Assembly="ProjectsTask" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Home</title>
</head>
<body>
    <form id="frmHome" runat="server">
        <asp:ScriptManager ID="smHome" runat="server" />
        <%-- A web part page; Mono has no WebPartZone, so the part is hosted as a plain control. --%>
        <ProjectsTask:Documents_Submitted_For_Review ID="wpDocumentsSubmittedForReview" runat="server" Title="Documents Submitted For Review" />
    </form>
</body>
</html>
