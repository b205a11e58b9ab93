/*
 * Holds the connection data for one database. IsComplete returns true only when Server, Database,
 * User and Password are all non-null and non-empty; Name is not checked.
 */
namespace GarbeNia.Services.ProfileService
{
    /// <summary>
    /// Zugangsdaten einer Datenbank
    /// </summary>
    public class Profile
    {
        public string Name { get; set; }
        public string Server { get; set; }
        public string Database { get; set; }
        public string User { get; set; }
        public string Password { get; set; }

        public bool IsComplete()
        {
            return !string.IsNullOrEmpty(Server) && !string.IsNullOrEmpty(Database)
                && !string.IsNullOrEmpty(User) && !string.IsNullOrEmpty(Password);
        }
    }
}
