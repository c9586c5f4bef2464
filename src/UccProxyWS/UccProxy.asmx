<%@ WebService Language="C#" Class="UccProxyWS.UccProxy" %>
