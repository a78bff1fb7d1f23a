// Stand-in for the game's Splatform library: the local platform user's id.
namespace Splatform
{
	public static partial class PlatformManager
	{
		public static readonly DistributionPlatformInfo DistributionPlatform = new DistributionPlatformInfo();
	}

	public partial class DistributionPlatformInfo
	{
		public PlatformUser LocalUser = new PlatformUser();
	}

	public partial class PlatformUser
	{
		public string PlatformUserID = "Local_" + System.Environment.UserName;
	}
}
