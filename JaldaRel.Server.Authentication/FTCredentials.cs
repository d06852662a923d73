/*
 * A user name and password, together with the file they are stored in. FTAuthentication reads and
 * writes them. The path is set only by the constructor and is visible only inside the assembly.
 */
namespace JaldaRel.Server.Authentication
{
    // A user name and password kept in a credentials (.data) file.
    public class FTCredentials
    {
        private string filePath;
        internal string FilePath
        {
            get { return filePath; }
        }

        private string userName;
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        private string password;
        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        public FTCredentials(string filePath)
        {
            this.filePath = filePath;
        }
    }
}
