// Stand-in for OpenNETCF.Windows.Forms.IMessageFilter (OpenNETCF Smart Device Framework): a filter
// registered with ApplicationEx that sees messages before they are dispatched.
namespace OpenNETCF.Windows.Forms
{
	public interface IMessageFilter
	{
		/// <summary>
		/// Returning true consumes the message, so it is not dispatched.
		/// </summary>
		bool PreFilterMessage(ref Message m);
	}
}
