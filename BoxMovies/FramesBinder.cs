using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BoxMovies
{
	/// <summary>
	/// Lets BinaryFormatter build only what a film's frames blob holds (the dictionary of images,
	/// its pairs and its string comparer), so a base from elsewhere can make it build nothing else.
	/// </summary>
	public class FramesBinder : SerializationBinder
	{
		public override Type BindToType(string assemblyName, string typeName)
		{
			var type = Type.GetType(typeName + ", " + assemblyName);
			if (type == typeof(Dictionary<string, byte[]>) || type == typeof(KeyValuePair<string, byte[]>)
				|| (typeof(IEqualityComparer<string>).IsAssignableFrom(type) && type.Assembly == typeof(string).Assembly))
				return type;
			throw new SerializationException("Unexpected type in the frames: " + typeName);
		}
	}
}
