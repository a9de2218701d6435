<%@ Application Language="C#" Inherits="ProjectsTask.Example.Global" %>
