#pragma warning disable 1591

namespace CSharpShellMauiAppPlugin
{
	public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant
	{
	}
}
#pragma warning restore 1591
