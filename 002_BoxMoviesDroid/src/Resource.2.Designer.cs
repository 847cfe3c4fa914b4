[assembly:global::Android.Runtime.ResourceDesignerAttribute ("BoxMovies.Droid.Resource", IsApplication=true)]

namespace BoxMovies.Droid
{
	
	
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute ("Xamarin.Android.Build.Tasks", "12.2.4.160")]
	public partial class Resource
	{
		
		public partial class Style
		{
			
			static Style()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style()
			{
			}
		}
	}
}
