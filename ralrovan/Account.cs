namespace ralrovan
{
    public class Account
    {
        public string host = "", login = "", haslo = "";
        /// <summary>The file link a file-host client works on.</summary>
        public string info = "";

        public Account()
        {
        }

        public Account(string host, string login, string haslo)
        {
            this.host = host;
            this.login = login;
            this.haslo = haslo;
        }
    }

    /// <summary>
    /// One file sent; the upload fills in its links.
    /// </summary>
    public class Task
    {
        public HashCode hc = new HashCode();
    }

    public class HashCode
    {
        /// <summary>Link to the uploaded file and its delete link.</summary>
        public string HashCodeClear = "", EditPassword = "";
    }
}
