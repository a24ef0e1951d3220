// Stand-in for OpenNETCF.Diagnostics.Process (OpenNETCF Smart Device Framework): opening a file or
// an address with the program the system has for it, handed on to System.Diagnostics.Process.
namespace OpenNETCF.Diagnostics
{
	public class Process
	{
		/// <summary>
		/// Opens fileName (a program, a document or an address such as http://... or mailto:...)
		/// through the shell.
		/// </summary>
		public static System.Diagnostics.Process Start(string fileName)
		{
			return System.Diagnostics.Process.Start(fileName);
		}
	}
}
