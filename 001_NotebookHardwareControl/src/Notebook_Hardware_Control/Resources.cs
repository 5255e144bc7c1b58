namespace Notebook_Hardware_Control
{
	/// <summary>
	/// The settings section names (RegKey*) and texts (Text*) of the profile and service options.
	/// Their text is among the program's hidden strings, so each is empty here.
	/// </summary>
	public static class Resources
	{
		public static string RegKey2 = "";
		public static string RegKey3 = "";
		public static string RegKey4 = "";
		public static string RegKey5 = "";
		public static string RegKey6 = "";
		public static string RegKey7 = "";
		public static string Text = "";
		public static string Text1 = "";
		public static string Text2 = "";
		public static string Text3 = "";
		public static string Text4 = "";
		public static string Text7 = "";
		public static string Text9 = "";
		public static string Text11 = "";
		public static string Text12 = "";
		public static string Text21 = "";
		public static string Text22 = "";
	}
}
