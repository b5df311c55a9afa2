/*
 * The JSON body posted by both password sign-in calls: the login name and the password.
 */
namespace velrofen.client
{
    public class LoginRequest
    {
        public string Login { get; set; }
        public string Password { get; set; }       
    }
}
