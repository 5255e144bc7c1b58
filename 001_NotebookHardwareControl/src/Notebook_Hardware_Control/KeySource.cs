namespace Notebook_Hardware_Control
{
	/// <summary>
	/// The key the start-up compares with the saved registration key: the signature LicenseManager
	/// derives from the registered name, company and serial count.
	/// </summary>
	public static class KeySource
	{
		public static byte[] Current
		{
			get { return LicenseManager.LicenseSignature; }
		}
	}
}
