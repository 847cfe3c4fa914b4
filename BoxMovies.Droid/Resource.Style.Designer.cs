[assembly:global::Android.Runtime.ResourceDesignerAttribute ("BoxMovies.Droid.Resource", IsApplication=true)]

namespace BoxMovies.Droid
{
	
	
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
