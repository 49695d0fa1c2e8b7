/*
 * Pairs a password with a Jid, both fixed once the constructor sets them.
 */
using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.Core
{
    public class Credentials
    {
        public readonly string Password;
        public readonly Jid Jid;

        public Credentials(string password, Jid jid)
        {
            Password = password;
            Jid = jid;
        }
    }
}
