// Stand-in for System.DirectoryServices.AccountManagement (Windows' local accounts, a sign-in service),
// which Mono lacks. The accounts are the "user:password" lines of the file named by MACHINE_ACCOUNTS.
namespace System.DirectoryServices.AccountManagement
{
    using System.IO;
    using System.Linq;

    /// <summary>
    /// The store that a principal context validates against.
    /// </summary>
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    /// <summary>
    /// Validates credentials of the machine's accounts.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
        {
        }

        /// <summary>
        /// True when the accounts file holds the line "userName:password".
        /// </summary>
        public bool ValidateCredentials(string userName, string password)
        {
            string accounts = Environment.GetEnvironmentVariable("MACHINE_ACCOUNTS");
            return !string.IsNullOrEmpty(accounts) && File.Exists(accounts)
                && File.ReadAllLines(accounts).Contains(userName + ":" + password);
        }

        public void Dispose()
        {
        }
    }
}
