// Stand-in for the resource classes of two outside libraries (Branch SDK, ModernHttpClient) that the app's Resource.designer.cs fills in.
namespace BranchXamarinSDK.Droid
{
	public partial class Resource
	{
		public static class String
		{
			public static int library_name;
		}
	}
}

namespace ModernHttpClient
{
	public partial class Resource
	{
		public static class String
		{
			public static int library_name;
		}
	}
}
