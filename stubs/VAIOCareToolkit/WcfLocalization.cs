// Stand-in for the VAIO Care toolkit (the host program that loads the plug-in): the localization service of the agent.
using System.ComponentModel.Composition;
using System.Globalization;

namespace VAIOCareToolkit.WcfLocalization
{
	public interface ILocalizationVCAgentServiceContract
	{
		string GetCurrentCultureName();
	}

	[Export(typeof(ILocalizationVCAgentServiceContract))]
	public class LocalizationService : ILocalizationVCAgentServiceContract
	{
		public string GetCurrentCultureName() {
			return CultureInfo.CurrentUICulture.Name;
		}
	}
}
