<%@ Application Inherits="Pulse.Services.Global" Language="C#" %>
