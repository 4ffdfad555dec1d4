// Stand-in for the directory (System.DirectoryServices.AccountManagement over Active Directory),
// which Mono does not have. The users are kept in $STUBS_DATA/users.xml:
// <users><user sid="..." name="..." mail="..."/></users>
using System;
using System.IO;
using System.Xml;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Domain }

    public enum IdentityType { Sid }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name)
        {
        }

        public void Dispose()
        {
        }
    }

    public class UserPrincipal
    {
        public string EmailAddress { get; private set; }

        // The user with that SID, or null when the directory has none.
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            XmlDocument users = new XmlDocument();
            users.Load(Path.Combine(Environment.GetEnvironmentVariable("STUBS_DATA") ?? ".", "users.xml"));
            foreach (XmlElement user in users.DocumentElement.SelectNodes("user"))
            {
                if (user.GetAttribute("sid") == identityValue)
                    return new UserPrincipal { EmailAddress = user.GetAttribute("mail") };
            }
            return null;
        }
    }
}
