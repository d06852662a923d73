<%@ Application Language="C#" %>
<%-- Stand-in web services' application: the project's server classes take their configuration from web.config. --%>
<script runat="server">
	void Application_Start(object sender, EventArgs e)
	{
		JaldaRel.Configuration.FTSettings.UseWebConfigFile = true;
		JaldaRel.Configuration.FTSettingsEx.UseWebConfigFile = true;
	}
</script>
