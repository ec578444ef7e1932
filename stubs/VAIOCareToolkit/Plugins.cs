// Stand-in for the VAIO Care toolkit (the host program that loads the plug-in): the plug-in entry point.
namespace VAIOCareToolkit.Plugins
{
	public interface IModuleInit
	{
		void Initialize();

		void ConfigureLocalization();
	}
}
