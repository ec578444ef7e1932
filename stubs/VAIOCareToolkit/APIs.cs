// Stand-in for the VAIO Care toolkit (the host program that loads the plug-in): action kinds of the toolkit API.
namespace VAIOCareToolkit.APIs
{
	public enum ActionTriggerType
	{
		LaunchApp
	}
}
