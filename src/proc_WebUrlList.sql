-- proc_WebUrlList: the webs (FullUrl, Title) of every site collection that has @UserName among its
-- users. Created in the SharePoint content database that ASPNET_WSS_Content1 names; TaskNotiUtilityClass
-- calls it to find the projects of the signed-in user.
CREATE PROCEDURE dbo.proc_WebUrlList
    @UserName NVARCHAR(255)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT w.FullUrl, w.Title
    FROM dbo.Webs AS w
    WHERE w.SiteId IN (SELECT u.tp_SiteID FROM dbo.UserInfo AS u WHERE u.tp_Login = @UserName AND u.tp_Deleted = 0)
    ORDER BY w.FullUrl;
END
GO
