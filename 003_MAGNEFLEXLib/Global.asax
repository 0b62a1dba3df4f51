<%@ Application Inherits="MAGNEFLEX.Lib.WebApiApplication" Language="C#" %>
