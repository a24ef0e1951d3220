/*
 * Empty MenuItem subclass that adds no members or behaviour of its own.
 */
namespace mChat.Plugins.Smiles
{
	public class MenuItemEx:System.Windows.Forms.MenuItem
	{
		public MenuItemEx()
		{
			
		}
	}
}
