<%@ Application Language="C#" Inherits="BaseGlobal.Global" %>
