/*
 * Declares shell32 imports that query and empty the Windows Recycle Bin, plus the struct that
 * SHQueryRecycleBin fills with total size and item count.
 */
using System.Runtime.InteropServices;
namespace Deckhand
{
	public partial class MainApp
	{
		[StructLayout(LayoutKind.Sequential)]
		private struct SHQUERYRBINFO
		{
			/// <summary>
			/// Must hold the struct's byte size before SHQueryRecycleBin is called.
			/// </summary>
			public int cbSize;
			public int pad;
			public long i64Size;
			public long i64NumItems;
		}

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern int SHQueryRecycleBin(string pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern int SHEmptyRecycleBin(System.IntPtr hwnd, string pszRootPath, uint dwFlags);
	}
}
