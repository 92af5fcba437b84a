<%@ Application Inherits="WebHost.MvcApplication" Language="C#" %>
