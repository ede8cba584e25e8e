<%@ Application Codebehind="Global.asax.cs" Inherits="KravMagaMobile.WebApiApplication" Language="C#" %>
