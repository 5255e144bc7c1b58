using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Notebook_Hardware_Control
{
	public static class TrayDrawing
	{
		/// <summary>
		/// The bitmaps the values are drawn into the tray icons with, read from the program's
		/// embedded resources.
		/// </summary>
		public static class TrayIconRenderer
		{
			public static Dictionary<string, Bitmap> Bitmaps = new Dictionary<string, Bitmap>();

			/// <summary>
			/// Loads every embedded .bmp and .png beside type (in its namespace), by resource name.
			/// </summary>
			public static void LoadResourceBitmaps(Type type)
			{
				string prefix = type.Namespace + ".";
				foreach (string name in type.Assembly.GetManifestResourceNames())
				{
					string extension = Path.GetExtension(name).ToLowerInvariant();
					if (name.StartsWith(prefix) && (extension == ".bmp" || extension == ".png"))
					{
						Bitmaps[name.Substring(prefix.Length)] = new Bitmap(type.Assembly.GetManifestResourceStream(name));
					}
				}
			}
		}
	}
}
