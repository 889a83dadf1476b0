/*
 * Holds a user's ID and password as public string fields, with no logic.
 */
namespace Schnellstarter
{
	public class User
	{
		public string ID;
		public string Password;
	}
}
