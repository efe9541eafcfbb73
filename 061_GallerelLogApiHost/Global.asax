<%@ Application Codebehind="src/Global.asax.cs" Inherits="Gallerel.LogApiHost.WebApiApplication" Language="C#" %>
